/*
 * A remoting entry point, created once per call, that forwards Close and Poste to the static
 * PosteRestante.CymeVoRestante. When that is null, Close does nothing and Poste returns an
 * AvisPostal with IsOk false.
 */
using System;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Description résumée de PosteRestanteSingleCall.
	/// </summary>
	public class PosteRestanteSingleCall
		: MarshalByRefObject,
		INgcEventsListener
	{
		#region EventListener
		public void Close()
		{
			try
			{
				PosteRestante.CymeVoRestante.Close();
			}
			catch (NullReferenceException)
			{
			}
		}

		public string Poste(string ev)
		{
			try
			{
				return PosteRestante.CymeVoRestante.Poste(ev);
			}
			catch (NullReferenceException)
			{
				AvisPostal avis = new AvisPostal();
				avis.IsOk = false;
				return avis.ToString();
			}
		}
		#endregion EventListener
	}
}
