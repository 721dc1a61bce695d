using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Cyravo.Ngv;
namespace Cyravo.CymeVo
{
	/// <summary>
	/// Helps simplify encryption/decryption per the TripleDES algorithm
	/// </summary>
	/// <!--
	/// Using TripleDES in ECB mode, with a key derived from the supplied password.
	/// Password used for encryption must match the password used for decryption.
	/// 
	/// Convert text strings to encrypted Base64 strings for storage in databases or config files and back again.
	/// -->
	public class Chiffrement:ILectraptor
	{
		#region class data members

		/// <summary>
		/// Key text used by the parameterless constructor. Changing it makes every string already
		/// encrypted through that constructor undecryptable.
		/// </summary>
		static string m_RefKey = "<default-encryption-key>";
		/// <summary>
		/// Holds the derived key for every call on this instance. Each call creates its own
		/// transform from it.
		/// </summary>
		private TripleDESCryptoServiceProvider DESprovider;
		private MD5CryptoServiceProvider MD5provider;
		private string m_Key;
		#endregion
		#region class constructors
		/// <summary>
		/// <para>Initalizes a new instance of the Chiffrement class.</para>
		/// </summary>
		/// <!--
		/// This is the default constructor that uses the default key.
		/// -->
		public Chiffrement() : this(m_RefKey)
		{
		}

		/// <summary>
		/// <para>Initalizes a new instance of the Chiffrement class.</para>
		/// </summary>
		/// <param name="key">
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>A string representing the encryption key to be used.</para>
		/// <para><font color=Blue><b>key</b> cannot be a <b>null</b> reference (<b>error</b>)</font></para>
		/// </param>
		/// <!--
		/// This constructor initializes the key from the supplied key.
		/// -->
		/// 
		/// <exception cref="System.ArgumentNullException">key is a null reference</exception>
		public Chiffrement(string key)
		{
			// An empty key is rejected too, and it also raises ArgumentNullException.
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException();

			m_Key = key;

			DESprovider = new TripleDESCryptoServiceProvider();
			MD5provider = new MD5CryptoServiceProvider();

			// The key is the 16-byte MD5 digest of the key's UTF-8 bytes, which TripleDES takes as
			// a 128-bit key. Equal key strings always give equal keys, so any instance built with
			// the same text can decrypt.
			DESprovider.Key = MD5provider.ComputeHash(Encoding.UTF8.GetBytes(m_Key));
			// ECB uses no IV, so the provider's IV never affects output. Only the key has to match
			// between encryption and decryption.
			DESprovider.Mode = CipherMode.ECB;
		}

		#endregion

		#region public class methods
		/// <summary>
		/// <para>Encrypts a stream.</para>
		/// </summary>
		/// <param name="toEncrypt">
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Stream content to be encrypted.</para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>the encrypted stream</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		[Obsolete("Use ILectraptor.Encrypt(Stream toEncrypt) instead.")]
		public Stream chiffrer(Stream toEncrypt)
		{
			// Kept for callers of the old name. It behaves exactly like Encrypt, and the other
			// obsolete wrappers likewise forward unchanged.
			return Encrypt(toEncrypt);
		}

		/// <summary>
		/// <para>Encrypts a string per the TripleDES algorithm.</para>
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
		[Obsolete("Use ILectraptor.Encrypt(string toEncrypt) instead.")]
		public string chiffrer(string toEncrypt)
		{
			return Encrypt(toEncrypt);
		}

