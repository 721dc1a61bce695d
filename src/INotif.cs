using System;

namespace Cyravo.CymeVo
{
    /// <summary>
    /// Ordering and equality allow notifications to be sorted and deduplicated in collections.
    /// </summary>
    public interface INotif : INgcEvent, IXmlable, IRoutingStamp, IComparable<INotif>, IEquatable<INotif>
    {
        DateTimeOffset Date { get; }
        INotifCode NotifCode { get; }
        /// <summary> Informations pour localiser l'erreur (macro affaire des notifs, balise pour l'instant) </summary>
        string[] Infos { get; }
        /// <summary> Serveur d'origine de l'envoi de la notif </summary>
        INotifCreator Creator { get; }
        /// <summary>
        /// Three id pairs (creator, parent and origin), each naming a source and a notification id
        /// within that source.
        /// </summary>
        string CreatorNotifId { get; }
        string ParentId { get; }
        string ParentNotifId { get; }
        string OriginId { get; }
        string OriginNotifId { get; }
        string UserName { get; }
    }
}
