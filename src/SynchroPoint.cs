using System;
using System.Collections.Generic;
using System.Threading;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Un synchropoint est, à travers l'usage d'un HANDLE et de quelques fonctions Synchro, un substitut léger des "channels" de
	/// GPE. Cela permet de disposer d'une méthode plus simple pour atteindre des fonctionnalités non contrôlables
	/// depuis C#, mais particulièrement dans le cas de bidouillages de bas niveau par TSR.
	/// </summary>
	public class SynchroPoint
	{
		/// <summary>
		/// Wraps one named event plus an optional payload; it is created and disposed only under
		/// the dictionary lock.
		/// </summary>
		class _Synchro : IDisposable
		{
			AutoResetEvent m_Detente;
			object m_Ob;

			// appelé par _SynchroManager
			public _Synchro()
			{
				m_Detente = new AutoResetEvent(false);
			}

			// appelé par _SynchroManager
			public _Synchro(object musette)
			{
				m_Ob = musette;
				m_Detente = new AutoResetEvent(false);
			}

			public void Dispose()
			{
				if (m_Detente != null)
				{
					m_Detente.Close();
				}
				m_Detente = null;
			}

			// appelé par SynchroPointActivate()
			public void Set()
			{
				if (m_Detente != null)
				{
					m_Detente.Set();
				}
			}

			// appelé par SynchroPointWait()
			public bool WaitOne(int timeout)
			{
				// A disposed point returns true at once, so waiters never block on a destroyed
				// point.
				bool isFinished = true; // rendre la main

				// on attend le signal de NGV.
				if (m_Detente != null)
				{
					// The second argument exits the synchronization context before waiting; the
					// result is false only on timeout.
					isFinished = m_Detente.WaitOne(timeout, true);
				}
				return isFinished;
			}

			// appelé par _SynchroPointManager
			public object Musette
			{
				get
				{
					return m_Ob;
				}
			}
		};

		/// <summary>
		/// All points share this process-wide dictionary, which also serves as the lock for every
		/// access.
		/// </summary>
		static Dictionary<string, _Synchro> m_Detentes = new Dictionary<string, _Synchro>();

		/// <summary>
		/// Permet de débloquer une application en train d'attendre un Synchropoint.
		/// </summary>
		public static void Activate(string name)
		{
			// au cas ou on aurait eu un arrêt de NGV juste avant(!), ou que la clef est mauvaise
			try
			{
				lock (m_Detentes)
				{
					_Synchro sch = Get(name);
					if (sch != null)
					{
						// Un bool renvoyé par Activate() ne renseignerait pas sur la véritable cause de l'échec, inutile de le changer en fonction.
						sch.Set();
					}
				}
			}
			catch
			{
				// pas de trace... 
			}
		}

		/// <summary>
		/// Permet de créer un point de synchro.
		/// <br/>Syntax: "SynchroPoint.Create(string name, object |NULL);
		/// <li><b>create ("mon_handle", NULL)</b> crée un point de synchro de valeur NULL</li>
		/// </summary>
		public static void Create(string name)
		{
			Create(name, null);
		}

		/// <summary>
		/// Permet de créer un point de synchro associé à un objet.
		/// </summary>
		public static void Create(string name, object musette)
		{
			if (!string.IsNullOrEmpty(name))
			{
				lock (m_Detentes)
				{
					if (m_Detentes.ContainsKey(name))
					{
						// Names are unique; Destroy must be called before a name can be reused.
						throw new ApplicationException("A SynchroPoint already exists with this key: " + name);
					}
					else
					{
						_Synchro sch = new _Synchro(musette);
						if (sch != null)
						{
							m_Detentes.Add(name, sch);
						}
					}
				}
			}
			else
			{
				throw new ApplicationException("Cannot create SynchroPoint with null or empty key.");
			}
		}

		/// <summary>
		/// Permet de supprimer un point de synchro au moyen de sa clef.
		/// <br/>Evite l'accumulation de points de synchros.
		/// </summary>
		public static void Destroy(string name)
		{
			if (!string.IsNullOrEmpty(name))
			{
				lock (m_Detentes)
				{
					_Synchro sch;
					if (m_Detentes.TryGetValue(name, out sch))
					{
						// The entry is removed before disposal, so a later Get cannot return a
						// closed event under this name.
						m_Detentes.Remove(name);
						try
						{
							sch.Dispose();
						}
						catch
						{
						}
					}
				}
			}
		}

		static _Synchro Get(string key)
		{
			_Synchro sc = null;
			lock (m_Detentes)
			{
				// For a null or empty key, an unknown key, or a stored null, this returns the
				// lookup result, which may be null.
				if (string.IsNullOrEmpty(key) ||
					 (m_Detentes.TryGetValue(key, out sc)) ||
					 (null == sc)
					)
				{
					return sc;
				}
				try
				{
					sc.Dispose();
					return sc;
				}
				catch
				{
					return sc;
				}
				finally
				{
					sc = null;
				}
			}
		}

		/// <summary>
		/// Permet de recevoir une valeur qui nous est passée lors de la création du synchropoint.
		/// <br/>En cas d'échec (key invalide), null est renvoyé
		/// </summary>
		/// <param name="name">clef du point de synchro</param>
		/// <returns>valeur précédemment associée</returns>
		public static object Musette(string name)
		{
			object o = null;
			try
			{
				lock (m_Detentes)
				{
					_Synchro synchro = Get(name);
					if (synchro != null)
					{
						o = synchro.Musette;
					}
				}
			}
			catch
			{
				// pas de trace... 
			}
			return o;
		}

		/// <summary>
		/// Permet d'attendre l'activation d'un Synchropoint.
		/// </summary>
		public static bool Wait(string name, int timeoutMs)
		{
			// The wait happens outside the lock so that Activate, which needs the lock, can still
			// reach this point.
			_Synchro oDetente = Get(name);
			if (oDetente != null)
			{
				// on attend le signal de NGV, le timeout est spécifié par l'appelant
				try
				{
					return oDetente.WaitOne(timeoutMs);
				}
				catch
				{
					// Any failure while waiting, such as a point destroyed mid-wait, is reported
					// as released so the caller does not hang.
					return true; // rendre la main
				}
			}
			return true; // rendre la main
		}
	}

	/// <summary>
	/// Pseudo énumération servant à renvoyer les raisons pour lesquelles WaitFor a renvoyé false.
	/// </summary>
	public class SynchroPointStatus // <0 internal, >0 erreur renvoyée par NGV
	{
		int m_Error;
		string m_ErrorMessage;
		string m_Answer;

		#region properties
		public int Error
		{
			get
			{
				return m_Error;
			}
			set
			{
				m_Error = value;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return m_ErrorMessage;
			}
			set
			{
				m_ErrorMessage = value;
			}
		}

		public string Answer
		{
			get
			{
				return m_Answer;
			}
			set
			{
				m_Answer = value;
			}
		}
		#endregion
	}
}