		/// <summary>
		/// <para>Decrypts a stream.</para>
		/// </summary>
		/// <param name="toDecrypt">
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Stream to be decrypted.</para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>The decrypted stream.</para>
		/// </returns>
		[Obsolete("Use ILectraptor.Decrypt(Stream toDecrypt) instead.")]
		public Stream dechiffrer(Stream toDecrypt)
		{
			return Decrypt(toDecrypt);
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
		[Obsolete("Use ILectraptor.Decrypt(string toDecrypt) instead.")]
		public string dechiffrer(string toDecrypt)
		{
			return Decrypt(toDecrypt);
		}

		/// <summary>
		/// <para>Creates a symmetric decryptor object using the current Key property.</para>
		/// </summary>
		/// <param name="toDecrypt">
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Binary data to decrypt.</para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.IO.Stream">Stream</see></para>
		/// <para>Stream containing response from Decryption (non-seekable).</para>
		/// </returns>
		public Stream Decrypt(Stream toDecrypt)
		{
			// The caller reads plaintext from the returned stream while it pulls ciphertext from
			// toDecrypt. Disposing it also closes toDecrypt.
			return new CryptoStream(toDecrypt,
				DESprovider.CreateDecryptor(),
				CryptoStreamMode.Read);
		}

		/// <summary>
		/// <para>Creates a symmetric decryptor object using the current Key property.</para>
		/// </summary>
		/// <param name="toDecrypt">
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>String to decrypt (in Base64 format).</para>
		/// <para><font color=Blue><b>toDecrypt</b> can be a <b>null</b> reference (<b>result</b>: <see langword="empty"/>)</font></para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>String decrypted.</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		public string Decrypt(string toDecrypt)
		{
			// Null or empty input returns empty without touching the cipher, mirroring Encrypt, so
			// empty round-trips to empty.
			if (!string.IsNullOrEmpty(toDecrypt))
			{
				ICryptoTransform transform = DESprovider.CreateDecryptor();
				// Invalid Base64 throws FormatException. A wrong key or a length that is not a
				// multiple of 8 bytes throws CryptographicException from TransformFinalBlock.
				byte[] crypted = Convert.FromBase64String(toDecrypt);
				return Encoding.UTF8.GetString(transform.TransformFinalBlock(crypted, 0, crypted.Length));
			}
			else
				return string.Empty;
		}
		
		/// <summary>
		/// Not supported by this implementation.
		/// </summary>
		/// <param name="toDecrypt">An XML document.</param>
		/// <exception cref="NotImplementedException">Always thrown.</exception>
		public void Decrypt(XmlDocument toDecrypt)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Not supported by this implementation.
		/// </summary>
		/// <param name="toDecrypt">An XML element.</param>
		/// <exception cref="NotImplementedException">Always thrown.</exception>
		public void Decrypt(XmlElement toDecrypt)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// <para>Creates a symmetric encryptor object using the current Key property.</para>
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
			// The caller writes plaintext into the returned stream and ciphertext goes to
			// toEncrypt. The final padded block is written only on FlushFinalBlock or Dispose, so
			// an unclosed stream leaves the output short.
			return new CryptoStream(toEncrypt,
				DESprovider.CreateEncryptor(),
				CryptoStreamMode.Write);
		}

		/// <summary>
		/// <para>Creates a symmetric encryptor object using the current Key property.</para>
		/// </summary>
		/// <param name="toEncrypt">
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>String to encrypt.</para>
		/// <para><font color=Blue><b>toEncrypt</b> can be a <b>null</b> reference (<b>result</b>: <see langword="empty"/>)</font></para>
		/// </param>
		/// <returns>
		/// <para>Type: <see cref="System.String">String</see></para>
		/// <para>Base64 String representation of encrypted data.</para>
		/// <para><i>Security critical data, so do not cache.</i></para>
		/// </returns>
		public string Encrypt(string toEncrypt)
		{
			if (!string.IsNullOrEmpty(toEncrypt))
			{
				byte[] buffer = Encoding.UTF8.GetBytes(toEncrypt);
				// PKCS7 padding rounds up to the 8-byte block, always adding at least one byte.
				// For example, 5 UTF-8 bytes give 8 cipher bytes and 12 Base64 characters, and 8
				// bytes give 16 and 24.
				return Convert.ToBase64String(DESprovider.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length));
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// Not supported by this implementation.
		/// </summary>
		/// <param name="toEncrypt">An XML document.</param>
		/// <exception cref="NotImplementedException">Always thrown.</exception>
		public void Encrypt(XmlDocument toEncrypt)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Not supported by this implementation.
		/// </summary>
		/// <param name="toEncrypt">An XML element.</param>
		/// <exception cref="NotImplementedException">Always thrown.</exception>
		public void Encrypt(XmlElement toEncrypt)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Not supported by this implementation.
		/// </summary>
		/// <param name="toEncrypt">An XML element.</param>
		/// <param name="contentOnly">'true' when only its content is to be encrypted ; 'false' when the element itself also is.</param>
		/// <exception cref="NotImplementedException">Always thrown.</exception>
		public void Encrypt(XmlElement toEncrypt, bool contentOnly)
		{
			throw new NotImplementedException();
		}
		#endregion
	}
}
