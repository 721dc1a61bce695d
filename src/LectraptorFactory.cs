/*
 * Creates Lectraptor instances and exposes an ILectraptorServer chosen at construction; without
 * one, a private default server answers true to every encrypt and decrypt query. Each Create
 * overload funnels into Create(key, iV) with null for omitted values, so Lectraptor falls back to
 * its default key and a key-derived IV.
 */
using System;
using System.Diagnostics;
using Cyravo.Ngv;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{
	public class LectraptorFactory : ILectraptorFactory
	{
		#region Private nested class

		private class DefaultLectraptorServer : Ngv.ILectraptorServer
		{
			private static TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("Lectraptor", TraceLevel.Warning);

			public bool ShouldDecrypt(object discriminator)
			{
				return true;
			}

			public bool ShouldEncrypt(object discriminator)
			{
				// The discriminator must be non-null, because ToString() runs before WriteLineIf
				// checks the switch.
				Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp("<Crypt/>: DefaultServer.Encrypt({0}) = true", discriminator.ToString()));
				return true;
			}
		}

		#endregion

		#region constructors
		public LectraptorFactory()
			: this(new DefaultLectraptorServer())
		{ }

		public LectraptorFactory(ILectraptorServer lectraptorServer)
		{
			if (lectraptorServer == null)
			{
				throw new ArgumentNullException("lectraptorServer");
			}
			
			Server = lectraptorServer;
		}
		#endregion

		#region ILectraptorFactory Members

		public ILectraptor Create()
		{
			return Create(null, null);
		}

		public ILectraptor Create(string key)
		{
			return Create(key, null);
		}

		public ILectraptor Create(string key, string iV)
		{
			return new Lectraptor(key, iV);
		}

		public ILectraptorServer Server { get; private set; }
		#endregion
	}
}
