using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Cyravo.Ngv;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Helps simplify encryption/decryption per the Rijndael algorithm
	/// </summary>
	/// <!--
	/// Using Rijndael AdvancedEncryptionStandard (AES) for encrypting and decrypting data.
	/// 
	/// 16 byte key and initialization vector.  
	/// -->
	public class Lectraptor:ILectraptor
	{
		#region class data members
		/// <summary>
		/// Used when no key is given. CryptID then stays null, so such output carries no CryptID
		/// marker.
		/// </summary>
		static string m_DefaultKey = "<default-encryption-key>";

		private string m_RefKey;
		private string m_CryptID;
		private RijndaelManaged _Algo = new RijndaelManaged();
		/// <summary>
		/// Matches the 128-bit key enforced in the constructor.
		/// </summary>
		private EncryptionMethod m_EncryptionMethod = new EncryptionMethod("http://www.w3.org/2001/04/xmlenc#aes128-cbc");
		private EncryptedXml m_EncryptedXml = new EncryptedXml();
		/// <summary>
		/// Both objects are shared by all XML calls on this instance, and each call overwrites
		/// their content.
		/// </summary>
		private EncryptedData m_EncryptedData = new EncryptedData();
		#endregion

		#region class constructors

		/// <summary>
		/// <para>Initalizes a new instance of the Lectraptor class.</para>
		/// </summary>
		/// <!--
		/// This constructor initializes the 16-byte key using 
		/// the supplied key & initialization vector.
		/// Either parameter may be <b>null</b> where the default value will be used.
		/// -->
		/// 
		/// <exception cref="NotImplementedException">Bad key size. Only 128 bits is supported.</exception>
		/// 
		/// <param name="key">Key to use.</param>
		/// <param name="iV">Initialization vector seed; when empty, one is derived from the key.</param>
		public Lectraptor(string key, string iV)
		{
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

			if (string.IsNullOrEmpty(key))
			{
				m_RefKey = m_DefaultKey;
				m_CryptID = null;
			}
			else
			{
				m_RefKey = key;
				m_CryptID = key;
			}

			// MD5 yields 16 bytes, a 128-bit key matching aes128-cbc.
			_Algo.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(m_RefKey));

			if (_Algo.KeySize != 128)
			{
				throw new NotImplementedException("Bad KeySize");
			}

			if (!string.IsNullOrEmpty(iV))
			{
				// The IV is the 16-byte MD5 of the iV text, matching the 128-bit block, so both
				// sides derive the same IV from the same text.
				_Algo.IV = md5.ComputeHash(Encoding.UTF8.GetBytes(iV));
			}
			else
			{
				byte[] xorKey = new byte[_Algo.Key.Length];
				// Each pass swaps a mirrored pair, so xorKey ends up as the key in reverse order.
				// For example, bytes 01 02 … 10 become 10 0F … 01. All 16 positions are covered
				// because the length is even.
				for (int left = 0, right = _Algo.Key.Length - 1; left < right; left++, right--)
				{
					byte aByte = (byte)(_Algo.Key[left] ^ _Algo.Key[right]);
					xorKey[right] = (byte)(_Algo.Key[right] ^ aByte);
					xorKey[left] = (byte)(aByte ^ xorKey[right]);
				}

				// Without an iV, the IV depends only on the key, so equal keys always give equal
				// IVs.
				_Algo.IV = md5.ComputeHash(xorKey);
			}
			_Algo.Mode = CipherMode.CBC;

			// Written into every EncryptedData produced by Encrypt, content-only or not.
			m_EncryptedData.Type = "http://www.w3.org/2001/04/xmlenc#Element";
			m_EncryptedData.EncryptionMethod = m_EncryptionMethod;
		}
		#endregion

		#region public class methods

		/// <summary>
		/// <para>Decrypts a stream.</para>
		/// </summary>
		/// <param name="toDecrypt">
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Stream content to be decrypted.</para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>the decrypted stream</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		public Stream Decrypt(Stream toDecrypt)
		{
			return new CryptoStream(toDecrypt,
				_Algo.CreateDecryptor(),
				CryptoStreamMode.Read);
		}

		/// <summary>
		/// <para>Decrypts a string.</para>
		/// </summary>
		/// <param name="toDecrypt">
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>String to be decrypted (in Base64 format).</para>
		/// <para><font color=Blue><b>toDecrypt</b> can be a <b>null</b> reference (<b>result</b>: <see langword="empty"/>)</font></para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>The decrypted string.</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		public string Decrypt(string toDecrypt)
		{
			if (!string.IsNullOrEmpty(toDecrypt))
			{
				ICryptoTransform transform = _Algo.CreateDecryptor();
				byte[] crypted = Convert.FromBase64String(toDecrypt);
				return Encoding.UTF8.GetString(transform.TransformFinalBlock(crypted, 0, crypted.Length));
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// Decrypts the content of the EncryptedData elements of the document, one at a time.
		/// </summary>
		/// <param name="toDecrypt">An <see cref="XmlDocument"/> to decrypt.</param>
		/// <exception cref="UnmatchingCryptIDException">CryptID mismatch.</exception>
		/// <seealso cref="EncryptedXml.DecryptData"/>
		public void Decrypt(XmlDocument toDecrypt)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(toDecrypt.NameTable);
			nsmgr.AddNamespace("w3", "http://www.w3.org/2001/04/xmlenc#");

			// The matches are copied first because each Decrypt replaces its node, which would
			// disturb a live node list. EncryptedData nested in decrypted content is not
			// revisited.
			foreach (XmlElement element in toDecrypt.DocumentElement.SelectNodes("//w3:EncryptedData", nsmgr).Cast<XmlElement>().ToArray())
			{
				Decrypt(element);
			}
		}

		/// <summary>
		/// Decrypts the content of the XmlElement, when the CryptID of its parent matches this instance's key.
		/// </summary>
		/// <param name="toDecrypt"></param>
		/// <exception cref="UnmatchingCryptIDException">CryptID mismatch.</exception>
		/// <seealso cref="EncryptedXml.DecryptData"/>
		public void Decrypt(XmlElement toDecrypt)
		{
			// An element whose parent is not an element, such as the root, is left unchanged
			// without error.
			XmlElement discriminant = toDecrypt.ParentNode as XmlElement;
			if (discriminant != null)
			{
				string cryptid = discriminant.GetAttribute("CryptID");

				// Decryption proceeds only when both CryptIDs are empty or they are equal. An
				// instance on the default key meets an error on any document that carries a
				// CryptID.
				if ((!string.IsNullOrEmpty(cryptid) || !string.IsNullOrEmpty(m_CryptID))
					&& cryptid != m_CryptID)
				{
					throw new UnmatchingCryptIDException(string.Format("Lectraptor.Decrypt(XmlElement): Cannot Decrypt: CryptID '{0}' required.", cryptid), cryptid);
				}
				else
				{
					if (discriminant.HasAttribute("CryptID"))
					{
						// The marker is removed before decrypting, so it is gone even if
						// DecryptData below throws.
						discriminant.RemoveAttribute("CryptID");
					}
				}

				m_EncryptedData.LoadXml(toDecrypt);

				byte[] decrypted_data = m_EncryptedXml.DecryptData(m_EncryptedData, _Algo);

				m_EncryptedXml.ReplaceData(toDecrypt, decrypted_data);
			}
		}

		/// <summary>
		/// <para>Encrypts a stream.</para>
		/// </summary>
		/// <param name="toEncrypt">
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Binary data to encrypt</para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Stream containing response from Encryption (non-seekable).</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		public Stream Encrypt(Stream toEncrypt)
		{
			return new CryptoStream(toEncrypt,
				_Algo.CreateEncryptor(),
				CryptoStreamMode.Write);
		}

		/// <summary>
		/// <para>Encrypts a string per the Rijndael algorithm.</para>
		/// </summary>
		/// <param name="toEncrypt">
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>String to be encrypted.</para>
		/// <para><font color=Blue><b>toEncrypt</b> can be a <b>null</b> reference (<b>result</b>: <see langword="empty"/>)</font></para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>Base64 string representation of the encrypted value.</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		public string Encrypt(string toEncrypt)
		{
			if (!string.IsNullOrEmpty(toEncrypt))
			{
				byte[] buffer = Encoding.UTF8.GetBytes(toEncrypt);
				return Convert.ToBase64String(_Algo.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length));
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// Encrypts the document's content (not the document itself!).
		/// </summary>
		/// <param name="toEncrypt">An XML document.</param>
		/// <seealso cref="Encrypt(XmlElement)"/>
		/// <seealso cref="EncryptedXml.EncryptData(XmlElement, SymmetricAlgorithm, bool)"/>
		public void Encrypt(XmlDocument toEncrypt)
		{
			// Content-only keeps the root element in place, giving CryptID somewhere to live.
			Encrypt(toEncrypt.DocumentElement, true);
		}

		/// <summary>
		/// Encrypts the element itself (not only its content).
		/// </summary>
		/// <param name="toEncrypt">An XML element.</param>
		/// <seealso cref="EncryptedXml.EncryptData(XmlElement, SymmetricAlgorithm, bool)"/>
		public void Encrypt(XmlElement toEncrypt)
		{
			Encrypt(toEncrypt, false);
		}

		/// <summary>
		/// Encrypts the element.
		/// </summary>
		/// <param name="toEncrypt">An XML element.</param>
		/// <param name="contentOnly">'true' when only the element's content is to be encrypted ; 'false' when the element itself also is.</param>
		/// <seealso cref="EncryptedXml.EncryptData"/>
		public void Encrypt(XmlElement toEncrypt, bool contentOnly)
		{
			// Only instances built with an explicit key write CryptID, and its value is that key
			// text.
			if (!string.IsNullOrEmpty(m_CryptID))
			{
				if (contentOnly)
				{
					// The element stays and becomes the parent of EncryptedData, which is where
					// Decrypt(XmlElement) looks.
					toEncrypt.SetAttribute("CryptID", m_CryptID);
				}
				else
				{
					XmlElement discriminant = toEncrypt.ParentNode as XmlElement;
					// The whole element is replaced, so the marker goes on its parent. A root
					// element or a parent already marked is refused.
					if (discriminant == null || discriminant.HasAttribute("CryptID"))
					{
						throw new LectraptorException("<Lectraptor/>: Cannot Encrypt: no parent node to write CryptID into.");
					}
					discriminant.SetAttribute("CryptID", m_CryptID);
				}
			}

			byte[] encrypted_data = m_EncryptedXml.EncryptData(toEncrypt, _Algo, contentOnly);

			// The cipher value of the shared EncryptedData is replaced on each call.
			m_EncryptedData.CipherData.CipherValue = encrypted_data;

			EncryptedXml.ReplaceElement(toEncrypt, m_EncryptedData, contentOnly);
		}
		#endregion
	}
}
