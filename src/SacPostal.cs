using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting;

namespace Cyravo.CymeVo
{
	#region --- SacPostal ---

	/// <summary>
	/// Description résumée de SacPostal.
	/// </summary>
	class SacPostal
	{
		#region enums
		enum EFacteurState
		{
			Lever, Tri, Tournee, Pastis, Coucher
		}
		#endregion

		#region member variables
		EFacteurState m_EtatFacteur;
		BureauDePoste m_BureauDePoste;
		object m_Locker = new object();
		int m_FifoMaxIndex;
		int m_FifoFullErrorQty;
		int m_InsertIndex;
		int m_ExtractIndex;
		LettreSuivie[] m_LettresEnAttente;
		bool m_IsAlreadySending;

		System.Threading.Thread m_Facteur;
		System.Threading.AutoResetEvent m_Detente;

		System.Diagnostics.TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("PostOffice", System.Diagnostics.TraceLevel.Warning);
		#endregion


		#region constructor/destructor
		/// <summary>
		/// Constructeur
		/// </summary>
		internal SacPostal(int defaultCapacity, BureauDePoste bureauDePoste)
		{
			this.EtatFacteur = EFacteurState.Lever;

			// init member variables
			m_BureauDePoste = bureauDePoste;
			m_LettresEnAttente = new LettreSuivie[defaultCapacity];
			m_Facteur = new System.Threading.Thread(new System.Threading.ThreadStart(this.TourneeDuFacteur));
			m_Facteur.IsBackground = true;
			m_Facteur.Name = "ngcfacteur" + System.Diagnostics.Process.GetCurrentProcess().ProcessName;
			m_Detente = new AutoResetEvent(false);

			m_Facteur.Start();

			this.EtatFacteur = EFacteurState.Tri;

			this.EtatFacteur = EFacteurState.Tournee;
		}
		#endregion


		#region public fonctions
		/// <summary>
		/// Appelé depuis le BureauDePoste pour fermer le SacPostal
		/// </summary>
		internal void Close()
		{
			this.EtatFacteur = EFacteurState.Pastis;
			try
			{
				// le facteur se reveille pour terminer sa tournée et le pastis
				m_Detente.Set();
				m_Facteur.Join();
			}
			catch (NullReferenceException)
			{
				// no op
			}
			finally
			{
				m_Detente.Close();
				m_BureauDePoste = null;
				// bip, fin de service
			}
		}

		/// <summary>
		/// Appelé depuis le CymeVo pour envoyer un Evénement.
		/// </summary>
		internal bool FireAndForget(string ev, ListeSuiviPostal suivis)
		{
			bool bOk = true;
			LettreSuivie oLettreSuivie = new LettreSuivie(ev, suivis);
			if (oLettreSuivie != null)
			{
				try
				{
					bOk = Insert(oLettreSuivie);
					m_Detente.Set();
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceError, new Cyravo.Ngv.Traqueur.Stamp(String.Format("SacPostal.FireAndForget: {0}", e.ToString())));
					bOk = false;
				}
			}
			return bOk;
		}
		#endregion

		#region SacPostal member functions

		/// <summary>
		/// Insertion d'un nouvel Evénement.
		/// </summary>
		/// <returns>true si insertion réussie et Evénement en attente.</returns>
		bool Insert(LettreSuivie nouvelleLettre)
		{
			bool bInserted = true;

			lock (m_Locker)
			{
				switch (EtatFacteur)
				{
					case EFacteurState.Lever:
					case EFacteurState.Tri:
					case EFacteurState.Tournee:
						if (m_LettresEnAttente.Length - this.LettresQty == 1)
						{
							// buffer plein
							bInserted = false;
							m_FifoFullErrorQty++;
						}
						else
						{
							m_LettresEnAttente[InsertIndex++] = nouvelleLettre;
						}
						break;
					case EFacteurState.Pastis:
					case EFacteurState.Coucher:
						// pendant l'extinction, on refuse les nouvelles lettres
						bInserted = false;
						break;
					default:
						break;
				}
			}
			return bInserted;
		}

		bool BeginSend()
		{
			bool bBeginSend = false;
			if (!m_IsAlreadySending)
			{
				m_IsAlreadySending = true;
				bBeginSend = true;
			}
			return bBeginSend;
		}

		void EndSend()
		{
			m_IsAlreadySending = false;
		}

