/*
 * Holds the SuiviPostal tracking entries for one delivery; Add(BoitePostale) allows at most one
 * entry per mailbox, while Add(SuiviPostal) appends without checking. Poste sends the event
 * through each entry whose retry time has come, moves entries with zero Retries into the caller's
 * done list, removes them here, and reports whether none are left. Fails collects the listener
 * URLs of unsuccessful entries.
 */
namespace Cyravo.CymeVo
{
	using System;
	using System.Collections;

	internal class ListeSuiviPostal : IEnumerable
	{
		internal ListeSuiviPostal		()
		{
		}
		internal void		Add(BoitePostale boite)
		{
			if(boite == null)
				return;

			bool existe = false;

			//teste l'existence d'une fiche correspondante
			foreach(SuiviPostal sp in m_Fiche)
			{
				if(sp.BP == boite)
				{
					existe = true;
					break;
				}
			}

			// fiche non trouvée, on la créé
			if(!existe)
			{
				SuiviPostal suivi = new SuiviPostal(boite);
				m_Fiche.Add(suivi);
			}
		}
		internal void		Add(SuiviPostal suivi)
		{
			m_Fiche.Add(suivi);
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_Fiche.GetEnumerator();
		}

		/// <summary>
		/// An entry with Retries at 0 moves to the done list even if it was not posted in this
		/// pass, and an exception from one post is swallowed so the other entries still get their
		/// turn.
		/// </summary>
		internal bool		Poste(string xmlEv, ListeSuiviPostal doneList, bool forceEchec)
		{
			bool completed = false;

			foreach(object o in m_Fiche)
			{
				SuiviPostal sp = o as SuiviPostal;

				if(sp == null)
					continue;
					
				if(sp.NextRetryAt <= DateTime.Now)
				{
					try
					{
						sp.Poste(xmlEv, forceEchec);
					}
					catch(Exception)
					{
					}
				}
				if(sp.Retries == 0)
				{
					doneList.Add(sp);
				}
			}

			// Removal waits until the scan has finished because changing m_Fiche during the first
			// loop would break its enumeration; done entries from earlier calls are simply not
			// found, and ArrayList.Remove ignores them.
			foreach(object o in doneList)
			{
				m_Fiche.Remove(o);
			}

			if(m_Fiche.Count == 0)
			{
				completed = true;
			}
			return completed;
		}

		internal void		Remove(BoitePostale boite)
		{
			if(boite != null)
			{
				foreach(SuiviPostal sp in m_Fiche)
				{
					if(sp != null && sp.BP == boite)
					{
						// The break right after Remove ends the loop before the changed list is
						// enumerated again.
						m_Fiche.Remove(sp);
						break;
					}
				}
			}
		}

		internal int		Count
		{
			get { return m_Fiche.Count ;}
		}
		/// <summary>
		/// Entries with a null ListenerURL are skipped, and duplicate URLs are kept.
		/// </summary>
		internal ArrayList	Fails//url injoignables
		{
			get 
			{
				ArrayList urls = new ArrayList();
				
				foreach(SuiviPostal s in m_Fiche)
				{
					if(s != null && !s.Success)
					{
						FormulaireDEnvoi f = s.BP.GetFormulaire();
						if(f.ListenerURL != null)
						{
							urls.Add(f.ListenerURL);
						}
					}
				}
				return urls;
			}
		}

		private ArrayList m_Fiche = new ArrayList();
	}
}
