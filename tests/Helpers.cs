/*
 * Shared test pieces. ServedStore puts one PosteRestante on .NET Remoting at fixed TCP and HTTP
 * ports for the tests of the "CymeVo" collection. Ecouteur is a listener that records each event
 * it gets and can be told to refuse or throw. Helpers makes fresh temp folders and
 * StillAlive-based events, polls conditions, and reads store files that may still be open for
 * writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    /// <summary>
    /// A PosteRestante served over .NET Remoting on localhost, one for the test process.
    /// </summary>
    public class ServedStore
    {
        /// <summary>
        /// The URLs repeat these ports, so changing one means changing the other; both ports must
        /// be free, or the registration assert in the constructor fails.
        /// </summary>
        public const int TcpPort = 18731;
        public const int HttpPort = 18732;
        public const string TcpUrl = "tcp://localhost:18731/PosteRestante";
        public const string HttpUrl = "http://localhost:18732/PosteRestante";

        public string Folder = Helpers.NewFolder();

        public ServedStore()
        {
            // Sets the static CymeVoRestante, then registers it under the URI "PosteRestante" that
            // both URLs end with; the name "served" is what Text's file pattern matches.
            PosteRestante.CymeVoRestante = new PosteRestante(Folder, "served", 100000);
            Assert.True(PosteRestante.CymeVoRestante.RegisterForRemoting(TcpPort, HttpPort, "PosteRestante"));
        }

        /// <summary>The text of the store's files so far.</summary>
        public string Text()
        {
            return Helpers.ReadAll(Directory.GetFiles(Folder, "PosteRestante_served*.xml"));
        }
    }

    /// <summary>
    /// Through ICollectionFixture, xUnit builds one ServedStore for all classes marked
    /// Collection("CymeVo") and passes it to their constructors.
    /// </summary>
    [CollectionDefinition("CymeVo")]
    public class CymeVoCollection : ICollectionFixture<ServedStore>
    {
    }

    /// <summary>A listener of the test's own, that keeps what it gets.</summary>
    public class Ecouteur : MarshalByRefObject, INgcEventsListener
    {
        /// <summary>
        /// Poste can run on delivery threads while a test calls Machines, so both lock Recus.
        /// </summary>
        public List<INgcEvent> Recus = new List<INgcEvent>();
        public bool Refuse;
        public Exception Erreur;

        /// <summary>
        /// The event is recorded before Erreur is thrown or the answer made, so refused and failing
        /// deliveries still show in Machines, which the retry tests count.
        /// </summary>
        public string Poste(string ev)
        {
            lock (Recus)
            {
                Recus.Add(new NgcEvent(ev));
            }
            if (Erreur != null)
            {
                throw Erreur;
            }
            AvisPostal avis = new AvisPostal();
            // Refuse and Erreur are plain fields that tests change while deliveries are running.
            avis.IsOk = !Refuse;
            return avis.ToString();
        }

        public string[] Machines()
        {
            lock (Recus)
            {
                return Recus.Select(e => e.GetValue("MachineName")).ToArray();
            }
        }
    }

    public static class Helpers
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "CymeVo.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static INgcEvent Event(string type, string machine)
        {
            // Each helper event starts from the StillAlive template and then gets its Type
            // replaced, so types such as "T1" or "Nobody" need no template of their own.
            INgcEvent ev = new NgcEventFactory().CreateFromType("StillAlive");
            ev.SetValue("Type", type);
            ev.SetValue("MachineName", machine);
            return ev;
        }

        /// <summary>Polls for the condition, for at most the given time, then asserts it.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked once more after the loop, so the assert reflects the state
            // at the end; the default limit is 10 seconds.
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        /// <summary>Reads files that a writer may still hold open.</summary>
        public static string ReadAll(IEnumerable<string> files)
        {
            string text = "";
            // Files are read in name order and opened with ReadWrite and Delete sharing, so a
            // writer's open handle doesn't block the read; no files gives an empty string.
            foreach (string file in files.OrderBy(f => f))
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    text += reader.ReadToEnd();
                }
            }
            return text;
        }
    }
}
