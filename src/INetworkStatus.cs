/*
 * Defines a four-value network state and a read-only status snapshot that carries HTTP status,
 * error text, advice and an XML network element.
 */
using System.Xml;

namespace Cyravo.CymeVo
{
    public enum NetworkState
    { Unknown, OK, Warning, KO }
    public interface INetworkStatus
    {
        NetworkState State { get; }
        string HttpStatus { get; }
        string HttpError { get; }
        string Advice { get; }
        XmlElement Network { get; }
    }
}
