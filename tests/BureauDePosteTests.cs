/*
 * xUnit tests that drive a BureauDePoste only through its public calls. They subscribe in-process
 * Ecouteur listeners or a URL listener, post event XML, and check what each listener received, the
 * submitted, sent and refused counters, the local poste restante file and the replay filter.
 * Delivery is checked by polling with Helpers.WaitFor before asserting, and each test closes its
 * bureau at the end. The Collection attribute makes xUnit hand every test the one shared
 * ServedStore and keeps these tests from running in parallel with the other classes of that
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Cyravo.Ngv;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    [Collection("CymeVo")]
    public class BureauDePosteTests
    {
        private ServedStore m_Store;

        /// <summary>
        /// xUnit passes in the ServedStore made once for the collection; only the URL subscriber
        /// test reads it.
        /// </summary>
        public BureauDePosteTests(ServedStore store)
        {
            m_Store = store;
        }

        [Fact]
        public void PosteDeliversToSubscribersOrToUnsubscribedAndCounts()
        {
            var bureau = new BureauDePoste("Counts");
            var abonne = new Ecouteur();
            var orphelins = new Ecouteur();
            Assert.True(new AvisPostal(bureau.Abonne(abonne, "T1")).IsOk);
            // The test expects events of a type nobody subscribed to go to the listeners of
            // "unsubscribed", so the "Nobody" event ends up at orphelins.
            bureau.Abonne(orphelins, "unsubscribed");

            Assert.True(new AvisPostal(bureau.Poste(Helpers.Event("T1", "a").ToXml())).IsOk);
            Assert.True(new AvisPostal(bureau.Poste(Helpers.Event("Nobody", "b").ToXml())).IsOk);
            // Truncated XML is expected to give a non-OK avis rather than an exception, and to
            // count as refused: 3 submitted = 2 sent + 1 refused.
            Assert.False(new AvisPostal(bureau.Poste("<NGCEVENTS><NGCEVENT")).IsOk);

            Helpers.WaitFor(() => abonne.Machines().Length == 1 && orphelins.Machines().Length == 1);
            Assert.Equal("a", abonne.Machines()[0]);
            Assert.Equal("b", orphelins.Machines()[0]);
            Assert.Equal(3, bureau.EventsSubmittedQty);
            Assert.Equal(2, bureau.EventsSentQty);
            Assert.Equal(1, bureau.EventsRefusedQty);
            bureau.Close();
        }

        [Fact]
        public void AnEventWithoutExtKeyThrowsBadEventFormat()
        {
            var bureau = new BureauDePoste("NoExtKey");
            // Unlike malformed XML, a well-formed event without ExtKey is expected to throw
            // NgvServerException with BadEventFormat instead of answering an avis.
            var ex = Assert.Throws<NgvServerException>(() => bureau.Poste("<NGCEVENTS><NGCEVENT Type=\"T1\" /></NGCEVENTS>"));
            Assert.Equal(ENgvServerErrorCode.BadEventFormat, ex.ErrorCode);
            bureau.Close();
        }

        [Fact]
        public void ARefusedEventGoesToFailureAfterItsRetries()
        {
            var bureau = new BureauDePoste("Failure");
            // refuseur answers IsOk false; the test expects two delivery attempts to it, and then
            // the event at the "failure" listener, allowing 30 seconds instead of the usual 10.
            var refuseur = new Ecouteur { Refuse = true };
            var echecs = new Ecouteur();
            bureau.Abonne(refuseur, "T1");
            bureau.Abonne(echecs, "failure");

            bureau.Poste(Helpers.Event("T1", "refused").ToXml());

            Helpers.WaitFor(() => echecs.Machines().Length == 1, 30);
            Assert.Equal(2, refuseur.Machines().Length);
            bureau.Close();
        }

        [Fact]
        public void DesabonneForOneTypeThenForEvery()
        {
            var bureau = new BureauDePoste("Desabonne");
            var abonne = new Ecouteur();
            var orphelins = new Ecouteur();
            bureau.Abonne(abonne, "T1");
            bureau.Abonne(abonne, "T2");
            bureau.Abonne(orphelins, "unsubscribed");

            // With only T1 unsubscribed, the T1 event falls to orphelins while the T2 event still
            // reaches abonne.
            Assert.True(new AvisPostal(bureau.Desabonne(abonne, "T1")).IsOk);
            bureau.Poste(Helpers.Event("T1", "t1").ToXml());
            bureau.Poste(Helpers.Event("T2", "t2").ToXml());
            Helpers.WaitFor(() => orphelins.Machines().Length == 1 && abonne.Machines().Length == 1);
            Assert.Equal("t1", orphelins.Machines()[0]);
            Assert.Equal("t2", abonne.Machines()[0]);

            // After this, the T2 event "gone" also goes to orphelins and abonne keeps its single
            // earlier event.
            bureau.Desabonne(abonne, null);
            bureau.Poste(Helpers.Event("T2", "gone").ToXml());
            Helpers.WaitFor(() => orphelins.Machines().Length == 2);
            Assert.Equal("gone", orphelins.Machines()[1]);
            Assert.Single(abonne.Machines());
            bureau.Close();
        }

        [Fact]
        public void AUrlSubscriberIsReachedThroughRemoting()
        {
            var bureau = new BureauDePoste("Url");
            // Subscribes the served store by its TCP URL with mustDeliver set; success is seen
            // only through the store's files.
            Assert.True(new AvisPostal(bureau.Abonne(ServedStore.TcpUrl, "T1", true)).IsOk);

            // A fresh 32-digit hex marker in MachineName, so text left in the store by other tests
            // can't match.
            string marker = Guid.NewGuid().ToString("N");
            bureau.Poste(Helpers.Event("T1", marker).ToXml());

            Helpers.WaitFor(() => m_Store.Text().Contains(marker));
            bureau.Close();
        }

        [Fact]
        public void UseLocalPosteRestanteStoresWhatNobodyTakes()
        {
            var bureau = new BureauDePoste("Local");
            // A fresh folder, so the single file found below can only be this test's.
            bureau.WorkingFolder = Helpers.NewFolder();
            bureau.UseLocalPosteRestante = true;

            bureau.Poste(Helpers.Event("Nobody", "stored").ToXml());

            // Looked up right after Poste returns, with no wait, while the event text inside it is
            // polled for.
            string[] files = Directory.GetFiles(bureau.WorkingFolder, "PosteRestante_Local*.xml");
            Assert.Single(files);
            Helpers.WaitFor(() => Helpers.ReadAll(files).Contains("MachineName=\"stored\""));

            // The option is turned off before the file is loaded, and the file is then expected to
            // parse as a whole XML document holding the event.
            bureau.UseLocalPosteRestante = false;
            var doc = new XmlDocument();
            doc.Load(files[0]);
            Assert.Equal("stored", ((XmlElement)doc.SelectSingleNode("//NGCEVENT")).GetAttribute("MachineName"));
            bureau.Close();
        }

        [Fact]
        public void TheReplayFilterKeepsOnlyItsTargetWhileSet()
        {
            var bureau = new BureauDePoste("Filter");
            var a = new Ecouteur();
            var b = new Ecouteur();
            bureau.Abonne(a, "StillAlive");
            bureau.Abonne(b, "StillAlive");

            // The test expects filter key "m1" to match machine "M1": while the filter is set, M1
            // reaches only a and M2 reaches both listeners.
            bureau.ActivateFilter("m1", a, true);
            bureau.Poste(Helpers.Event("StillAlive", "M1").ToXml());
            bureau.Poste(Helpers.Event("StillAlive", "M2").ToXml());
            Helpers.WaitFor(() => b.Machines().Contains("M2") && a.Machines().Contains("M2"));
            Assert.Equal(new[] { "M1", "M2" }, a.Machines());
            Assert.Equal(new[] { "M2" }, b.Machines());

            // Once the filter is off, M1 reaches b as well, so b holds M2 then M1.
            bureau.ActivateFilter("m1", a, false);
            bureau.Poste(Helpers.Event("StillAlive", "M1").ToXml());
            Helpers.WaitFor(() => b.Machines().Length == 2);
            Assert.Equal(new[] { "M2", "M1" }, b.Machines());
            bureau.Close();
        }
    }
}
