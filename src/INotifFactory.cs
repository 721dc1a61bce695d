/*
 * Declares a notif factory that holds its own creator plus code and creator factories, with
 * overloads that add info strings, an inner notif, a creator notif id, a user name, or a stored
 * row with its creator and code.
 */
namespace Cyravo.CymeVo
{
    public interface INotifFactory : IFactoryFromXml<INotif>
    {
        INotifCreator Creator { get; }
        INotifCodeFactory NotifCodeFactory { get; }
        INotifCreatorFactory CreatorFactory { get; }

        /// <summary>
        /// Given an existing notif, returns a notif attached to this factory's own creator.
        /// </summary>
        INotif AttachToStandardCreator(INotif notif);

        INotif Create(INotifCode notifCode);
        INotif Create(INotifCode notifCode, string[] notifInfos);
        INotif Create(INotifCode notifCode, string[] notifInfos, INotif innerNotif);
        INotif Create(INotifCode notifCode, string[] notifInfos, string creatorNotifId);
        INotif Create(INotifRow row, INotifCreator creator, INotifCode code);
        INotif Create(INotifCode notifCode, string[] notifInfos, string creatorNotifId, string userName);

        /// <summary>
        /// Builds a notif that names a separate origin creator and origin notif id, the values
        /// INotif exposes as OriginId and OriginNotifId.
        /// </summary>
        INotif CreateFromOriginNotifId(INotifCode notifCode, string[] notifInfos, INotifCreator originCreator, string originNotifId);
    }
}
