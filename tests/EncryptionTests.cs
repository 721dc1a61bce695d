/*
 * Round-trip tests of the two ILectraptor kinds, from LectraptorFactory and ChiffrementFactory.
 * Strings, streams, whole XML documents and single elements are encrypted, checked to differ from
 * their clear form, and decrypted back to the exact original. Other tests check the CryptID tag
 * put on a document and its refusal by another key, the effect of an initialization vector, and
 * the argument errors of ChiffrementFactory.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Cyravo.Ngv;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// crypted is read only after the using block disposes the encrypting stream, so all
        /// written bytes are expected to be in it by then; MemoryStream.ToArray still works after
        /// the stream is closed.
        /// </summary>
        private static string RoundTripStream(ILectraptor lectraptor, string text)
        {
            var crypted = new MemoryStream();
            using (Stream encrypt = lectraptor.Encrypt(crypted))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                encrypt.Write(bytes, 0, bytes.Length);
            }
            Assert.NotEqual(text, Encoding.UTF8.GetString(crypted.ToArray()));
            using (var reader = new StreamReader(lectraptor.Decrypt(new MemoryStream(crypted.ToArray()))))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void LectraptorRoundTripsStringsAndStreams()
        {
            ILectraptor lectraptor = new LectraptorFactory().Create();
            string crypted = lectraptor.Encrypt("secret text");
            Assert.NotEqual("secret text", crypted);
            Assert.Equal("secret text", lectraptor.Decrypt(crypted));
            Assert.Equal("stream text", RoundTripStream(lectraptor, "stream text"));
        }

        [Fact]
        public void LectraptorEncryptsADocumentAndAnElement()
        {
            ILectraptor lectraptor = new LectraptorFactory().Create("key one");
            var doc = new XmlDocument();
            doc.LoadXml("<ROOT><DATA Value=\"secret\" /></ROOT>");
            string clear = doc.OuterXml;

            lectraptor.Encrypt(doc);
            Assert.DoesNotContain("secret", doc.OuterXml);
            // The key given to Create is expected to be written as the root's CryptID attribute,
            // which is what Decrypt checks against.
            Assert.Equal("key one", doc.DocumentElement.GetAttribute("CryptID"));
            lectraptor.Decrypt(doc);
            Assert.Equal(clear, doc.OuterXml);

            // Encrypting only DATA is expected to take that element out of the tree, and
            // decrypting the whole document to bring it back as before.
            lectraptor.Encrypt((XmlElement)doc.SelectSingleNode("//DATA"));
            Assert.Null(doc.SelectSingleNode("//DATA"));
            lectraptor.Decrypt(doc);
            Assert.Equal(clear, doc.OuterXml);
        }

        [Fact]
        public void LectraptorRefusesADocumentOfAnotherKey()
        {
            var factory = new LectraptorFactory();
            var doc = new XmlDocument();
            doc.LoadXml("<ROOT><DATA /></ROOT>");
            factory.Create("key one").Encrypt(doc);

            // A document tagged with "key one" must be refused by a lectraptor made with "key
            // two".
            Assert.Throws<UnmatchingCryptIDException>(() => factory.Create("key two").Decrypt(doc));
        }

        [Fact]
        public void LectraptorTakesAnInitializationVector()
        {
            var factory = new LectraptorFactory();
            ILectraptor withIV = factory.Create("key", "vector");
            string crypted = withIV.Encrypt("text");

            // The same key without the vector gives other text, while a new lectraptor with the
            // same key and vector decrypts it, so output depends on both. The factory's Server is
            // expected to answer true for any discriminator.
            Assert.NotEqual(factory.Create("key").Encrypt("text"), crypted);
            Assert.Equal("text", factory.Create("key", "vector").Decrypt(crypted));
            Assert.True(factory.Server.ShouldEncrypt("anything"));
        }

        [Fact]
        public void ChiffrementRoundTripsStringsAndStreams()
        {
            var factory = new ChiffrementFactory();
            // A null vector is expected to act as no vector: its output decrypts with
            // Create("key"), and Create() without a key encrypts differently.
            ILectraptor chiffrement = factory.Create("key", null);
            string crypted = chiffrement.Encrypt("secret text");
            Assert.NotEqual("secret text", crypted);
            Assert.Equal("secret text", factory.Create("key").Decrypt(crypted));
            Assert.NotEqual(crypted, factory.Create().Encrypt("secret text"));
            Assert.Equal("stream text", RoundTripStream(chiffrement, "stream text"));
        }

        [Fact]
        public void ChiffrementRefusesAnInitializationVectorAndAnEmptyKey()
        {
            var factory = new ChiffrementFactory();
            // A non-null vector throws NotImplementedException, and an empty key throws
            // ArgumentNullException.
            Assert.Throws<NotImplementedException>(() => factory.Create("key", "vector"));
            Assert.Throws<ArgumentNullException>(() => factory.Create(""));
        }
    }
}
