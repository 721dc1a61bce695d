using System;
using System.Diagnostics;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Interface d'abstraction d'accès au composant qui fournira la traque effective.
	/// <br/>Ce composant est spécifié et créé par le programme appelant.
	/// </summary>
	public class Traqueur
	{
		// obj
		private static ITraqueurControl m_TraqueurControl = null;
		/// <summary>
		/// The "Warning" initial level can be overridden from the application configuration under
		/// the name EventManager.
		/// </summary>
		private static System.Diagnostics.TraceSwitch m_Switch = new System.Diagnostics.TraceSwitch("EventManager", "EventManager", "Warning");

		private Traqueur()
		{
			// on impose aucun objet traqueur "permanent", la TsrCp.XML crera l'objet (il est impossible de le définir dans le RebuildCP.NGC)
		}

		/// <summary>
		/// Envoi au traqueur pour ecriture dans le journal d'événements.
		/// </summary>
		/// <param name="level">Si ce niveau doit être tracé ou pas</param>
		/// <param name="message">Message a insérer dans le log</param>
		/// <param name="type">Type de l'entrée a écrire: Information, Warning, Error, SuccessAudit, FailureAudit</param>
		/// <param name="eventID">Identifiant de l'événement</param>
		public static void WriteEventLog(bool level, string message, EventLogEntryType type, int eventID)
		{
			// Before the host sets a controller, event-log writes are silently dropped, unlike
			// WriteLineIf below, which falls back to System.Diagnostics.Trace.
			if (m_TraqueurControl != null)
			{
				m_TraqueurControl.WriteEventLog(level, message, type, eventID);
			}
		}

		/// <summary>
		/// Envoi au traqueur via la ligne standard d'écrire le message au NIVEAU adéquat.
		/// </summary>
		/// <param name="message">La chaine a tracer</param>
		/// <param name="level">Si ce niveau doit être tracé ou pas</param>
		public static void WriteLineIf(bool level, string message)
		{
			// Tracing is best effort, so any exception from the controller or the listeners is
			// swallowed.
			try
			{
				if (m_TraqueurControl != null)
				{
					m_TraqueurControl.WriteLineIf(level, message);
				}
				else
				{
					System.Diagnostics.Trace.WriteLineIf(level, String.Format("<CymeVo.Traqueur/>: {0}", message));
				}
			}
			catch
			{
				// la trace ne doit pas "péter" notre programme
			}
		}

		/// <summary>
		/// Définition de l'objet traqueur en charge de la traque effective des messages de CymeVo.
		/// <br/>Typiquement: ConsoleData
		/// </summary>
		public static ITraqueurControl TraqueurControl
		{
			get
			{
				return m_TraqueurControl;
			}
			set
			{
				// Replaces the sink for all later calls across the process; null restores the
				// fallback to standard tracing.
				m_TraqueurControl = value;
			}
		}

		/// <summary>
		/// Accès au TraceSwitch pour gérer depuis un fichier de configuration.
		/// </summary>
		public static TraceSwitch Switch
		{
			get
			{
				return m_Switch;
			}
			set
			{
				m_Switch = value;
			}
		}
	}
}
