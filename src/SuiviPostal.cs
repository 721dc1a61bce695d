using System;
using System.Diagnostics;
using System.Runtime.Remoting;

namespace Cyravo.CymeVo
{
	#region --- SuiviPostal ---

	/// <summary>
	/// <b>Classe</b> interne à CymeVo.
	/// <br/>Description résumée de SuiviPostal.
	/// </summary>
	class SuiviPostal
	{
		#region static member

		/// <summary>
		/// Shared by every instance: a failed delivery that keeps retries left becomes eligible
		/// again ten seconds after the failure.
		/// </summary>
		static TimeSpan m_RetryDelay = new TimeSpan(0, 0, 10);

		System.Diagnostics.TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("SuiviPostal", System.Diagnostics.TraceLevel.Warning);
		#endregion

		#region member variables
		FormulaireDEnvoi m_Formulaire;
		int m_Retries;
		/// <summary>
		/// MinValue until the constructor finds a form, so a box without a form reports a retry
		/// time already in the past.
		/// </summary>
		DateTime m_NextRetryAt = DateTime.MinValue;
		bool m_Success;
		BoitePostale m_BoitePostale;
		#endregion


		#region constructor/destructor
		/// <summary>
		/// Constructeur d'une suivi à partir de l'adresse client du formulaire d'envoi <i>fourni</i>
		/// <br/>Le poste est initialisée si le client inscrit à une "boite postale" valide (bp != null)
		/// </summary>
		internal SuiviPostal(BoitePostale boite)
		{
			m_BoitePostale = boite;
			m_Formulaire = boite.GetFormulaire();
			if (m_Formulaire != null)
			{
				// The retry budget is read from the form once, at construction; later changes to
				// MaxRetries do not affect this tracking.
				m_Retries = m_Formulaire.MaxRetries;
				m_NextRetryAt = new DateTime(DateTime.Now.Ticks);
			}
		}
		#endregion

