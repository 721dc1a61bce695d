/*
 * Describes the originator of a notification, made of host, class, subclass, serial number and an
 * Id, together with a factory that builds one from XML, from those parts or from an NgvServer plus
 * serial number.
 */
using Cyravo.Ngv;
using System;

namespace Cyravo.CymeVo
{
    public interface INotifCreator : IXmlable, IComparable<INotifCreator>, IEquatable<INotifCreator>
    {
        string Id { get; }
        string Host { get; }
        string Class { get; }
        string SubClass { get; }
        string SerialNumber { get; }
    }

    public interface INotifCreatorFactory : IFactoryFromXml<INotifCreator>
    {
        INotifCreator Create(string host, string classe);
        INotifCreator Create(string host, string classe, string subClass);
        INotifCreator Create(string host, string classe, string subClass, string serialNumber);
        INotifCreator Create(NgvServer ngvServer, string serialNumber);
        /// <summary>
        /// Unlike the other overloads, which start from host and class, this one builds a creator
        /// from its Id string alone.
        /// </summary>
        INotifCreator CreateKey(string creatorId);
    }
}
