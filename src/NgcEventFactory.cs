/*
 * Builds INgcEvent objects from option key/value pairs, from XML given as an element or as text,
 * or from an event type name. Create sends each key to CreateFromXml or CreateFromType. An
 * XmlElement is copied into a new NGCEVENTS wrapper document and passed on as text. CreateAll
 * yields one event for each NGCEVENT element in a supplied document. When Creator is set, events
 * built from a type receive its serial number, class, subclass and id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace Cyravo.CymeVo
{
    public class NgcEventFactory : INgcEventFactory2 {
        string m_EmptyDoc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><NGCEVENTS/>";
        public NgcEventFactory() : this(null) { }
        public NgcEventFactory(INotifCreator creator) {
            Creator = creator;
        }
        /// <summary>
        /// Each recognised key replaces the earlier result, so with several items the last one
        /// wins. An unknown key throws ArgumentException. A null sequence gives an empty NgcEvent,
        /// but an empty sequence returns null.
        /// </summary>
        public INgcEvent Create(IEnumerable<KeyValuePair<string, object>> items) {
            INgcEvent ev = null;
            if (items != null) {
                foreach (var item in items) {
                    switch (item.Key) {
                        case "XmlElement":
                            ev = CreateFromXml(item.Value as XmlElement);
                            break;
                        case "XmlTxt":
                            ev = CreateFromXml(item.Value as String);
                            break;
                        case "Type":
                            ev = CreateFromType(item.Value as String);
                            break;
                        default:
                            throw new ArgumentException(item.Key);
                    }
                }
            } else {
                ev = new NgcEvent();
            }
            return ev;
        }
        /// <summary>
        /// This is an iterator, so nothing runs until enumeration begins, including the option
        /// checks. If no xmldocument key is given, it yields nothing.
        /// </summary>
        public IEnumerable<INgcEvent> CreateAll(IEnumerable<KeyValuePair<string, object>> items)
        {
            XmlDocument doc = null;
            foreach (var item in items)
            {
                switch (item.Key)
                {
                    case "xmldocument":
                        doc = item.Value as XmlDocument;
                        break;
                    case "From":
                    case "To":
                    case "Machine":
                        // These options are accepted but have no effect.
                        break;
                    default:
                        throw new NgvException(string.Format("Mivovan.CymeVo.NgcEventFactory.Create: '{0}' option not implemented.", item.Key));
                }
            }

            if (doc != null) { 
                // The "//" path matches NGCEVENT elements at any depth in the document.
                foreach (XmlElement elem in doc.DocumentElement.SelectNodes("//NGCEVENT")) {
                    yield return CreateFromXml(elem);
                }
            }
        }
        public INgcEvent CreateFromType(string evType) {
            INgcEvent ev = new NgcEvent(EventTemplate.NewEvent(evType).OuterXml);
            if (Creator != null) {
                ev.SetValue("SerialNumber", Creator.SerialNumber);
                ev.SetValue("CreatorClass", Creator.Class);
                ev.SetValue("CreatorSubClass", Creator.SubClass);
                ev.SetValue("CreatorId", Creator.Id);
            }
            return ev;
        }
        public INgcEvent CreateFromXml(string xml) {
            return new NgcEvent(xml);
        }
        public INgcEvent CreateFromXml(XmlElement elem) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(m_EmptyDoc);
            // The element is deep-copied into the new document because a node owned by another
            // document cannot be appended directly. The caller's element is left unchanged.
            XmlElement tmpelem = doc.ImportNode(elem, true) as XmlElement;
            doc.DocumentElement.AppendChild(tmpelem);
            return CreateFromXml(doc.InnerXml);
        }
        public INotifCreator Creator { get; set; }
    }
}
