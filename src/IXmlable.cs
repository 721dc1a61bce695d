using System.Xml;

namespace Cyravo.CymeVo
{
    public interface IXmlable
    {
        /// <summary>
        /// The whole XML document as a string.
        /// </summary>
        string ToXml();
        /// <summary>
        /// The element written under parentElem, in parentElem's document.
        /// </summary>
        XmlElement ToXml(XmlElement parentElem);
    }
}