		// Ne STRICTEMENT réservé qu'à l'usage interne de TourneeDuFacteur
		LettreSuivie ReadButDontExtract()
		{
			LettreSuivie lettre = null;

			lock (m_Locker)
			{
				if (m_LettresEnAttente != null && LettresQty > 0)
				{
					lettre = m_LettresEnAttente[ExtractIndex];
				}
			}
			return lettre;
		}

		// Ne STRICTEMENT réservé qu'à l'usage interne de TourneeDuFacteur
		LettreSuivie Extract()
		{
			LettreSuivie lettre = null;

			lock (m_Locker)
			{
				if (m_LettresEnAttente != null && LettresQty > 0)
				{
					lettre = m_LettresEnAttente[ExtractIndex];
					m_LettresEnAttente[ExtractIndex++] = null;
				}
			}
			return lettre;
		}

		// Ne STRICTEMENT réservé qu'à l'usage interne de TourneeDuFacteur
		void ExtractAndInsert()
		{
			lock (m_Locker)
			{
				if (m_LettresEnAttente != null)
				{
					// on insere la lettre
					m_LettresEnAttente[InsertIndex++] = m_LettresEnAttente[ExtractIndex];
					// on supprime l'entrée
					m_LettresEnAttente[ExtractIndex++] = null;
				}
			}
		}

