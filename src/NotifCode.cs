using System;
using System.Xml;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Code de notification
	/// </summary>
	/// <remarks>
	/// Une notification est définie par son code de notification.
	/// Le code doit être unique pour la classe créatrice.
	/// </remarks>
	public class NotifCode
		: INotifCode
	{
		#region membres
		private string _Code;
		/// <summary>
		/// The hash is computed on first use and then kept. This holds because Code and
		/// CreatorClass are only assigned in constructors.
		/// </summary>
		private int _CachedHashCode;
		private bool _IsHashCodeCached;
		private string _CreatorClass;
		private string[] _Infos;
		#endregion

		#region constructors and destructors
		/// <summary>
		/// Crée un NotifCode à partir d'une INotif
		/// </summary>
		/// <remarks>
		/// Ne peut être utilisée que par les NgcEvent
		/// </remarks>
		/// <param name="notif">Notification cliente ou serveur</param>
		public NotifCode(INotif notif)
			: this(notif.NotifCode.Code, notif.NotifCode.CreatorClass, notif.NotifCode.Infos)
		{ }

		/// <summary>
		/// Crée un NotifCode à partir d'une chaine XML
		/// </summary>
		/// <remarks>
		/// Ne peut être utilisée que par les NgcEvent
		/// </remarks>
		/// <param name="xml">Représentation XML d'une NotifCode</param>
		public NotifCode(string xml)
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// Crée un NotifCode à partir d'un element XML
		/// </summary>
		/// <remarks>
		/// Ne peut être utilisée que par les NgcEvent
		/// </remarks>
		/// <param name="elem">Representation XML d'un NotifCode</param>
		public NotifCode(XmlElement elem)
		{

			// GetAttribute returns an empty string for a missing attribute, so a missing Code
			// throws. A missing CreatorClass becomes an empty string, not null.
			_Code = elem.GetAttribute("Code");
			if (string.IsNullOrEmpty(_Code))
				throw new ArgumentNullException("code must be a valid code.");

			_CreatorClass = elem.GetAttribute("CreatorClass");
			_Infos = null;
			// Only NOTIFCODEINFO children carrying an Info attribute are read. Infos stays null,
			// not an empty array, when there are none.
			XmlNodeList nodes = elem.SelectNodes("./NOTIFCODEINFO[@Info]");
			if (nodes.Count > 0)
			{
				_Infos = new string[nodes.Count];
				for (int iNodes = 0; iNodes < nodes.Count; iNodes++)
					_Infos[iNodes] = ((XmlElement)nodes[iNodes]).GetAttribute("Info");
			}
		}


		/// <summary>
		/// Construit une notification
		/// </summary>
		/// <param name="code">Code identifiant la notification</param>
		/// <param name="CreatorClass">Chaine unique identifiant la classe créatrice</param>
		public NotifCode(string code, string CreatorClass, string[] infos)
		{
			// Only the code is checked. CreatorClass and infos may be null.
			if (string.IsNullOrEmpty(code))
				throw new ArgumentNullException("code must be a valid code.");
			_Code = code;
			_CreatorClass = CreatorClass;
			_Infos = infos;
		}
		#endregion

		#region interface INotifCode
		/// <summary>
		/// Code de notification
		/// </summary>
		public string Code
		{
			get { return _Code; }
		}

		/// <summary>
		/// Classe créatrice de notification
		/// </summary>
		public string CreatorClass
		{
			get { return _CreatorClass; }
		}

		/// <summary>
		/// Informations supplémentaires sur une notification
		/// </summary>
		public string[] Infos
		{
			get { return _Infos; }
		}
		#endregion

		#region interface IComparable<INotifCode>
		public int CompareTo(INotifCode other)
		{

			// Identity is Code, then CreatorClass, with culture-sensitive string comparison. Infos
			// never takes part, so codes differing only in Infos are equal.
			int result = _Code.CompareTo(other.Code);
			if (result == 0)
				result = _CreatorClass.CompareTo(other.CreatorClass);
			return result;

		}
		#endregion

		#region interface IEquatable<INotifCode>
		public bool Equals(INotifCode other)
		{
			return this.CompareTo(other) == 0;
		}
		#endregion

		#region interface IXmlable
		public string ToXml()
		{
			throw new NotImplementedException();
		}
		public XmlElement ToXml(XmlElement parentElem)
		{
			XmlDocument owner = parentElem.OwnerDocument;
			// The element and attribute names match what the XmlElement constructor reads, so the
			// output can be parsed back.
			XmlElement elem = owner.CreateElement("NOTIFCODE");
			elem.SetAttribute("Code", Code);
			elem.SetAttribute("CreatorClass", CreatorClass);
			if (Infos != null)
			{
				foreach (string info in Infos)
				{
					XmlElement elemInfos = owner.CreateElement("NOTIFCODEINFO");
					elemInfos.SetAttribute("Info", info);
					elem.AppendChild(elemInfos);
				}
			}

			// The new element is appended to the parent and also returned.
			parentElem.AppendChild(elem);
			return elem;
		}
		#endregion

		#region interface System.Object
		public override Int32 GetHashCode()
		{
			if (!_IsHashCodeCached)
			{
				// Uses the same two fields as CompareTo, so equal codes always hash alike.
				_CachedHashCode = _NotifCodeCommons.ComputeHashCode(_Code, _CreatorClass);
				_IsHashCodeCached = true;
			}
			return _CachedHashCode;
		}
		#endregion
	}

	/// <summary>
	/// Key form holding only Code and CreatorClass. It compares, equals and hashes exactly like
	/// NotifCode, so it can look up NotifCode entries in sorted or hashed collections.
	/// </summary>
	public class NotifCodeAsKeyOnly
		: INotifCode
	{
		private string _Code;
		private string _CreatorClass;
		bool _IsHashCodeCached;
		int _CachedHashCode;
		/// <summary>
		/// Construit une notification
		/// </summary>
		/// <param name="code">Code identifiant la notification</param>
		/// <param name="creatorClass">Chaine unique identifiant la classe créatrice</param>
		public NotifCodeAsKeyOnly(string code, string creatorClass)
		{
			_Code = code;
			_CreatorClass = creatorClass;
		}
		#region interface INotifCode
		/// <summary>
		/// Code de notification
		/// </summary>
		public string Code
		{
			get { return _Code; }
		}

		/// <summary>
		/// Classe créatrice de notification
		/// </summary>
		public string CreatorClass
		{
			get { return _CreatorClass; }
		}

		/// <summary>
		/// Informations supplémentaires sur une notification
		/// </summary>
		public string[] Infos
		{
			get { throw new NotImplementedException(); }
		}
		#endregion

		#region interface IComparable<INotifCode>
		public int CompareTo(INotifCode other)
		{

			int result = this.Code.CompareTo(other.Code);
			if (result == 0)
				result = this.CreatorClass.CompareTo(other.CreatorClass);
			return result;

		}
		#endregion

		#region interface IEquatable<INotifCode>
		public bool Equals(INotifCode other)
		{
			return this.CompareTo(other) == 0;
		}
		#endregion

		#region interface IXmlable
		public string ToXml()
		{
			throw new NotImplementedException();
		}

		public XmlElement ToXml(XmlElement parentElem)
		{
			throw new NotImplementedException();
		}
		#endregion

		#region interface System.Object
		public override Int32 GetHashCode()
		{
			if (!_IsHashCodeCached)
			{
				_CachedHashCode = _NotifCodeCommons.ComputeHashCode(_Code, _CreatorClass);
				_IsHashCodeCached = true;
			}
			return _CachedHashCode;
		}
		#endregion

	}

	class _NotifCodeCommons
	{
		public static int ComputeHashCode(string code, string creatorClass)
		{
			// Both strings must be non-null. Example: with hashes 10 and 5, (391 + 10) * 23 + 5 =
			// 9228. Overflow wraps in the default unchecked context.
			return (391 + code.GetHashCode()) * 23 + creatorClass.GetHashCode();
		}
	}
}
