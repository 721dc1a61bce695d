using System;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Malheureusement, il arrive que l'horloge du système varie, soit ponctuellement à la suite d'un acte volontaire de l'utilisateur,
	/// soit de manière continue en cas de dysfonctionnement matériel de l'horloge interne.
	/// <br/>Cette classe permet de surveiller les modifications sur l'horloge de manière à en donner la trace en cas de dysfonctionnement constaté.
	/// </summary>
	public class SystemClockWatcher : IDisposable
	{
		#region members
		long m_LastRefMillisecondes;
		DateTimeOffset m_LastRefDate;
		/// <summary>
		/// Reference pair captured at construction. The stopwatch counts the milliseconds since
		/// then and does not wrap, while UtcNow follows clock adjustments.
		/// </summary>
		System.Diagnostics.Stopwatch m_Chrono = System.Diagnostics.Stopwatch.StartNew();
		long m_RefMillisecondes = 0;
		DateTimeOffset m_RefDate = DateTimeOffset.UtcNow;

		private static System.Diagnostics.TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("System", System.Diagnostics.TraceLevel.Info);
		private static SystemClockWatcher m_LUnique = null;
		private static object m_Locker = new object();
		#endregion

		#region constructor/destructor
		SystemClockWatcher()
		{
			m_LastRefMillisecondes = m_RefMillisecondes;
			m_LastRefDate = m_RefDate;

			Microsoft.Win32.SystemEvents.TimeChanged += new EventHandler(TimeChanged_EventHandler);
			Trace();
		}
		#endregion

		#region public functions
		public void Dispose()
		{
			lock (m_Locker)
			{
				if (m_LUnique != null)
				{
					Microsoft.Win32.SystemEvents.TimeChanged -= new EventHandler(TimeChanged_EventHandler);
					Trace();

					m_LUnique = null;

					System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<SystemClockWatcher/>: Inactivated."));
				}
			}
		}
		#endregion


		#region public fonctions
		public static SystemClockWatcher Instance()
		{
			if (m_LUnique == null)
			{
				lock (m_Locker)
				{
					if (m_LUnique == null)
					{
						try
						{
							// The barrier keeps other threads from seeing the field set before
							// construction finishes, which the unlocked first check relies on.
							System.Threading.Thread.MemoryBarrier();
							m_LUnique = new SystemClockWatcher();

							System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<SystemClockWatcher/>: Activated."));
						}
						catch (Exception e)
						{
							System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp(String.Format("<SystemClockWatcher/>: Cannot activate watcher: {0}", e.ToString())));
						}
					}
				}
			}

			return m_LUnique;
		}
		#endregion

		#region static member functions
		private void TimeChanged_EventHandler(object obj, EventArgs args)
		{
			System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<SystemClockWatcher/>: Date/Time change detected on System Clock"));
			Trace();
		}
		#endregion

		#region public functions
		public void Trace()
		{
			try
			{
				DateTimeOffset dRefDate = DateTimeOffset.UtcNow;
				long iTicks = m_Chrono.ElapsedMilliseconds;

				// Suivi du système
				long dur = iTicks - m_RefMillisecondes;
				long durD = (long)Math.Round((dRefDate - m_RefDate).TotalMilliseconds);
				long ecart = durD - dur;

				// Suivi de l'utilisateur
				long durLast = iTicks - m_LastRefMillisecondes;
				long durDLast = (long)Math.Round((dRefDate - m_LastRefDate).TotalMilliseconds);
				long ecartLast = durDLast - durLast;

				// The "last" reference moves on each call, so ecartLast shows only the drift since
				// the previous trace.
				m_LastRefDate = dRefDate;
				m_LastRefMillisecondes = iTicks;

				object[] oArgs = { ecartLast, ecart };
				System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<SystemClockWatcher/>: Trace: {0} ms have been added this time (total: {1} ms added since service startup).", oArgs));
			}
			catch (Exception e)
			{
				object[] oArgs = { e };
				System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<SystemClockWatcher/>: Trace: {0}", oArgs));
			}
		}
		#endregion
	}
}
