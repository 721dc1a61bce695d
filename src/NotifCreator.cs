/*
 * Identifies where a notification comes from by host, class, subclass and serial number, and
 * derives a string Id from them: the four values joined, upper-cased with the invariant culture,
 * UTF-8 encoded, MD5-hashed and Base64 encoded. Each constructor computes that Id right away and
 * caches its string hash code, so CompareTo, Equals and GetHashCode all depend on the Id alone.
 * ToXml writes the Id and the four fields under a CREATOR element. The XML constructor reads back
 * only the four fields and computes the Id again.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Xml;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{
	public class NotifCreator
		: INotifCreator
	{
		#region membres
		/// <summary>
		/// ThreadStatic gives each thread its own MD5 instance, because a hash algorithm object is
		/// not meant to be shared between threads. The field is created lazily in _CalculateHash,
		/// since a thread-static initializer would run on only one thread.
		/// </summary>
		[ThreadStatic]
		private static MD5 _Hasher;

		private string _Host;
		private string _Class;
		private string _SubClass;
		private string _SerialNumber;
		private string _Id;
		private bool _IsIdCached;
		private int _CachedHashCode;

		#endregion

		#region constructors and destructors
		/// <summary>
		/// Constructeur à partir d'une description XML
		/// </summary>
		/// <param name="elem">
		/// <CREATOR Class=""
		///          SubClass=""
		///          Host=""
		///          SerialNumber=""/>

		/// </param>
		public NotifCreator(XmlElement elem)
		{
			// GetAttribute returns an empty string for a missing attribute, so absent fields hash
			// as empty text. This constructor does not reject an empty host or class the way the
			// string constructor does.
			_Class = elem.GetAttribute("Class");
			_SubClass = elem.GetAttribute("SubClass");
			_Host = elem.GetAttribute("Host");
			_SerialNumber = elem.GetAttribute("SerialNumber");

			_Id = _CalculateHash();
			_IsIdCached = true;
			_CachedHashCode = _Id.GetHashCode();
		}

		public NotifCreator(string host, string classe)
			: this(host, classe, string.Empty, string.Empty)
		{
		}
		public NotifCreator(string host, string classe, string subClass)
			: this(host, classe, subClass, string.Empty)
		{
		}

		/// <summary>
		/// Class is checked before host. A null subclass or serial number becomes empty, so it
		/// gives the same Id as passing an empty string. For example, host "srv", class "Web",
		/// null, null is hashed as "SRVWEB".
		/// </summary>
		public NotifCreator(string host, string classe, string subClass, string serialNumber)
		{
			if (string.IsNullOrEmpty(classe))
				throw new ArgumentNullException("classe must be a valid EServerType");

			_Class = classe;

			if (string.IsNullOrEmpty(host))
				throw new ArgumentNullException("host must be a valid hostname");

			_Host = host;
			_SubClass = subClass == null ? string.Empty : subClass;
			_SerialNumber = serialNumber == null ? string.Empty : serialNumber;

			_Id = _CalculateHash();
			_IsIdCached = true;
			_CachedHashCode = _Id.GetHashCode();
		}

		#endregion

		#region private methods
		/// <summary>
		/// Example: "srv", "Web", "a", "1" becomes "SRVWEBA1", which is hashed to 16 bytes and
		/// returned as a 24-character Base64 string. Upper-casing makes the Id ignore the case of
		/// the inputs.
		/// </summary>
		private string _CalculateHash()
		{
			if (_Hasher == null)
				_Hasher = new MD5CryptoServiceProvider();

			string str = string.Format("{0}{1}{2}{3}", _Host, _Class, _SubClass, _SerialNumber).ToUpper(
			  CultureInfo.InvariantCulture);

			byte[] strBytes = Encoding.UTF8.GetBytes(str.ToCharArray());
			byte[] hashBytes = _Hasher.ComputeHash(strBytes);

			return Convert.ToBase64String(hashBytes, 0, hashBytes.Length, Base64FormattingOptions.None);

		}

		#endregion

		#region interface INotifCreator
		/// <summary>
		/// Nom de la machine émettrice
		/// </summary>
		public string Host { get { return this._Host; } private set { if (_Host != value) { _Host = value; _IsIdCached = false; } } }

		/// <summary>
		/// Type du produit
		/// </summary>
		public string Class { get { return this._Class; } private set { if (_Class != value) { _Class = value; _IsIdCached = false; } } }

		/// <summary>
		/// nom du server
		/// </summary>
		public string SubClass { get { return this._SubClass; } private set { if (_SubClass != value) { _SubClass = value; _IsIdCached = false; } } }

		public string SerialNumber { get { return this._SerialNumber; } private set { if (_SerialNumber != value) { _SerialNumber = value; _IsIdCached = false; } } }

		/// <summary>
		/// The Id is recomputed only when a private setter has changed a field and cleared
		/// _IsIdCached. The constructors leave it already computed.
		/// </summary>
		public string Id { get { if (!_IsIdCached) { _Id = _CalculateHash(); _IsIdCached = true; } return _Id; } private set { _Id = value; } }
		#endregion

		#region interface IComparable<INotifCreator>
		/// <summary>
		/// Ordering and equality use only the Id. Two creators built from the same values in
		/// different letter case are therefore equal.
		/// </summary>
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

		/// <summary>
		/// Transforme la clef en XmlElement
		/// </summary>
		/// <example>
		/// <CREATOR CreatorId="" Class="" SubClass="" Host="" SerialNumber=""/>
		///	</example>
		/// <param name="parentElem"></param>
		/// <returns></returns>
		public XmlElement ToXml(XmlElement parentElem)
		{
			// With a null parent, nothing is created and null is returned.
			XmlElement creator = null;
			if (parentElem != null)
			{
				XmlElement xmlCreator = parentElem.OwnerDocument.CreateElement("CREATOR");

				xmlCreator.SetAttribute("CreatorId", this.Id);
				xmlCreator.SetAttribute("Class", this.Class);
				xmlCreator.SetAttribute("SubClass", this.SubClass);
				xmlCreator.SetAttribute("Host", this.Host);
				xmlCreator.SetAttribute("SerialNumber", this.SerialNumber);

				parentElem.AppendChild(xmlCreator);

				creator = xmlCreator;
			}
			return creator;
		}
		#endregion

		#region interface System.Object
		/// <summary>
		/// Returns the hash of the Id that was computed in the constructor.
		/// </summary>
		public override int GetHashCode()
		{
			return _CachedHashCode;
		}
		#endregion
	}
}
