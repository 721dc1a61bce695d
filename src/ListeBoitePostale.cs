/*
 * Keeps a lock-guarded list of BoitePostale mailboxes, and every add to or remove from that list
 * is paired with IncrementeReferences or DecrementeReferences on the mailbox. Mailboxes are
 * matched either by object identity or by IsSameCorrespondant against another mailbox's form, and
 * the by-homonym add and find skip forms marked Zombie. NewListeSuiviPostal takes a snapshot of
 * the live mailboxes as a ListeSuiviPostal for posting, can register a new submission on each
 * form, and evicts the zombies it finds.
 */
using System;
using System.Collections;

namespace Cyravo.CymeVo	
{
    internal class ListeBoitePostale
    {
        internal ListeBoitePostale()
        {
		}

		/// <summary>
		/// Returns the first non-zombie mailbox with the same correspondent when there is one,
		/// leaving the list unchanged; otherwise it stores the given mailbox, adds a reference to
		/// it and returns it. A null argument returns null.
		/// </summary>
		internal BoitePostale AddBoitePostaleByHomonym(BoitePostale boite)
		{
			BoitePostale result = boite;
			
			if(boite != null)
			{
				FormulaireDEnvoi f1 = boite.GetFormulaire();
				
				lock(m_Locker)
				{
					bool found = false;

					foreach(BoitePostale boite2 in m_Boites)
					{
						if(boite2.IsSameCorrespondant(f1) && !boite2.GetFormulaire().Zombie)
						{
							found = true;
							result = boite2;
							break;
						}
					}

					if(!found)
					{
						boite.IncrementeReferences();
						m_Boites.Add(boite);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Identity check, so a different mailbox for the same correspondent is still added and
		/// gains its own reference.
		/// </summary>
		internal void	AddBoitePostaleByObjectReference(BoitePostale boite)
		{
			if(boite != null)
			{
				lock(m_Locker)
				{
					bool found = false;

					foreach(object o in m_Boites)
					{
						BoitePostale boite2 = o as BoitePostale;

						if(boite2 == boite)
						{
							found = true;
							break;
						}
					}

					if(!found)
					{
						boite.IncrementeReferences();
						m_Boites.Add(boite);
					}
				}
			}
		}
		/// <summary>
		/// Each mailbox gains one more reference through the copy's add, so the copy counts as a
		/// separate holder.
		/// </summary>
		internal ListeBoitePostale	Copie()
		{
			ListeBoitePostale copie = new ListeBoitePostale();

			lock(m_Locker)
			{
				foreach(BoitePostale boite in m_Boites)
				{
					copie.AddBoitePostaleByObjectReference(boite);
				}
			}

			return copie;
		}

		/// <summary>
		/// Same match as the by-homonym add, but it only reads and returns null when no live
		/// homonym exists.
		/// </summary>
		internal BoitePostale FindActiveBoitePostaleByHomonym(BoitePostale boite)
		{
			BoitePostale result = null;

			if(boite != null)
			{
				FormulaireDEnvoi f1 = boite.GetFormulaire();
				
				lock(m_Locker)
				{
					foreach(BoitePostale boite2 in m_Boites)
					{
						if(boite2.IsSameCorrespondant(f1) && !boite2.GetFormulaire().Zombie)
						{
							return boite2;//on renvoie la première fiche active trouvée
						}
					}
				}
			}
			
			return result;
		}

		/// <summary>
		/// Only non-null, non-zombie mailboxes go into the result, and they are added whether or
		/// not a version attempt matched.
		/// </summary>
		internal ListeSuiviPostal	NewListeSuiviPostal(bool nouvelEnvoi)//clone la liste effective pour le suivi Poste
		{
			ListeSuiviPostal fiches = new ListeSuiviPostal();

			lock(m_Locker)
			{
				ArrayList toRemove = new ArrayList();

				foreach(BoitePostale boite in m_Boites)
				{
					if(boite == null)
						continue;

					FormulaireDEnvoi f = boite.GetFormulaire();
					if(!f.Zombie)
					{
						if(nouvelEnvoi)
						{
							// Ten attempts at most: errorMax runs from 10 down to 1, and
							// IgnoreMidAirCollision is set on the attempt where it is 1, before
							// SetFormulaire.
							int errorMax = 10;
							do 
							{
								f.NouvelEnvoi();
								if(errorMax == 1)
									f.IgnoreMidAirCollision = true;

								// If the returned value differs from the form's Version, the form
								// is fetched again and the next attempt uses the fresh copy.
								if(boite.SetFormulaire(f) != f.Version)
								{
									f = boite.GetFormulaire();
								}
								else
								{
									break;
								}
								errorMax--;
							} while(errorMax>0);
						}
						fiches.Add(boite);
					}
					else
					{
						toRemove.Add(boite);
					}
				}
				// Zombies are removed after the scan because changing an ArrayList while foreach
				// enumerates it throws InvalidOperationException; each removal drops one
				// reference.
				foreach(BoitePostale w in toRemove)
				{
					if(w != null)
					{
						m_Boites.Remove(w);
						w.DecrementeReferences();
					}
				}
				return fiches;
			}
		}

		/// <summary>
		/// With a mailbox, it keeps every entry with the same correspondent as that mailbox's form,
		/// zombies included, and removes all others; with null, it removes every non-null entry.
		/// ToArray gives a snapshot, so removing entries during the loop is allowed.
		/// </summary>
		internal void	RemoveAllBoitePostaleByHomonymExceptThisOne(BoitePostale boite)
		{
			if(boite != null)
			{
				FormulaireDEnvoi f1 = boite.GetFormulaire();

				lock(m_Locker)
				{
					foreach(BoitePostale boite2 in m_Boites.ToArray())
					{
						if(!boite2.IsSameCorrespondant(f1))
						{
							m_Boites.Remove(boite2);
							boite2.DecrementeReferences();
						}
					}
				}
			}
			else
			{
				lock(m_Locker)
				{
					foreach(BoitePostale boite2 in m_Boites.ToArray())
					{
						if(boite2 != null)
						{
							m_Boites.Remove(boite2);
							boite2.DecrementeReferences();
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes the first homonym whether or not it is a zombie, removes it and drops one
		/// reference; returns that mailbox or null.
		/// </summary>
		internal BoitePostale	RemoveBoitePostaleByHomonym(BoitePostale boite)
		{
			BoitePostale boite2 = null;
			BoitePostale result = null;

			if(boite != null)
			{
				FormulaireDEnvoi f1 = boite.GetFormulaire();

				lock(m_Locker)
				{
					bool found = false;

					foreach(BoitePostale bp in m_Boites)
					{
						if(bp.IsSameCorrespondant(f1))
						{
							found = true;
							boite2 = bp;
							result = boite2;
							break;
						}
					}
					if(found)
					{
						m_Boites.Remove(boite2);
						boite2.DecrementeReferences();
					}
				}
			} 
			return result;
		}

		/// <summary>
		/// Returns true only when that exact object was in the list and has been removed.
		/// </summary>
		internal bool	RemoveBoitePostaleByObjectReference(BoitePostale boite)
		{
			bool result = false;
			BoitePostale boite2 = null;

			if(boite != null)
			{
				lock(m_Locker)
				{
					foreach(object o in m_Boites)
					{
						boite2 = o as BoitePostale;

						if(boite2 == boite)
						{
							result = true;
							break;
						}
					}
					if(result)
					{
						m_Boites.Remove(boite2);
						boite.DecrementeReferences();
					}
				}
			}

			return result;
		}

		private ArrayList	m_Boites = new ArrayList();
		private Object		m_Locker = new Object();
	}
}
