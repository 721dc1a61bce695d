/*
 * Receives events as XML text and appends each NGCEVENT element, stamped with a Received time, to
 * a rolling XML file in a storage folder. Each file starts with an NGCEVENTS root that records the
 * open time, a status and the machine name. After MaxEventsByFile events, NouvelleSortieXml closes
 * the file and opens a new one named from the current time. The writer, the event counter and the
 * file name are shared state guarded by m_Locker. A static instance is exposed for
 * PosteRestanteSingleCall, which RegisterForRemoting publishes over TCP and HTTP.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Net;

using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;

using Cyravo.Ngv.Config;
using Cyravo.Ngv.Traqueur;
using System.Diagnostics;


namespace Cyravo.CymeVo
{
	/// <summary>
	/// Description résumée de PosteRestante.
	/// </summary>
	public class PosteRestante
		: INgcEventsListener
	{
		/// <summary>
		/// This constructor opens no file. Poste writes nothing until NouvelleSortieXml has created
		/// a writer.
		/// </summary>
		public PosteRestante()
		{
			// Maximum d'évènement dans un fichier
			MaxEventsByFile = 100000;
			FileSuffix = "";
			m_Locker = new object();
		}

		public PosteRestante(string folder, string suffix, int maxEventsByFile)
		{
			// Maximum d'évènement dans un fichier
			MaxEventsByFile = 100000;
			FileSuffix = "";
			m_Locker = new object();
			StorageFolder = folder;
			FileSuffix = suffix;
			MaxEventsByFile = maxEventsByFile;
			// The folder is set before the first file is opened, because MakeFileName combines the
			// file name with StorageFolder.
			NouvelleSortieXml();
		}

		#region singleton
		private static PosteRestante m_CymeVoRestante = null;
		public static PosteRestante CymeVoRestante
		{
			get { return PosteRestante.m_CymeVoRestante; }
			set { PosteRestante.m_CymeVoRestante = value; }
		}
		#endregion singleton

		#region storage folder
		/// <summary>
		/// Database folder location
		/// </summary>
		public string StorageFolder
		{
            get
            {
                // With no folder set, the folder is looked up in the settings:
                // MasterComponentName, else ComponentName, then that component's DataFolder.
                // Trailing slashes are trimmed and the value goes through the setter, which
                // creates the directory. If nothing is found, null is returned.
                if (m_Folder == null)
                {
                    String TraceFolder = null;
                    using (NgvSettings settings = NgvSettings.GetSettings(false))
                    {
                        String component = settings.GetValue("MasterComponentName");
                        if (string.IsNullOrEmpty(component))
                        {
                            component = settings.GetValue("ComponentName");
                        }

                        if (!string.IsNullOrEmpty(component))
                        {
                            TraceFolder = settings.GetValue(component, "DataFolder");
                        }
                    }
                    if (!string.IsNullOrEmpty(TraceFolder))
                    {
                        StorageFolder = TraceFolder.TrimEnd("\\/".ToCharArray());
                    }                        
                }
                return m_Folder;
            }
            set
			{
				try
				{
					// The value is resolved to a full path and the directory is created if needed.
					// On any failure m_Folder keeps its previous value and the error is traced.
					string resultPath = Path.GetFullPath(value);
					if (!Directory.Exists(resultPath))
					{
						Directory.CreateDirectory(resultPath);
					}
					m_Folder = resultPath;
					System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(string.Format("<PosteRestante/>: StorageFolder is {0}", m_Folder)));
				}
				catch (Exception e)
				{
					if (value != null)
						Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<PosteRestante/>: Cannot set Storage Folder to " + value + ":" + e.ToString()));
				}
			}
		}

		private static TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("PostOffice", TraceLevel.Warning);
		#endregion storage folder

		#region events by file
		public string FileSuffix
		{ get { return this.m_FileSuffix; } set { this.m_FileSuffix = value; } }

		/// <summary>
		/// Nombre maximum d'events par fichier
		/// </summary>
		public int MaxEventsByFile
		{ get { return this.m_MaxEventsByFile; } set { this.m_MaxEventsByFile = value; } }
		#endregion event by file

		#region fonctions de disque
		private string MakeFileName(DateTimeOffset now)
		{
			// The digits have a fixed width from year down to millisecond, 17 in all, so file
			// names sort by the time they were opened. With suffix "A" the name is
			// "PosteRestante_A" followed by the 17 digits and ".xml".
			string sNow = now.Year.ToString("0000") + now.Month.ToString("00") + now.Day.ToString("00") + 
				now.Hour.ToString("00") + now.Minute.ToString("00") + now.Second.ToString("00") +
				now.Millisecond.ToString("000");

			string fileName = String.Format("PosteRestante_{0}{1}.xml", this.FileSuffix, sNow);
			string fullName = Path.Combine(this.StorageFolder, fileName);
			return fullName;
		}

		private void NouvelleSortieXml()
		{
			lock(m_Locker)
			{ 

				try
				{
					// Close ends the open file before a new one starts. Only the first call, with
					// no writer yet, makes sure the folder exists.
					if (writerPasAPas != null)
						this.Close();
					else
					{
						if (!Directory.Exists(StorageFolder)) Directory.CreateDirectory(StorageFolder);
					}
					m_EventCount = 0;
					DateTimeOffset now = DateTimeOffset.Now;

					m_CurrentFileName = MakeFileName(now);
					writerPasAPas = new XmlTextWriter(m_CurrentFileName, Encoding.UTF8);
					writerPasAPas.Formatting = Formatting.Indented;
					writerPasAPas.Indentation = 4;

					writerPasAPas.WriteStartDocument();
					writerPasAPas.WriteStartElement("NGCEVENTS");
					writerPasAPas.WriteAttributeString("Date", now.ToString("o", CultureInfo.InvariantCulture));
					writerPasAPas.WriteAttributeString("IsOk", "true");
					writerPasAPas.WriteAttributeString("Machine", Dns.GetHostName());
					// The flush puts the header on disk before any event is written.
					writerPasAPas.Flush();
				}
				catch (Exception e)
				{
					// Errors are only traced. If no writer was created, later Poste calls skip
					// writing.
					Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("PosteRestante: cannot open " + m_CurrentFileName + ":" + e.GetType() + " / " + e.Message));
				}
			}
		}

		public void Close()
		{
			lock(m_Locker)
			{ 
				if (writerPasAPas != null) // en principe ne peut etre null que si erreur sur le premier NouvelleSortieXml
				{
					try
					{
						writerPasAPas.WriteEndElement();
						writerPasAPas.WriteEndDocument();
						writerPasAPas.Flush();
						writerPasAPas.Close();
						// A file that received no events is deleted, so rotation and shutdown
						// leave no empty files. A failed delete is ignored.
						if (m_EventCount == 0 && m_CurrentFileName != null)
						{
							try { File.Delete(m_CurrentFileName); }
							catch { }
						}
						m_CurrentFileName = null;
					}
					catch (Exception e)
					{
						Console.WriteLine("PosteRestante: cannot close writer.\n{0} / {1}", e.GetType(), e.Message);
						// After a failed close, the writer is closed again to release the file. It
						// is then set to null either way, so the next NouvelleSortieXml does not
						// try to close it twice.
						try { writerPasAPas.Close(); }
						catch { }
					}
					writerPasAPas = null;
				} // if
			}
		} // Close
		#endregion fonctions de disque


		#region IEventsListener
		public string Poste(string ev)
		{
			AvisPostal avisPostal = new AvisPostal();


			lock (m_Locker)
			{
				if (writerPasAPas != null)
				{
					try
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(ev);
						// Only the first NGCEVENT in the text is written. If there is none, the
						// call still reports IsOk and the counter still advances.
						XmlElement e = doc.SelectSingleNode("//NGCEVENT") as XmlElement;
						if (e != null)
						{
							e.SetAttribute("Received", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
							e.WriteTo(writerPasAPas);
							writerPasAPas.Flush();
						}
						avisPostal.IsOk = true;
						m_EventCount++;
						// The new file opens after the write and inside the same lock, so the
						// event that reaches the limit stays in the old file. With a limit of 3,
						// the third event is written, the count becomes 3, and the next file is
						// opened.
						if (m_EventCount >= MaxEventsByFile)
						{
							NouvelleSortieXml();
						}
					}
					catch
					{
						// A parse or write error gives IsOk false and leaves the counter
						// unchanged.
						avisPostal.IsOk = false;
					}
				}
			}
			return avisPostal.ToString();
		}

		public bool RegisterForRemoting(int tcpChannel, int httpChannel, string serviceName)
		{
			bool result = false;
			// Only the first successful call on this instance registers the channels and returns
			// true. In SingleCall mode each remote call gets a new PosteRestanteSingleCall, so
			// CymeVoRestante must be set for those calls to be stored.
			if (!m_AlreadyRegistered)
			{
				try
				{
					bool useStrictBindingForInbound = false;
					ChannelServices.RegisterChannel(new TcpChannel(tcpChannel), useStrictBindingForInbound);
					ChannelServices.RegisterChannel(new HttpChannel(httpChannel), useStrictBindingForInbound);
					RemotingConfiguration.RegisterWellKnownServiceType(typeof(PosteRestanteSingleCall), serviceName, WellKnownObjectMode.SingleCall);
					m_AlreadyRegistered = true;
					result = true;
				}
				catch
				{
					result = false;
				}
			}
			return result;
		}
		#endregion IEventsListener

		#region variables membres
		private int m_MaxEventsByFile = 100000;

		private string m_Folder = null;
		private string m_FileSuffix = "";
		private bool m_AlreadyRegistered = false;
		private int m_EventCount = 0;

		private XmlTextWriter writerPasAPas = null;
		private string m_CurrentFileName = null;
		private object m_Locker;
		#endregion variables membres
	}

}
