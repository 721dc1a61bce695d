/*
 * Tracks the delivery of one serialized event to a set of mailboxes. Poste hands the event XML to
 * the ListeSuiviPostal, which moves finished entries into m_DoneList. When State first changes
 * from Normal to Failure, the URLs of failed done entries are merged into the event's TARGET list,
 * and later posts send that rewritten XML.
 */
namespace Cyravo.CymeVo
{
    internal class LettreSuivie
    {
		private string m_Event;
		private ELettreState m_State;

		private ListeSuiviPostal	m_FicheDeSuivi;//liste des BP liées à cette lettre
		private ListeSuiviPostal	m_DoneList;//Liste temporaire contenant les fiches de suivi à effacer de m_FicheDeSuivi

		internal LettreSuivie(string ev, ListeSuiviPostal suivis)
		{
			m_Event = ev;

			m_FicheDeSuivi = suivis;
			m_DoneList = new ListeSuiviPostal();
		}

		/// <summary>
		/// Returns true when there is no tracking list; otherwise returns true once the list has no
		/// entries left after this pass.
		/// </summary>
		internal bool	Poste(bool forceEchec)
		{
			bool res = true;

			if(m_FicheDeSuivi != null)
			{
				res = m_FicheDeSuivi.Poste(m_Event, m_DoneList, forceEchec);
			}

			return res;
		}

		/// <summary>
		/// Runs only when some done entry failed; the new target list puts the failed URLs first,
		/// then adds the event's other URLs that are not already present. Example: fails [B] and
		/// event URLs [A, B] give [B, A].
		/// </summary>
		private void	StoreFailUrlsInEvent()
		{
			System.Collections.ArrayList al = m_DoneList.Fails;

			if(al.Count > 0)
			{
				NgcEvent ev = new NgcEvent(m_Event);
				foreach(string url in ev.URLs)
				{
					bool existe = false;
					foreach(string urlFail in al)
					{
						if(url == urlFail)
						{
							existe = true;
							break;
						}
					}
					if(!existe)
						al.Add(url);
				}

				ev.URLs = al;
				m_Event = ev.ToXml();
			}
		}

		internal ListeSuiviPostal	Suivi
		{
			get { return m_FicheDeSuivi; }
			set { m_FicheDeSuivi = value; }
		}

		/// <summary>
		/// true when the done list is empty; null entries are skipped.
		/// </summary>
		internal bool	FullSuccess
		{
			get
			{
				bool full = true;
				foreach(SuiviPostal sp in m_DoneList)
				{
					if(sp != null)
					{
						full &= sp.Success;
					}
				}
				return full;
			}
		}
		internal ELettreState State
		{
			get { return m_State; }
			// From Normal, only Failure is accepted and any other value is ignored; once in
			// Failure, any value is stored.
			set 
			{ 
				if(m_State == ELettreState.Normal)
				{
					if(value == ELettreState.Failure)
					{
						StoreFailUrlsInEvent();
						m_DoneList = new ListeSuiviPostal();//pour les retries suivant il est inutile de reconstruire la liste d'URLS

						m_State = value; 
					}
				}
				else
				{
					m_State = value; 
				}
			}
		}

		internal enum	ELettreState {Normal, Failure};
	}
}
