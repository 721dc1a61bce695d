/*
 * Builds Chiffrement instances for the ILectraptorFactory contract by passing each Create overload
 * on to the matching Chiffrement constructor; an initialization vector is refused.
 */
using System;
using Cyravo.Ngv;

namespace Cyravo.CymeVo
{
	public class ChiffrementFactory : ILectraptorFactory
	{
		#region ILectraptorFactory Members

		public ILectraptor Create()
		{
			return new Chiffrement();
		}

		public ILectraptor Create(string key)
		{
			return new Chiffrement(key);
		}

		/// <exception cref="NotImplementedException">An initialization vector is given.</exception>
		public ILectraptor Create(string key, string iV)
		{
			if (!string.IsNullOrEmpty(iV))
			{
				throw new NotImplementedException("Cannot specify iV");
			}

			// A null or empty iV reaches this line, so Create(key, null) behaves exactly like
			// Create(key).
			return Create(key);
		}

		/// <exception cref="NotImplementedException">Always thrown.</exception>
		public ILectraptorServer Server
		{
			get { throw new NotImplementedException(); }
		}

		#endregion
	}
}
