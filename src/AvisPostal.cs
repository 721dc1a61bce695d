/*
 * Wraps an XML notice whose root is NGCEVENTS and exposes its IsOk and Message attributes and its
 * first Network element. The parameterless constructor starts from an empty NGCEVENTS document,
 * and the string constructor parses the text it is given. When the text is empty or does not
 * parse, the document stays null. In that case ToString returns null, the getters return false or
 * null, and the setters do nothing.
 */
using System.Xml;

namespace Cyravo.CymeVo
{
    public class AvisPostal
    {
        private XmlDocument m_Avis;
        private XmlElement m_Racine;

        public AvisPostal()
        {
            try
            {
                m_Avis = new XmlDocument();
                m_Avis.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><NGCEVENTS />");
            }
            catch
            {
                m_Avis = null;
            }
        }

        /// <summary>
        /// A null or empty string skips parsing, so m_Avis stays null just as it does after a parse
        /// failure.
        /// </summary>
        public AvisPostal(string avis)
        {
            if (!string.IsNullOrEmpty(avis))
            {
                try
                {
                    m_Avis = new XmlDocument();
                    m_Avis.LoadXml(avis);
                }
                catch
                {
                    m_Avis = null;
                }
            }
        }

        public override string ToString()
        {
            string retour = null;

            if (m_Avis != null)
            {
                retour = m_Avis.OuterXml;
            }

            return retour;
        }

        /// <summary>
        /// Only the exact attribute text "true" reads as true; a missing attribute, "True" or "1"
        /// all read as false.
        /// </summary>
        public bool IsOk
        {
            get
            {
                bool isOk = false;

                if ((Racine != null) && (Racine.GetAttribute("IsOk") == "true"))
                {
                    isOk = true;
                }

                return isOk;
            }

            set
            {
                if (Racine != null)
                {
                    Racine.SetAttribute("IsOk", value ? "true" : "false");
                }
            }
        }

        public string Message
        {
            get
            {
                string message = null;

                if (Racine != null)
                {
                    message = Racine.GetAttribute("Message");
                }

                return message;
            }

            // An empty or null message removes the attribute instead of writing an empty one, so
            // the getter then returns the empty string that GetAttribute gives for a missing
            // attribute.
            set
            {
                if (Racine != null)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        Racine.SetAttribute("Message", value);
                    }
                    else
                    {
                        Racine.RemoveAttribute("Message");
                    }
                }
            }
        }

        public XmlElement Network
        {
            get
            {
                XmlElement network = null;
                
                if (Racine != null)
                {
                    // The "//" path searches the whole document, so the first Network element at
                    // any depth is returned, or null if there is none.
                    network = Racine.SelectSingleNode("//Network") as XmlElement;
                }

                return network;
            }
        }

        /// <summary> Racine XML du document. </summary>
        private XmlElement Racine
        {
            get
            {
                if ((m_Racine == null) && (m_Avis != null))
                {
                    // The element is found once and cached; with "//" a root of another name still
                    // yields a nested NGCEVENTS element if one exists, or null otherwise.
                    m_Racine = m_Avis.DocumentElement.SelectSingleNode("//NGCEVENTS") as XmlElement;
                }

                return m_Racine;
            }
        }
    }
}
