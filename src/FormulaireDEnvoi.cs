/*
 * Holds the delivery settings and running counters for one recipient: its listener and URL, the
 * retry limit, the delivery flags, and tallies of submissions, successes and errors. NouvelEnvoi
 * and the write-only Success property update several counters together, while the other members
 * read or write a single field. ListeBoitePostale.NewListeSuiviPostal compares Version with the
 * value returned by BoitePostale.SetFormulaire to decide whether to retry, and it drops forms
 * whose Zombie flag is set.
 */
namespace Cyravo.CymeVo
{
    using System;

    internal class FormulaireDEnvoi
    {
		/// <summary>
		/// Compared in ListeBoitePostale.NewListeSuiviPostal with the value
		/// BoitePostale.SetFormulaire returns; a mismatch makes that loop re-read the form and try
		/// again.
		/// </summary>
		private int m_Version;

		private INgcEventsListener m_Listener;
		private string m_ListenerURL;		

		private int m_MaxRetries;
		private bool m_MustDeliver;//false -> l'agent peut ignorer les Urls en erreur
		private DateTime m_LastSuccessTime;
		/// <summary>
		/// Reset to 0 by each successful Success assignment, so it counts only the current run of
		/// failures; ErrorsQty keeps the overall total.
		/// </summary>
		private int m_ErrorsSinceLastSuccess;
		private bool m_Zombie;//false -> objet en cours d'utilisation;true -> il ne sert plus; à free
		private int m_SuccessQty;
		private int m_ErrorsQty;
		private int m_MidAirCollisionQty;
		private int m_SubmittedQty;
		/// <summary>
		/// Raised by NouvelEnvoi together with m_SubmittedQty; nothing in this class lowers it, so
		/// any decrease goes through the PendingQty setter.
		/// </summary>
		private int m_PendingQty;
		private int m_OverwriteQty;
		/// <summary>
		/// Set to true by NewListeSuiviPostal before the last of its ten version attempts.
		/// </summary>
		private bool m_IgnoreMidAirCollision;
		private int m_ReferenceQty;

        internal FormulaireDEnvoi()
        {

		}

		/// <summary>
		/// Called once per attempt in the retry loop of NewListeSuiviPostal, each time on the form
		/// that is current for that attempt, so a retried submission raises both tallies more than
		/// once.
		/// </summary>
		internal void NouvelEnvoi()
		{
			m_PendingQty++;
			m_SubmittedQty++;//# tentatives
		}
                
		/// <summary>
		/// Write-only. true stamps local time, clears the consecutive error count and adds one
		/// success; false adds one to both error tallies. Example: three failures give
		/// ErrorsSinceLastSuccess 3 and ErrorsQty 3, and one success then sets the first to 0 and
		/// leaves ErrorsQty at 3.
		/// </summary>
		internal bool Success
		{
			set
			{
				if(value)
				{
					m_LastSuccessTime = DateTime.Now;
					m_ErrorsSinceLastSuccess = 0;
					m_SuccessQty++;
				}
				else
				{
					m_ErrorsSinceLastSuccess++;
					m_ErrorsQty++;
				}
			}
		}

		internal int Version
		{ 
			get { return m_Version; }
			set { m_Version = value; }
		}
		internal INgcEventsListener Listener
		{ 
			get{ return m_Listener; }
			set{ m_Listener = value; }
		}
		internal string ListenerURL
		{ 
			get{ return m_ListenerURL; }
			set{ m_ListenerURL = value; }
		}		
		internal int MaxRetries	
		{
			get { return m_MaxRetries; }
			set { m_MaxRetries = value; }
		}
		internal bool MustDeliver
		{ 
			get{ return m_MustDeliver; }
			set{ m_MustDeliver = value; }
		}
		internal DateTime LastSuccessTime
		{ 
			get{ return m_LastSuccessTime; }
			set{ m_LastSuccessTime = value; }
		}
		internal int ErrorsSinceLastSuccess
		{ 
			get{ return m_ErrorsSinceLastSuccess; }
			set{ m_ErrorsSinceLastSuccess = value; }
		}
		internal bool Zombie
		{ 
			get{ return m_Zombie; }
			set{ m_Zombie = value; }
		}
		internal int SuccessQty
		{ 
			get{ return m_SuccessQty; }
			set{ m_SuccessQty = value; }
		}
		internal int ErrorsQty
		{ 
			get{ return m_ErrorsQty; }
			set{ m_ErrorsQty = value; }
		}
		internal int MidAirCollisionQty
		{ 
			get{ return m_MidAirCollisionQty; }
			set{ m_MidAirCollisionQty = value; }
		}
		internal bool IgnoreMidAirCollision
		{ 
			get{ return m_IgnoreMidAirCollision; }
			set{ m_IgnoreMidAirCollision = value; }
		}
		internal int SubmittedQty
		{ 
			get{ return m_SubmittedQty; }
			set{ m_SubmittedQty = value; }
		}
		internal int PendingQty
		{ 
			get{ return m_PendingQty; }
			set{ m_PendingQty = value; }
		}
		internal int OverwriteQty
		{ 
			get{ return m_OverwriteQty; }
			set{ m_OverwriteQty = value; }
		}
		internal int ReferenceQty
		{ 
			get{ return m_ReferenceQty; }
			set{ m_ReferenceQty = value; }
		}
	}
}
