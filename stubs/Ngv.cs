// Stand-in for the platform assembly Cyravo.Ngv, which can't be had here: only the members that
// CymeVo calls.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Cyravo.Ngv
{
    public static class HddCache
    {
        /// <summary>Flushes that file to disk.</summary>
        public static void Sync(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                stream.Flush(true);
            }
        }
    }

    public class NgvServer
    {
        public enum EServerType { Unknown, Master, Slave, Client }

        public NgvServer(string serverURL, EServerType serverType, string serverName)
        {
            ServerURL = serverURL;
            ServerType = serverType;
            ServerName = serverName;
        }

        public string ServerURL { get; private set; }
        public EServerType ServerType { get; private set; }
        public string ServerName { get; private set; }
    }

    public enum ENgvServerErrorCode
    {
        Unknown,
        BadEventFormat,
        BadMessageCode,
        RequestEntityTooLarge,
        NoReceiverForThisMachineTypeException,
        Conflict,
    }

    /// <summary>A remote service's error, carried through .NET Remoting with its code.</summary>
    [Serializable]
    public class NgvServerException : ApplicationException
    {
        public NgvServerException(string message, ENgvServerErrorCode errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        protected NgvServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ErrorCode = (ENgvServerErrorCode)info.GetInt32("ErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", (int)ErrorCode);
        }

        public ENgvServerErrorCode ErrorCode { get; private set; }
    }

    public interface ILectraptor
    {
        Stream Decrypt(Stream toDecrypt);
        string Decrypt(string toDecrypt);
        void Decrypt(XmlDocument toDecrypt);
        void Decrypt(XmlElement toDecrypt);
        Stream Encrypt(Stream toEncrypt);
        string Encrypt(string toEncrypt);
        void Encrypt(XmlDocument toEncrypt);
        void Encrypt(XmlElement toEncrypt);
        void Encrypt(XmlElement toEncrypt, bool contentOnly);
    }

    public interface ILectraptorFactory
    {
        ILectraptor Create();
        ILectraptor Create(string key);
        ILectraptor Create(string key, string iV);
        ILectraptorServer Server { get; }
    }

    public interface ILectraptorServer
    {
        bool ShouldEncrypt(object discriminator);
        bool ShouldDecrypt(object discriminator);
    }

    public class LectraptorException : ApplicationException
    {
        public LectraptorException(string message)
            : base(message)
        {
        }
    }

    public class UnmatchingCryptIDException : LectraptorException
    {
        public UnmatchingCryptIDException(string message, string cryptId)
            : base(message)
        {
            CryptId = cryptId;
        }

        public string CryptId { get; private set; }
    }
}

// Imported by CymeVo, nothing of them used: a namespace shows in an assembly only through a type.
namespace Cyravo.Ngv.Platform
{
    internal class Empty
    {
    }
}

namespace NgsData.Event
{
    internal class Empty
    {
    }
}
