using System;
using System.Xml;
using Cyravo.Ngv;
using Cyravo.Ngv.Config;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{

	/// <summary>
	/// Factory INotifCreator
	/// </summary>
	public class NotifCreatorFactory
		: INotifCreatorFactory
	{
		#region private classes
		/// <summary>
		/// Lookup key built from an Id alone. It compares and hashes like NotifCreator, and also
		/// serves as an IEqualityComparer that defers to each instance's own CompareTo and
		/// GetHashCode.
		/// </summary>
		private class IdOnlyNotifCreator
			: INotifCreator, System.Collections.Generic.IEqualityComparer<INotifCreator>
		{
			string _Hash = null;
			int _CachedHashCode;
			public IdOnlyNotifCreator(string hash)
			{
				_Hash = hash;
				// The id must not be null, since its hash is taken here.
				_CachedHashCode = _Hash.GetHashCode();
			}

			#region interface INotifCreator
			/// <summary>
			/// Identifiant unique calculé à partir des informations du créateur
			/// </summary>
			public string Id { get { return _Hash; } }

			// Ces propriétés ne sont pas disponible à partir d'un Id pur (hach)
			/// <summary>
			/// Nom de la machine émettrice
			/// </summary>
			public string Host { get { throw new NotImplementedException(); } }

			/// <summary>
			/// Type du produit
			/// </summary>
			public string Class { get { throw new NotImplementedException(); } }

			/// <summary>
			/// Nom du produit
			/// </summary>
			public string SubClass { get { throw new NotImplementedException(); } }

			/// <summary>
			/// Nom du poste
			/// </summary>
			public string SerialNumber { get { throw new NotImplementedException(); } }
			#endregion

			#region interface IComparable<INotifCreator>
			public int CompareTo(INotifCreator other)
			{
				return Id.CompareTo(other.Id);
			}
			#endregion
			#region interface IEquatable<INotifCreator>
			public bool Equals(INotifCreator other)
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
			#region IEqualityComparer<INotifCreator>
			/// <summary>
			/// Determines whether the specified objects are equal.
			/// </summary>
			/// <param name="x">creator 1</param>
			/// <param name="y">creator 2</param>
			/// <returns></returns>
			public bool Equals(INotifCreator x, INotifCreator y)
			{
				return x.CompareTo(y) == 0;
			}
			#endregion

			#region interface System.Object
			public override int GetHashCode()
			{
				return _CachedHashCode;
			}
			#endregion
			public int GetHashCode(INotifCreator obj)
			{
				// Uses the instance's own hash, which for both creator kinds is the Id's hash.
				return obj.GetHashCode();
			}
		}
		#endregion

		#region interface INotifCreatorFactory
		/// <summary>
		/// Crée un créateur de notification à partir d'une instance de NgvServer
		/// </summary>
		/// <param name="ngvServer">Objet représentant le server</param>
		/// <returns>le créateur de notification</returns>
		public INotifCreator Create(NgvServer ngvServer, string serialNumber)
		{
			INotifCreator notifCreator = null;

			string url = ngvServer.ServerURL;
			int index = url.IndexOf("://");
			// Offset is computed before index is checked, but it is only used when "://" was
			// found.
			int offset = index + "://".Length;
			if( index >= 0 )
			{
				url = url.Substring(offset);
				// The host ends at the port, at the path or at the end of the URL.
				index = url.IndexOfAny(new char[] { ':', '/' });
				if( index < 0 ) index = url.Length;
				if( index > 0 )
				{
					url = url.Substring(0, index);
					// Class is the enum member name. Enum.GetName returns null for an undefined
					// value, which the NotifCreator constructor rejects.
					string classe = Enum.GetName(typeof(NgvServer.EServerType), ngvServer.ServerType);
					string subClass = ngvServer.ServerName;
					notifCreator = new NotifCreator(url, classe, subClass, serialNumber);
				}
			}

			return notifCreator;
		}

		public INotifCreator Create(string host, string classe)
		{
			return new NotifCreator(host, classe);

		}

		public INotifCreator Create(string host, string classe, string subClass)
		{
			return new NotifCreator(host, classe, subClass);

		}

		public INotifCreator Create(string host, string classe, string subClass, string serialNumber)
		{
			return new NotifCreator(host, classe, subClass, serialNumber);
		}



		/// <summary>
		/// Crée un créateur de notification à partir d'une description XML
		/// </summary>
		/// <param name="xml">
		/// <CREATOR Class=""
		///					 SubClass=""
		///					 Host=""
		///					 SerialNumber=""/>
		/// 
		/// </param>
		/// <returns>un créateur de notification</returns>
		public INotifCreator CreateFromXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			// The absolute path takes the first CREATOR anywhere in the document.
			XmlElement elem = doc.DocumentElement.SelectSingleNode("//CREATOR") as XmlElement;
			return CreateFromXml(elem);
		}

		/// <summary>
		///  Crée un créateur de notification à partir d'une description XML
		/// </summary>
		/// <param name="elem">
		/// <CREATOR Class=""
		///					 SubClass=""
		///					 Host=""
		///					 SerialNumber=""/>
		/// 
		/// </param>
		/// <returns>un créateur de notification</returns>
		public INotifCreator CreateFromXml(XmlElement elem)
		{
			return new NotifCreator(elem);
		}


		/// <summary>
		/// Crée un créateur de notification à partir d'une clef
		/// </summary>
		/// <remarks>
		/// Utilisé pour filtrer les créateurs
		/// </remarks>
		/// <param name="creatorId">Clef primaire L2icS</param>
		/// <returns>un créateur de notification</returns>
		public INotifCreator CreateKey(string creatorId)
		{
			// Only the Id is available on the result; its other properties throw.
			return new IdOnlyNotifCreator(creatorId);
		}

		#endregion
	}
}