		#region public functions
		/// <summary>
		/// Envoi pour "distribution" de l'évènement xml fourni.
		/// <br/><b>Cette méthode peut lever des exceptions si le poste n'est pas accessible</b>.
		/// <br/>
		/// <br/>Mise à jour des propriétés Retries et Success.
		/// <br/>
		/// </summary>
		/// <param name="xmlEv">Xml event</param>
		/// <param name="forceEchec">à sa discretion</param>
		/// <returns>false si la destination n'a PAS accepté l'évèvement, true si l'évènement a été distribué</returns>
		internal bool Poste(string xmlEv, bool forceEchec)
		{
			bool bReturn = true, bModifFormulaireZombie = false, bModifFormulaireRuntimeException = false;
			int i;

			// Nous récupérons un nouveau formulaire:
			FormulaireDEnvoi newForm = BP.GetFormulaire();

			// A zombie form, or a forced failure toward a URL listener, ends delivery at once:
			// Retries drops to 0, so PendingQty is decremented below.
			if (newForm.Zombie || (forceEchec && !string.IsNullOrEmpty(newForm.ListenerURL)))
			{
				Success = false;
				Retries = 0;
				bReturn = false;
				System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Aborting this Poste() to this listener."));
			}
			else
			{
				INgcEventsListener oNgcEventsListener = newForm.Listener;

				if (oNgcEventsListener == null)
				{
					if (newForm.ListenerURL == null)
					{
						System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Cannot find internal Listener to Poste to."));
						bReturn = false;
					}
					else
					{
						// cas spécial permettant de contourner la possible déconnexion de l'objet remoting
						if (!forceEchec)
						{
							try
							{
								oNgcEventsListener = (INgcEventsListener)Activator.GetObject(typeof(INgcEventsListener), newForm.ListenerURL);
								// s'il on en vient ici on peut ajouter le listener au formulaire d'envoi
								newForm.Listener = oNgcEventsListener;

								object[] oArg;
								oArg = new object[] { newForm.ListenerURL };
								System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: New Listener built from {0}", oArg));
							}
							catch (Exception e)
							{
								object[] oArg;
								oArg = new object[] { newForm.ListenerURL, e.GetType(), e.Message };
								System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Cannot build Listener from {0}: {1} / {2}", oArg));
								bReturn = false;
							}
						}
					}
				}

				if (bReturn && oNgcEventsListener != null)
				{
					try
					{
						AvisPostal oAvisPostal = new AvisPostal(oNgcEventsListener.Poste(xmlEv));
						if (!oAvisPostal.IsOk)
						{
							System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Event has been refused."));
							bReturn = false;
							// Brief pause after a refusal before control returns to the sending
							// loop.
							System.Threading.Thread.Sleep(30);
						}
						else
						{
							System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Event has been delivered."));
						}
					}
					catch (System.ApplicationException e)
					{
						object[] oArgs = { e.Message };
						System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Event has been refused: {0}", oArgs));
						bReturn = false;
					}
					catch (System.Exception e)
					{
						// A non-application exception means the proxy is unusable; it is dropped
						// so the next attempt rebuilds it from ListenerURL, or the form becomes a
						// zombie if no URL exists.
						oNgcEventsListener = null;
						newForm.Listener = oNgcEventsListener;
						if (newForm.ListenerURL == null)
						{
							newForm.Zombie = true;
							bModifFormulaireZombie = true;
						}

						object[] oArgs = { e.GetType(), e.Message };
						System.Diagnostics.Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<SuiviPostal/>: Event has been refused: {0} / {1}", oArgs));
						bReturn = false;
					}
				}

				Success = bReturn;
				if (Success)
					Retries = 0;
				else
				{
					// Forms marked MustDeliver never consume retries, so the event stays pending
					// until a listener accepts it.
					if (newForm.MustDeliver)
					{
						// A l'eventuelle prochaine réapparation du listener, l'evènement arrivera à bon port
						Retries = Retries;
					}
					else if (Retries > 0)
					{
						Retries--;
					}
				}
			}

			// Zero retries means this listener is finished with the event, whether by success,
			// abort or exhaustion, and it no longer counts as pending.
			if (Retries == 0)
			{
				newForm.PendingQty--;
				bModifFormulaireRuntimeException = true;
			}
			newForm.Success = Success;
			//--------------------

			i = 10;
			// Optimistic update: SetFormulaire must return the version we hold. On a mismatch, the
			// fresh form is reloaded and only this call's own changes are reapplied, for up to 10
			// tries.
			while (i > 0)
			{
				// empêche des bugs dûs à la vitesse d'update
				--i;
				if (BP.SetFormulaire(newForm) == newForm.Version)
				{
					// OK, formulaire was successfully updated
					i = 0;
				}
				else
				{
					INgcEventsListener oNgcEventsListener = newForm.Listener;
					newForm = BP.GetFormulaire();
					if (oNgcEventsListener == null || newForm.Listener == null)
						newForm.Listener = oNgcEventsListener;

					if (bModifFormulaireZombie)
						newForm.Zombie = true;

					newForm.Success = Success;

					if (bModifFormulaireRuntimeException)
						newForm.PendingQty--;

					//MASTER MIDAIRCOLLISION PATCH
					if (i <= 0)
					{
						i = 0;
						// After the last failed attempt, the write is forced with
						// IgnoreMidAirCollision instead of dropping the changes.
						newForm.IgnoreMidAirCollision = true;
						BP.SetFormulaire(newForm);
					}
				}
			}
			return bReturn;
		}

		internal BoitePostale BP
		{
			get
			{
				return m_BoitePostale;
			}
		}

		/// <summary>
		/// Nombre d'essais restants:
		/// <li>si 0, la distribution de l'évèvement est terminée</li>
		/// <li>sinon, la distribution de l'évèvement a échouée, on a encore droit à Retries essais avant l'abandon</li>
		/// </summary>
		internal int Retries
		{
			get
			{
				return m_Retries;
			}
			set
			{
				// Setting 0 makes the next retry time "now"; any other value schedules it
				// RetryDelay from now, including when the value is unchanged.
				if (value == 0)
				{
					m_Retries = 0;
					m_NextRetryAt = DateTime.Now;
				}
				else
				{
					m_Retries = value;
					m_NextRetryAt = DateTime.Now + this.RetryDelay;
				}
			}
		}

		TimeSpan RetryDelay
		{
			get
			{
				return m_RetryDelay;
			}
		}

		internal DateTime NextRetryAt
		{
			get
			{
				return m_NextRetryAt;
			}
		}

		internal bool Success
		{
			get
			{
				return m_Success;
			}
			set
			{
				m_Success = value;
			}
		}
		#endregion
	}
	#endregion
}
