/*
 * Wraps one event in an XmlDocument whose NGCEVENTS root holds an NGCEVENT element. The element's
 * attributes are the event's named values, TARGET children hold destination URLs, EV_EXT children
 * hold comments and a MESSAGE child holds the payload. Each constructor builds or parses that
 * document and appends an empty NGCEVENT if none exists. SentAt and ReceivedAt are parsed on first
 * read and cached, and SetValue clears the matching cache when the attribute changes, which keeps
 * ServerAdvance in step with the XML.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.Globalization;
using System.Linq;

namespace Cyravo.CymeVo
{
	public class NgcEvent : INgvMessage, INgcEvent, IXmlable, IRoutingStamp
	{
        #region SWITCHES
        /// <summary>
        /// Written into the Format attribute of the default root and of every NGCEVENT element
        /// created here.
        /// </summary>
        private static String m_Format = "1";

        private static TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("NgcEvents", TraceLevel.Warning);
        #endregion

        #region MEMBERS
        private XmlDocument	        _EventDoc;
        private XmlElement          _XmlEvent;
        private DateTimeOffset      _SentAt;
        private DateTimeOffset      _ReceivedAt;
        /// <summary>
        /// Valid only while the matching attribute is unchanged; SetValue sets these to false when
        /// SentAt or ReceivedAt is rewritten.
        /// </summary>
        private bool                _IsSentAtCached;
        private bool                _IsReceivedAtCached;
        /// <summary>
        /// Every constructor leaves this at zero, directly or through chaining, and nothing in this
        /// class changes it, so ServerAdvance is then simply ReceivedAt minus SentAt.
        /// </summary>
        private TimeSpan            _NetworkOffset;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
		/// Constructeur par défaut.
		/// </summary>
		public NgcEvent() : this("<?xml version=\"1.0\" encoding=\"UTF-8\"?><NGCEVENTS Format=\"" + m_Format + "\"><NGCEVENT /></NGCEVENTS>")
		{
		}


		public NgcEvent(INgcEvent genericEv) 
		{
            _NetworkOffset = TimeSpan.Zero;
            XmlDocument tmp = EventTemplate.NewEvent(genericEv);

            // Only a direct NGCEVENT child of the root counts; deeper ones are not found.
            XmlElement tmpEv = tmp.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;
			if(tmpEv == null)
			{
				tmpEv = tmp.CreateElement("NGCEVENT");
				tmp.DocumentElement.AppendChild(tmpEv);
				tmpEv.SetAttribute("Format", m_Format);
			}
            _EventDoc = tmp;
			_XmlEvent = tmpEv;
		}

		public NgcEvent(string xmlEv) 
		{
            _NetworkOffset = TimeSpan.Zero;
            try
			{
                XmlDocument tmp = new XmlDocument();
                // With no resolver, LoadXml does not fetch external resources such as DTDs
                // referenced by the input.
                tmp.XmlResolver = null;
                tmp.LoadXml(xmlEv);

				XmlElement tmpEv = tmp.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;
				if(tmpEv == null)
				{
					tmpEv = tmp.CreateElement("NGCEVENT");
					tmp.DocumentElement.AppendChild(tmpEv);
					tmpEv.SetAttribute("Format", m_Format);
				}

				_EventDoc = tmp;
				_XmlEvent = tmpEv;
			}
			catch(System.Xml.XmlException xmlex) 
			{
                // Malformed XML is traced at error level, and the bare throw rethrows it with its
                // original stack.
                Trace.WriteLineIf(m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp("<NgcEvents/>: Cannot build NgcEvent from bad XML serialization: {0}", new object[] { xmlex }));
				throw;
			}
		}

		/// <summary>
		/// Chains to the string constructor, which appends an empty NGCEVENT to the root; that
		/// placeholder is then replaced by a deep imported copy of elem, so the caller's element
		/// stays in its own document.
		/// </summary>
		public NgcEvent(XmlElement elem) : this("<?xml version=\"1.0\" encoding=\"UTF-8\"?><NGCEVENTS Format=\"" + m_Format + "\"></NGCEVENTS>")
		{
			if(elem != null && elem.Name == "NGCEVENT")
			{				
				XmlNode n = _EventDoc.ImportNode(elem, true);
				_EventDoc.DocumentElement.ReplaceChild(n, _XmlEvent);
                _XmlEvent = n as XmlElement;
			}
			else
			{
				string s = String.Format("Cannot build NgcEvent from XmlElement {0}", elem.Name);
                Trace.WriteLineIf(m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp("<NgcEvents/>: {0}", new object[] { s }));

				throw new ArgumentException(s);
			}
		}
        #endregion

        #region INgcEvent implementation
		#region INgcEvent implementation
		#region "GetValue"
		/// <summary>
		/// Returns null for a null or empty key or a missing attribute; an attribute that exists
		/// but is empty returns "".
		/// </summary>
		public string GetValue(string key)
		{
			string tmp = null;
			if(!string.IsNullOrEmpty(key) && _XmlEvent != null)
			{
				XmlAttribute attr = _XmlEvent.GetAttributeNode(key);
				if(attr != null)
				{
					tmp = attr.Value;
				}
			}
			return tmp;
		}
		#endregion
		#region "SetValue"
		/// <summary>
		/// Returns false only when there is no event element. SentAt and ReceivedAt are written
		/// only if the new value differs, because GetAttribute returns "" for a missing attribute;
		/// setting SentAt to "" while it is absent therefore writes nothing and keeps the cache.
		/// </summary>
		public bool SetValue(string name, string val)
		{
		    if(_XmlEvent == null)
		        return false;
		    
		    if(name != null)
		    {
		        if(name ==  "SentAt")
		        {
		            if(val != _XmlEvent.GetAttribute(name))
		            {
		                _XmlEvent.SetAttribute(name, val);
		                _IsSentAtCached = false;
		            }
		        }
		        else if(name == "ReceivedAt")
		        {
		            if(val != _XmlEvent.GetAttribute(name))
		            {
		                _XmlEvent.SetAttribute(name, val);
		                _IsReceivedAtCached = false;
		            }
		        }
		        else
		        {
		            _XmlEvent.SetAttribute(name, val);
		        }
		    }
		    else
		    {
		        _XmlEvent.SetAttribute(name, val);
		    }

		    return true;
		}
		#endregion
		#region "ToXml"
		/// <summary>
		/// Serializes the whole document, root included, not only the NGCEVENT element.
		/// </summary>
		public string ToXml()
		{
			string tmp = null;
			if(_EventDoc != null)
			{
				tmp = _EventDoc.OuterXml;
			}
			return tmp;
		}
		#endregion
		#region "ToXml", XmlElement
		/// <summary>
		/// When the parent is in this event's own document, the element is returned but not
		/// appended to parentElem; otherwise a deep copy is imported into the parent's document,
		/// appended to it and returned. A null parent gives null.
		/// </summary>
		public XmlElement ToXml(XmlElement parentElem)
		{
		    XmlElement retour = null;
		    if(parentElem != null && _XmlEvent != null)
		    {
		        XmlDocument ownerdoc = parentElem.OwnerDocument;
		        retour = _XmlEvent;//_XmlEvent appartient au document _EventDoc
		        
		        //mais il faut qu'il appartienne parentElem.OwnerDocument
		        if(ownerdoc != _EventDoc)
		        {
		            XmlElement clone = ownerdoc.ImportNode(_XmlEvent, true) as XmlElement;
		            parentElem.AppendChild(clone);
		            retour = clone;
		        }
		    }
			return retour;
		}
		#endregion
		#endregion
		#region "URLs"
		public ArrayList	URLs
		{ 
            // Only direct TARGET children are read, in document order, and empty Url values are
            // skipped.
            get 
			{ 
				
				ArrayList al = new ArrayList();
                if(_XmlEvent != null)
                {
                    foreach(XmlElement target in _XmlEvent.SelectNodes("./TARGET"))
                    {
                        if(target != null)
                        {
                            string url = target.GetAttribute("Url");
                            if(!string.IsNullOrEmpty(url))
                            {
                                al.Add(url);
                            }
                        }
                    }
                }
				return al;
			}
			// Removes every TARGET child, using an array so the live node list is not changed
			// while it is iterated, then appends one TARGET per non-null string. Example: setting
			// [A, "", B] stores three TARGETs, but reading back gives [A, B]; a null value just
			// clears them.
			set
			{
				if(_XmlEvent != null)
				{
					//nettoyage de l'existant : on élimine les Url connues
					foreach(XmlNode n in _XmlEvent.SelectNodes("./TARGET").Cast<XmlNode>().ToArray())
					{
						_XmlEvent.RemoveChild(n);
					}

					//on ajoute les nouvelles urls
					if(value != null)
					{
						foreach(string s in value)
						{
							if(s != null)
							{
								try
								{
									XmlElement target = _EventDoc.CreateElement("TARGET");
									target.SetAttribute("Url", s);
									_XmlEvent.AppendChild(target);
								}
								catch
								{
								}
							}
						}
					}
				}
			}
		}
        #endregion
        #region "Names"
        public string[] Names
		{
			// Returns null, not an empty array, when the element has no attributes; otherwise it
			// returns the attribute names in document order, Format included if present.
			get
			{
                string[] tmp = null;
				if(_XmlEvent != null)
				{
                    XmlAttributeCollection Attribs = _XmlEvent.Attributes;

                    if (Attribs.Count <= 0)
                        return tmp;

                    tmp = new string[Attribs.Count];
                    int tmpIdx = 0;

                    foreach (XmlAttribute attr in Attribs)
                    {
                        tmp[tmpIdx++] = attr.Name;
                    }
                }
				return tmp;
			}
		}
		#endregion
		#region "Comments"
		/// <summary>
		/// Works like URLs, on EV_EXT children with a Comment attribute; empty strings are skipped
		/// on write as well as on read.
		/// </summary>
		public ArrayList	Comments
		{ 
			get 
			{ 
				ArrayList coms = new ArrayList();
				if(_XmlEvent != null)
				{
					try
					{
						foreach(XmlElement ext in _XmlEvent.SelectNodes("./EV_EXT"))
						{
							if(ext != null)
							{
								string comment = ext.GetAttribute("Comment");
								if(!string.IsNullOrEmpty(comment))
									coms.Add(comment);
							}
						}
					}
					catch{}
				}
                return coms;
			}
			// Any exception during removal or insertion is swallowed, so a failed update can leave
			// some comments removed and only part of the new ones added.
			set
			{
				if(_XmlEvent != null)
				{
					try
					{
						//nettoyage de l'existant : on élimine tous les 'embedded comments'
						foreach(XmlNode n in _XmlEvent.SelectNodes("./EV_EXT").Cast<XmlNode>().ToArray())
						{
							_XmlEvent.RemoveChild(n);
						}

						//ajout des commentaires
						if(value != null && value.Count > 0)
						{
							foreach(string s in value)
							{
								if(!string.IsNullOrEmpty(s))
								{
									XmlElement ext = _EventDoc.CreateElement("EV_EXT");
									if(ext != null)
									{
										ext.SetAttribute("Comment", s);
										_XmlEvent.AppendChild(ext);
									}
								}
							}
						}
					}
					catch{}
				}
			}
        }
        #endregion
        #region "ReceivedAt"
        public DateTimeOffset ReceivedAt
		{
			// The first read parses the attribute and caches the result; a missing or unparsable
			// value gives DateTimeOffset.MinValue, which is cached too.
			get 
			{
                DateTimeOffset ret;
                if (_IsReceivedAtCached)
                    return _ReceivedAt;

				if(!DateTimeOffset.TryParse(GetValue("ReceivedAt"), out ret))
                    ret = DateTimeOffset.MinValue;

                _ReceivedAt = ret;
                _IsReceivedAtCached = true;

                return ret;
			}
			// Written in round-trip "o" format with the invariant culture through SetValue, which
			// clears the cache when the text changes.
			set 
			{
                SetValue("ReceivedAt", value.ToString("o", CultureInfo.InvariantCulture));
			}
		}

		#endregion
		#region "SentAt"
		public DateTimeOffset SentAt
		{ 
            get
            {
                DateTimeOffset ret;
                if (_IsSentAtCached)
                    return _SentAt;

                if (!DateTimeOffset.TryParse(GetValue("SentAt"), out ret))
                    ret = DateTimeOffset.MinValue;

                _SentAt = ret;
                _IsSentAtCached = true;

                return ret;
            }
            set
            {
                SetValue("SentAt", value.ToString("o", CultureInfo.InvariantCulture));
            }
        }
        #endregion
        #region "ServerAdvance"
        /// <summary>
        /// Example: SentAt 10:00:00Z and ReceivedAt 10:00:05Z give five seconds. If either
        /// attribute is missing or unparsable, it returns zero instead of a huge span based on
        /// MinValue.
        /// </summary>
        public TimeSpan ServerAdvance
        {
            get
            {
                if(SentAt != DateTimeOffset.MinValue && ReceivedAt != DateTimeOffset.MinValue)
                    return ReceivedAt - SentAt + _NetworkOffset;
                
                return TimeSpan.Zero;
            }
        }
        #endregion
        #region "Message"
        public XmlElement	Message
		{
            get
            {
                // Returns the first direct MESSAGE child, or null if there is none.
                return _XmlEvent.SelectSingleNode("./MESSAGE") as XmlElement;
            }
            // Only the first existing MESSAGE child is removed. An element from another document
            // is imported as a deep copy, while an element already in this document is appended
            // itself and so moves from wherever it was; null just removes the current message.
            set
            {
                XmlElement ptr = _XmlEvent.SelectSingleNode("./MESSAGE") as XmlElement;
                
                if(ptr != null)
                {
					_XmlEvent.RemoveChild(ptr);
                }
                
                if(value != null)
                {
                    if (value.OwnerDocument != _EventDoc)
                    {
                        ptr = _EventDoc.ImportNode(value, true) as XmlElement;
                    }
                    else
                    {
                        ptr = value;
                    }

                    if(ptr != null)
						_XmlEvent.AppendChild(ptr);
       
                }
            }
		}
		#endregion
		#endregion
    }
}
