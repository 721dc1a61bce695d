/*
 * Builds NGCEVENTS/NGCEVENT XML event documents from per-type templates parsed once from the
 * embedded EventsDef resource. EventsDefs lazily loads, under m_Locker, a map from event type to
 * ordered name/default-value pairs, and may also replace m_Format with the resource's Format
 * attribute, so it must be read before the envelope text is built; both NewEvent methods do this
 * first. The public NewEvent copies type, date, keys and attribute values from an INgcEvent. The
 * internal one stamps fresh metadata through SetEvtAttributes and fills in only template defaults.
 * SetEvtAttributes keeps issued dates from going backwards and numbers events that have no ExtKey
 * with a process-wide counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Threading;

using System.Diagnostics;

using System.Globalization;
using Cyravo.Ngv.Traqueur;
using Cyravo.Ngv;

namespace Cyravo.CymeVo
{
	public class EventTemplate
	{

		/// <summary>
		/// Generated once per process and written into every event stamped by SetEvtAttributes, so
		/// all events from one run share it.
		/// </summary>
		private static string SessionKey = Guid.NewGuid().ToString();
		/// <summary>
		/// Starts at -1 so the first Interlocked.Increment in UniqueKey yields 0.
		/// </summary>
		private static int m_UnicityCounter = -1;
		/// <summary>
		/// Latest date issued by SetEvtAttributes; it is read and written only under m_Locker.
		/// </summary>
		private static DateTimeOffset m_LatestCreationDate = DateTimeOffset.MinValue;
		/// <summary>
		/// Dictionnaire des éléments de description de chaque type de message
		/// </summary>
		private static volatile Dictionary<string, List<KeyValuePair<string, string>>> m_EventsDefs = null;

		private static volatile string[] m_EventTypes = null;
		private static string m_Type = null;

		/// <summary>
		/// Envelope Format attribute: "1" unless the EventsDef resource supplies a non-empty
		/// Format.
		/// </summary>
		private static string m_Format = "1";

		private static TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("NgcEvents", TraceLevel.Warning);

		private static object m_Locker = new object();

		public static XmlDocument NewEvent(INgcEvent genericEv)
		{
			XmlDocument eventDoc = null;

			string evType = genericEv.GetValue("Type");

			try
			{
				// An unknown type throws KeyNotFoundException, and a failed definitions load makes
				// this dereference null; both are caught below and lead to a null result.
				List<KeyValuePair<string, string>> clefs = EventsDefs[evType];

				if (clefs == null)
				{
					return eventDoc;
				}

				m_Type = evType;

				eventDoc = new XmlDocument();

				// The envelope embeds m_Format, so this must follow the EventsDefs read above,
				// which may have changed it.
				string xmlDef = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
								"<NGCEVENTS Format=\"" + m_Format + "\">" +
								"<NGCEVENT />" +
								"</NGCEVENTS>";

				eventDoc.LoadXml(xmlDef);

				XmlElement evElement = eventDoc.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;

				if (evElement == null)
				{
					return eventDoc;
				}

				evElement.SetAttribute("Type", evType);
				string date_of_event = genericEv.GetValue("Date");
				evElement.SetAttribute("Date", date_of_event);

				string extKey = genericEv.GetValue("ExtKey");
				evElement.SetAttribute("ExtKey", extKey);

				string sessionKey = genericEv.GetValue("SessionKey");
				if (!string.IsNullOrEmpty(sessionKey))
				{
					evElement.SetAttribute("SessionKey", sessionKey);
				}

				// For each template pair, a non-empty event value wins, otherwise a non-empty
				// default is used, otherwise the attribute is omitted. For example, pair (Level,
				// "2") gives Level=5 when the event supplies 5, and Level=2 when it supplies
				// nothing.
				foreach (KeyValuePair<string, string> ClefValeur in clefs)
				{
					String valeur = genericEv.GetValue(ClefValeur.Key);
					if (!string.IsNullOrEmpty(valeur))
					{
						evElement.SetAttribute(ClefValeur.Key, valeur);
					}
					else if (!string.IsNullOrEmpty(ClefValeur.Value))
					{
						evElement.SetAttribute(ClefValeur.Key, ClefValeur.Value);
					}
				}

				ArrayList comments = genericEv.Comments;
				if (comments != null && comments.Count > 0)
				{
					// Each comment becomes its own EV_EXT child, in list order; a non-string entry
					// fails the cast and lands in the catch.
					foreach (string comment in comments)
					{
						XmlElement comment_element = evElement.OwnerDocument.CreateElement("EV_EXT");
						comment_element.SetAttribute("Comment", comment);
						evElement.AppendChild(comment_element);
					}
				}
			}
			catch (Exception err)
			{
				// After a failure the method returns whatever was built so far, or null if the
				// failure came before the document was created.
				Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEvents/>: cannot make new {0} event: {1}", evType, err));
			}
			return eventDoc;
		}

		internal static XmlDocument NewEvent(string evType)
		{
			XmlDocument eventDoc = null;

			try
			{
				List<KeyValuePair<string, string>> clefs = EventsDefs[evType];

				if (clefs == null)
				{
					return eventDoc;
				}

				m_Type = evType;

				eventDoc = new XmlDocument();

				string xmlDef = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
								"<NGCEVENTS Format=\"" + m_Format + "\">" +
								"<NGCEVENT />" +
								"</NGCEVENTS>";

				eventDoc.LoadXml(xmlDef);

				// Type, Date, ExtKey and SessionKey are stamped before the template pairs, so a
				// pair with one of those names overwrites them.
				SetEvtAttributes(eventDoc, evType);

				XmlElement evElement = eventDoc.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;

				if (evElement == null)
				{
					return eventDoc;
				}

				foreach (KeyValuePair<string, string> ClefValeur in clefs)
				{
					// Every pair is written, including empty defaults, unlike the INgcEvent
					// overload.
					evElement.SetAttribute(ClefValeur.Key, ClefValeur.Value);
				}

			}
			catch (Exception err)
			{
				Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEvent/>: Cannot make new {0} event: {1}", evType, err));
			}
			return eventDoc;
		}

		public static void SetEvtAttributes(XmlDocument eventDoc, string evType)
		{
			XmlElement evElement = eventDoc.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;
			if (evElement != null)
			{
				// The lock makes comparing and updating m_LatestCreationDate atomic across
				// threads.
				lock (m_Locker)
				{
					evElement.SetAttribute("Type", evType);
					DateTimeOffset date = DateTimeOffset.Now;
					// If the clock went backwards, the latest issued date is reused. For example,
					// last 10:00:05 and now 10:00:02 gives 10:00:05 and logs 3.000 seconds.
					if (date < m_LatestCreationDate)
					{
						TimeSpan offset = m_LatestCreationDate - date;
						date = m_LatestCreationDate;
						Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEvents/>: Postdating {0} by {1} secondes, because system clock has been delayed since program startup.", evType, offset.TotalSeconds.ToString("F3")));
					}
					else
					{
						m_LatestCreationDate = date;
					}
					// Round-trip "o" format keeps full precision and the UTC offset regardless of
					// culture.
					string dateString = date.ToString("o", CultureInfo.InvariantCulture);
					evElement.SetAttribute("Date", dateString);
					// An existing ExtKey is kept; only empty ones get the next counter value,
					// numbered 0, 1, 2 across the process.
					if (string.IsNullOrEmpty(evElement.GetAttribute("ExtKey")))
					{
						evElement.SetAttribute("ExtKey", UniqueKey);
					}
					evElement.SetAttribute("SessionKey", SessionKey);
				}
			}
		}

		public static string[] EventTypes
		{
			get
			{
				// Built once from the dictionary keys on first use; it stays null while no
				// definitions are loaded.
				if (m_EventTypes == null && EventsDefs.Count > 0)
				{
					string[] eventTypes = new string[EventsDefs.Count];
					EventsDefs.Keys.CopyTo(eventTypes, 0);
					m_EventTypes = eventTypes;
				}
				return m_EventTypes;
			}
		}

		/// <summary>
		/// Gets un dictionary with the caracteristiques of each message's type
		/// </summary>
		public static Dictionary<string, List<KeyValuePair<string, string>>> EventsDefs
		{
			get
			{
				// Double-checked locking: the volatile field lets later callers skip the lock once
				// the map is published.
				if (m_EventsDefs == null)
				{
					lock (m_Locker)
					{
						if (m_EventsDefs == null)
						{
							try
							{
								XmlDocument eventsDefsDoc = new XmlDocument();
								eventsDefsDoc.LoadXml(Properties.Resources.EventsDef);

								string format = eventsDefsDoc.DocumentElement.GetAttribute("Format");
								if (!string.IsNullOrEmpty(format))
								{
									m_Format = format;
								}

								Dictionary<string, List<KeyValuePair<string, string>>> eventsDefs = new Dictionary<string, List<KeyValuePair<string, string>>>();

								foreach (XmlElement evDefElement in eventsDefsDoc.DocumentElement.SelectNodes("./EVENTDEF"))
								{
									string evType = evDefElement.GetAttribute("Type");
									List<KeyValuePair<string, string>> clefs = new List<KeyValuePair<string, string>>();
									foreach (XmlElement evDefClef in evDefElement.SelectNodes("./CLEF"))
									{
										string nclef = evDefClef.GetAttribute("Nom");
										string vclef = evDefClef.GetAttribute("Valeur");

										if (!string.IsNullOrEmpty(nclef))
										{
											clefs.Add(new KeyValuePair<string, string>(nclef, vclef));
										}
									}

									// Types with no named CLEF entries are left out, so NewEvent
									// yields null for them; a repeated Type keeps its last
									// definition.
									if (clefs != null && clefs.Count > 0)
									{
										eventsDefs[evType] = clefs;
									}
								}
								// The map is published only when complete; if parsing throws, the
								// field stays null and the next access retries.
								m_EventsDefs = eventsDefs;
							}
							catch (Exception err)
							{
								Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEvents/>: Cannot load EventsDef.xml: {0}", err));
							}
						}
					}
				}
				return m_EventsDefs;
			}
		}

		private static string UniqueKey
		{
			get
			{
				// Interlocked gives concurrent callers distinct numbers; past int.MaxValue the
				// value wraps to negative numbers.
				int unique = Interlocked.Increment(ref m_UnicityCounter);

				return unique.ToString();
			}
		}
	}
}
