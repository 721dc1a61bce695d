/*
 * Tests of NgcEventPipe, which queues events in a named fifo and sends them to a URL target:
 * either the shared served store or an Ecouteur published on the test process's own TCP channel.
 * They check delivery order, that refused events stay queued in their files until accepted, Clear,
 * the StillAlive watchdog, sending at once with a depth of 0, and how server error codes decide
 * whether an event is dropped or kept. A second class checks that PosteRestante rotates its files
 * and that Close on an unused store leaves none.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Text.RegularExpressions;
using System.Xml;
using Cyravo.Ngv;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    [Collection("CymeVo")]
    public class NgcEventPipeTests
    {
        private ServedStore m_Store;

        public NgcEventPipeTests(ServedStore store)
        {
            m_Store = store;
        }

        /// <summary>
        /// Marshal publishes the Ecouteur under a unique URI on channels already registered, which
        /// is why the URL uses the TCP port the ServedStore fixture opened.
        /// </summary>
        private static string Serve(Ecouteur ecouteur)
        {
            string uri = "Ecouteur" + Guid.NewGuid().ToString("N");
            RemotingServices.Marshal(ecouteur, uri);
            return "tcp://localhost:" + ServedStore.TcpPort + "/" + uri;
        }

        [Fact]
        public void PostedEventsReachTheStoreInOrder()
        {
            // A GUID in the fifo name keeps queue files left by earlier runs from being reloaded
            // into this pipe.
            var pipe = new NgcEventPipe("Ordered" + Guid.NewGuid().ToString("N"), ServedStore.TcpUrl, 10);
            int level = -1;
            // The callback gets the queue level; the test waits for it to report 0.
            pipe.SetCallback(n => level = n);
            string marker = Guid.NewGuid().ToString("N");

            for (int i = 0; i < 3; i++)
            {
                Assert.True(pipe.Poste(Helpers.Event("Piped", marker + i)));
            }

            Helpers.WaitFor(() => m_Store.Text().Contains(marker + 2) && pipe.Count == 0 && level == 0);
            string text = m_Store.Text();
            // Arrival order in the store's text must match posting order 0, 1, 2.
            Assert.True(text.IndexOf(marker + 0) < text.IndexOf(marker + 1) && text.IndexOf(marker + 1) < text.IndexOf(marker + 2));
            Assert.Equal(NetworkState.Unknown, pipe.GetLastNetworkStatus().State);
            pipe.Dispose();
            // A disposed pipe reports -1, as the depth-zero pipe does.
            Assert.Equal(-1, pipe.Count);
        }

        [Fact]
        public void RefusedEventsStayQueuedInTheirFilesUntilTheTargetAnswers()
        {
            var cible = new Ecouteur { Refuse = true };
            string fifo = "Refused" + Guid.NewGuid().ToString("N");
            var pipe = new NgcEventPipe(fifo, Serve(cible), 10);
            pipe.Poste(Helpers.Event("Piped", "first"));
            pipe.Poste(Helpers.Event("Piped", "second"));

            Helpers.WaitFor(() => cible.Machines().Length >= 2);
            Assert.Equal(2, pipe.Count);
            // Queue files sit under data/NgcEvents/<fifo> relative to the working folder, one per
            // waiting event; every attempt so far being "first" means the head is retried and not
            // skipped.
            Assert.Equal(2, Directory.GetFiles(Path.Combine("data", "NgcEvents", fifo), fifo + "_Elem_X*.xml").Length);
            Assert.True(cible.Machines().All(m => m == "first"));

            cible.Refuse = false;
            Helpers.WaitFor(() => pipe.Count == 0);
            // Distinct because "first" was delivered several times before it was accepted.
            Assert.Equal(new[] { "first", "second" }, cible.Machines().Distinct());
            pipe.Dispose();
        }

        [Fact]
        public void ClearEmptiesTheQueue()
        {
            var pipe = new NgcEventPipe("Clear" + Guid.NewGuid().ToString("N"), Serve(new Ecouteur { Refuse = true }), 10);
            pipe.Poste(Helpers.Event("Piped", "one"));
            pipe.Poste(Helpers.Event("Piped", "two"));
            // Both are still queued right after Poste because the target refuses everything.
            Assert.Equal(2, pipe.Count);

            pipe.Clear();

            Assert.Equal(0, pipe.Count);
            pipe.Dispose();
        }

        [Fact]
        public void AnIdlePipeSendsStillAliveWithTheCreatorsFields()
        {
            // Besides the machine name, the creator carries a GUID serial number; the StillAlive
            // the test waits for must carry that SerialNumber, the creator's Id and "pipehost",
            // with the watchdog set to 1 second.
            var creator = new NotifCreator("pipehost", "Server", "Pipe", Guid.NewGuid().ToString("N"));
            var pipe = new NgcEventPipe("Alive" + Guid.NewGuid().ToString("N"), ServedStore.TcpUrl, 10);
            pipe.NotifFactory = new NotifFactory(creator);
            pipe.StillAliveWatchdogDelay = TimeSpan.FromSeconds(1);

            pipe.Poste(Helpers.Event("Piped", "wake"));

            Helpers.WaitFor(() => m_Store.Text().Contains("SerialNumber=\"" + creator.SerialNumber + "\""));
            // Picks the opening NGCEVENT tag holding the serial, so the attribute checks apply to
            // that one event; a hex GUID has no regex metacharacters.
            string stillAlive = Regex.Match(m_Store.Text(), "<NGCEVENT [^>]*SerialNumber=\"" + creator.SerialNumber + "\"[^>]*>").Value;
            Assert.Contains("Type=\"StillAlive\"", stillAlive);
            Assert.Contains("CreatorId=\"" + creator.Id + "\"", stillAlive);
            Assert.Contains("MachineName=\"pipehost\"", stillAlive);
            pipe.Dispose();
        }

        [Fact]
        public void DepthZeroSendsAtOnceOverHttp()
        {
            // With depth 0, Poste is expected to deliver before returning, so the store is read
            // without waiting, and Count is -1 as there is no queue.
            var pipe = new NgcEventPipe("Direct", ServedStore.HttpUrl, 0);
            string marker = Guid.NewGuid().ToString("N");

            Assert.True(pipe.Poste(Helpers.Event("Piped", marker)));

            Assert.Contains(marker, m_Store.Text());
            Assert.Equal(-1, pipe.Count);

            pipe.Clear();
            Assert.True(pipe.Poste(Helpers.Event("Piped", marker + "again")));
        }

        [Fact]
        public void ServerErrorsDropTheEventOrKeepItByCode()
        {
            // Conflict is expected to make the pipe drop the event, and BadEventFormat to keep it
            // queued and retry it, so Count stays 1 while deliveries reach 2.
            var cible = new Ecouteur { Erreur = new NgvServerException("no", ENgvServerErrorCode.Conflict) };
            var pipe = new NgcEventPipe("Errors" + Guid.NewGuid().ToString("N"), Serve(cible), 10);
            pipe.Poste(Helpers.Event("Piped", "dropped"));
            Helpers.WaitFor(() => pipe.Count == 0);

            cible.Erreur = new NgvServerException("later", ENgvServerErrorCode.BadEventFormat);
            pipe.Poste(Helpers.Event("Piped", "kept"));
            Helpers.WaitFor(() => cible.Machines().Count(m => m == "kept") >= 2);
            Assert.Equal(1, pipe.Count);
            pipe.Dispose();
        }
    }
}

namespace Cyravo.CymeVo.Tests
{
    public class PosteRestanteTests
    {
        [Fact]
        public void PosteRestanteRotatesItsFilesAndCloseEndsThem()
        {
            string folder = Helpers.NewFolder();
            // With 2 per file, three events are expected to give two files, the later one starting
            // with s2; Close must leave it loadable as XML, and an unused store must leave no file
            // at all.
            var store = new PosteRestante(folder, "rot", 2);
            for (int i = 0; i < 3; i++)
            {
                Assert.True(new AvisPostal(store.Poste(Helpers.Event("Stored", "s" + i).ToXml())).IsOk);
            }
            store.Close();

            string[] files = Directory.GetFiles(folder, "PosteRestante_rot*.xml").OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            var doc = new XmlDocument();
            doc.Load(files[1]);
            Assert.Equal("s2", ((XmlElement)doc.SelectSingleNode("/NGCEVENTS/NGCEVENT")).GetAttribute("MachineName"));

            new PosteRestante(folder, "empty", 2).Close();
            Assert.Empty(Directory.GetFiles(folder, "PosteRestante_empty*.xml"));
        }
    }
}
