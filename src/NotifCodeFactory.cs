using System;
using System.Xml;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Factory pour un NotifCode
	/// </summary>
	/// <remarks>
	/// Une notification est définie par son code de notification.
	/// Le code doit être unique pour la classe créatrice.
	/// </remarks>
	public class NotifCodeFactory
		: INotifCodeFactory
	{
		#region interface INotifCodeFactory
		/// <summary>
		/// Crée un code de notification à partir d'une notification émise par un client ou un serveur
		/// </summary>
		/// <param name="notif">Notification</param>
		/// <returns>Un code de notification</returns>
		public INotifCode Create(INotif notif)
		{
			return new NotifCode(notif);
		}
		/// <summary>
		/// Crée un code de notification à partir d'une structure NgvNotificationRow
		/// </summary>
		/// <remarks>
		/// Utilisé pour filtrer les enregistrements d'une base de données.
		/// </remarks>
		/// <param name="row">Une structure NgvNotificationRow</param>
		/// <returns>Un code de notification</returns>
		public INotifCode Create(INotifRow row)
		{
			// Rows carry no infos, so Infos is null.
			return new NotifCode(row.Code, row.CreatorClass, null);
		}


		/// <summary>
		/// Crée un code de notification à partir d'une notification émise par un client ou un serveur
		/// Code + Classe créatrice en paramètres
		/// </summary>
		/// <param name="code">Code de la notification</param>
		/// <param name="creatorClass">Classe émettrice de la notification</param>
		/// <returns>Un code de notification</returns>
		public INotifCode Create(string code, string creatorClass)
		{
			return new NotifCode(code, creatorClass, null);
		}



		/// <summary>
		/// Crée un code de notification à partir d'une notification émise par un client ou un serveur
		/// Code + Classe créatrice en paramètres
		/// </summary>
		/// <param name="code">Code de la notification</param>
		/// <param name="creatorClass">Classe émettrice de la notification</param>
		/// <returns>Un code de notification</returns>
		public INotifCode Create(string code, string creatorClass, string[] infos)
		{
			return new NotifCode(code, creatorClass, infos);
		}

		/// <summary>
		/// Crée un code de notification à partir du XML associé
		/// </summary>
		/// <param name="xml">Représentation XML du code de notification</param>
		/// <returns>Un code de notification</returns>
		public INotifCode CreateFromXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external resources referenced by the document are not fetched
			// while loading.
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			// The absolute path searches the whole document and takes the first NOTIFCODE in
			// document order, whatever its depth.
			XmlElement elem = doc.DocumentElement.SelectSingleNode("//NOTIFCODE") as XmlElement;
			return CreateFromXml(elem);
		}

		/// <summary>
		/// Crée un code de notification à partir de son élément XML
		/// </summary>
		/// <param name="elem">XmlElement représentant le code de notification</param>
		/// <returns>Un code de notification</returns>
		public INotifCode CreateFromXml(XmlElement elem)
		{
			// Throws ArgumentNullException when the Code attribute is missing or empty.
			return new NotifCode(elem);
		}

		#endregion
	}
}
