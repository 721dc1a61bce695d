using System;

namespace Cyravo.CymeVo
{
    /// <summary>
    /// Ordering and equality let codes serve as keys and sort keys.
    /// </summary>
    public interface INotifCode : IXmlable, IComparable<INotifCode>, IEquatable<INotifCode>
    {
        string Code { get; }
        string CreatorClass { get; }
        /// <summary> Informations pour caractériser la notification (macro affaire des notifs, code retour/erreur de l'appel du ws) </summary>
        string[] Infos { get; }
    }

    public interface INotifCodeFactory : IFactoryFromXml<INotifCode>
    {
        /// <summary>
        /// These overloads take no infos. The last two rebuild a code from an existing row or
        /// notification.
        /// </summary>
        INotifCode Create(string code, string creatorClass);
        INotifCode Create(string code, string creatorClass, string[] infos);
        INotifCode Create(INotifRow notifRow);
        INotifCode Create(INotif notif);
    }
}
