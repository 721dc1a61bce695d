/*
 * Describes a flat row form of a notification that keeps creator, origin and parent as string ids
 * instead of objects, plus a factory that derives a row from an INotif; INotifFactory rebuilds a
 * notif from a row, a creator and a code.
 */
using System;

namespace Cyravo.CymeVo
{
    public interface INotifRow : IRoutingStamp, IXmlable, IComparable<INotifRow>, IEquatable<INotifRow>
    {
        DateTimeOffset Date { get; }
        string CreatorId { get; }
        string CreatorNotifId { get; }
        string Code { get; }
        string CreatorClass { get; }
        string OriginId { get; }
        string OriginNotifId { get; }
        string ParentId { get; }
        string ParentNotifId { get; }
        string[] Infos { get; }
    }

    public interface INotifRowFactory : IFactoryFromXml<INotifRow>
    {
        INotifRow Create(INotif notif);
    }
}
