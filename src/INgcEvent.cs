using System.Collections;

namespace Cyravo.CymeVo
{
    public interface INgcEvent : IXmlable, IRoutingStamp
    {
        /// <summary>
        /// The value of an attribute of the NGCEVENT element, or null.
        /// </summary>
        string GetValue(string key);
        bool SetValue(string key, string value);
        ArrayList Comments { get; }
    }
}
