/*
 * Contract for building a T from XML text or an element.
 */
using System.Xml;

namespace Cyravo.CymeVo
{
    public interface IFactoryFromXml<T>
    {
        T CreateFromXml(string xml);
        T CreateFromXml(XmlElement elem);
    }
}