		/// <summary>
		/// <b>Routine</b> <u>Processus "TourneeDuFacteur"</u>.
		/// <br/>Boucle permettant d'acheminer les lettres à leurs destinataires.
		/// </summary>
		void TourneeDuFacteur()
		{
			System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Thread started."));

			// on ne veut pas calculer sa tournée alors que le BDP n'est pas lancé
			while (this.EtatFacteur == EFacteurState.Lever)
				Thread.Sleep(30);

			// tant que le BDP n'a pas fini de peupler le FactTypesList
			while (this.EtatFacteur == EFacteurState.Tri)
				Thread.Sleep(30);

			System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Entering Running state."));

			// tant qu'on distribue, on boucle
			while (this.EtatFacteur == EFacteurState.Tournee || this.EtatFacteur == EFacteurState.Pastis)
			{
				try
				{

					// Cadre à éviter: le programme principal NGV remplir la pile, puis le service est arrêté et il
					// reste des événements dans la pile qui ne sont plus distribués, mais en double pour le programme
					// principal lors du démarrage suivant.
					m_Detente.WaitOne(1000, true);

					//--------------------
					// DISTRIBUTION
					//--------------------
					if (BeginSend())
					{
						// on ne prendra que la quantité présente au moment présent dans le sac
						int lettresQtyAtBegin = LettresQty;

						// Si le sac est vide et qu'on a l'arrêt du service,
						// c'est qu'on a fini la tournée. On met à jour l'état.
						if (this.EtatFacteur == EFacteurState.Pastis && lettresQtyAtBegin == 0)
						{
							System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Work done."));
							this.EtatFacteur = EFacteurState.Coucher;
						}

						// on va parcourir toutes les lettres _pendantes_ au moment où ce truand de facteur a mis la 2cv en marche :-)
						for (int i = 0; i < lettresQtyAtBegin; i++)
						{
							bool dispatched = false;
							LettreSuivie lettre = ReadButDontExtract();

							if (lettre != null)
							{
								bool forceEchec; // pendant l'extinction du service, l'envoi est forcé en échec
								switch (this.EtatFacteur)
								{
									case EFacteurState.Pastis:
									case EFacteurState.Coucher:
										forceEchec = true;
										break;

									default:
										forceEchec = false;
										break;
								}

								dispatched = lettre.Poste(forceEchec);
							}

							if (dispatched)
							{
								if (lettre.FullSuccess)
								{
									Extract();
									System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Event fully processed."));
								}
								else
								{
									switch (lettre.State)
									{
										case LettreSuivie.ELettreState.Normal:
											// on va envoyer un évènement de type "failure"
											// la lettre n'est plus dans l'état normal
											lettre.State = LettreSuivie.ELettreState.Failure;
											// Dans ce cas on envoi un événement d'échec au lieu d'envoyer le véritable événement.
											lettre.Suivi = m_BureauDePoste.Annuaire["failure"];
											System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Event cannot be sent. Changing state to Failure."));
											// pour éviter que cette lettre envoie ad nauseam des message d'echec, on la place à la fin de la pile.
											// on déplace sur le dernier éléments du tableau de lettres, l'élément à l'index ExtractIndex
											// mettant l'élément ExtractIndex à null.
											ExtractAndInsert();
											break;

										case LettreSuivie.ELettreState.Failure:
											// cette lettre n'as pas été traitée => on la marque comme déchue
											Extract();
											System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Event discarded."));
											break;
									}
								}
							}
							else
							{
								// Soit l'évènement viens de ne pas être envoyé et il faudra le renvoyer plus tard
								// Soit l'évèvement était déjà en mode 'echec' et ne pouvait être distribué que partiellement.
								// Dans les deux cas on ne change pas son état
								// mais on le place à la fin de la pile pour ne pas le retraiter immediatement.
								System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Event cannot be sent this time. Will retry later."));
								// on déplace sur le dernier éléments du tableau de lettres, l'élément à l'index ExtractIndex
								// mettant l'élément ExtractIndex à null.
								ExtractAndInsert();
							}

						}

						// en cas d'arrêt du service, on relance aussitôt une nouvelle tournée
						if (EtatFacteur == EFacteurState.Pastis)
						{
							System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Leaving Running state."));

							Thread.Sleep(100);
							m_Detente.Set();
						}

						// fin du travail
						// le facteur s'est rendu au dernier domicile de l'itineraire, il coupe le moteur et va prendre un périmé au café du coin
						EndSend();
					}
				}
				catch (Exception e)
				{
					object[] oArgs = { e.GetType(), e.Message };
					System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceWarning, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: {0} - {1}", oArgs));
					// la tournée interrompue est terminée : la suivante pourra partir
					EndSend();
				}
			}
			System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp("<TourneeDuFacteur/>: Thread stopped."));
		}
		#endregion


		#region public properties
		/// <summary>
		/// Retourne le nombre max d'evenements en attente.
		/// <br/>Valeur indicative, n'évite pas des erreurs d'insertion si valeur >= taille max.
		/// </summary>
		internal int FifoMaxIndex
		{
			get
			{
				return m_FifoMaxIndex;
			}
		}
		/// <summary>
		/// Retourne le nombre d'evenements non insérés car le buffer était plein.
		/// </summary>
		internal int FifoFullError
		{
			get
			{
				return m_FifoFullErrorQty;
			}
		}

		EFacteurState EtatFacteur
		{
			get
			{
				return m_EtatFacteur;
			}
			set
			{
#if TRACE
				if (value != m_EtatFacteur)
				{
					System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceInfo, new Cyravo.Ngv.Traqueur.Stamp(String.Format("<SacPostal/>: EtatFacteur entering state {0}.", value.ToString())));
				}
#endif
				m_EtatFacteur = value;
			}
		}

		/// <summary>
		/// retourne le nombre de lettre en attente dans le sac
		/// </summary>
		public int LettresQty
		{
			get
			{
				int p = 0;
				lock (m_Locker)
				{
					if (m_LettresEnAttente != null)
					{
						p = m_InsertIndex - m_ExtractIndex;
						if (p < 0) p += m_LettresEnAttente.Length;
					}
				}
				return p;
			}
		}

		int InsertIndex
		{
			get
			{
				return m_InsertIndex;
			}
			set
			{
				// on accepte les valeurs égale car les deux index sont aussi utilisés
				// pour identifier la longueur du buffer en cours d'utilisation
				if (value >= m_InsertIndex)
				{
					if (value < m_LettresEnAttente.Length)
					{
						m_InsertIndex = value;
					}
					else // fold the index
					{
						m_InsertIndex = value % m_LettresEnAttente.Length;
					}
					// on en profite pour voir comment les évènements sont regoulés et éventuellement en déduire une borne
					int i = m_InsertIndex - m_ExtractIndex;
					if (i < 0)
						i += m_LettresEnAttente.Length;
					if (i > m_FifoMaxIndex)
						m_FifoMaxIndex = i;
				}
			}
		}
		int ExtractIndex
		{
			get
			{
				return m_ExtractIndex;
			}
			set
			{
				if (value >= m_ExtractIndex)
				{
					if (value < m_LettresEnAttente.Length)
					{
						m_ExtractIndex = value;
					}
					else // fold the index
					{
						m_ExtractIndex = value % m_LettresEnAttente.Length;
					}
				}
			}
		}
		#endregion
	}
	#endregion
}
