/*
 * Exercises the event model end to end: events built by the factory from a template type name,
 * from XML text, from a copy or from key/value argument lists are turned into XML and read back.
 * The checks cover values, comments, URLs, the message element and time stamps. The comparer test
 * fixes the sort order, first by date instant then by key, and separately by reception stamp. The
 * last test reads the reply text and its optional network block. Each test builds its own factory
 * and objects, so no state is shared between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    public class NgcEventTests
    {
        [Fact]
        public void CreateFromTypeGivesATemplatedEventThatReadsBack()
        {
            var factory = new NgcEventFactory();
            INgcEvent ev = factory.CreateFromType("StillAlive");
            Assert.Equal("StillAlive", ev.GetValue("Type"));
            // A templated event fills Date, ExtKey and SessionKey itself; only non-empty values
            // are required, not any particular ones.
            Assert.False(string.IsNullOrEmpty(ev.GetValue("Date")));
            Assert.False(string.IsNullOrEmpty(ev.GetValue("ExtKey")));
            Assert.False(string.IsNullOrEmpty(ev.GetValue("SessionKey")));

            // Reading the event's own XML must give identical XML again, so reading and writing
            // have to be inverse for every template attribute.
            INgcEvent back = factory.CreateFromXml(ev.ToXml());
            Assert.Equal(ev.GetValue("ExtKey"), back.GetValue("ExtKey"));
            Assert.Equal(ev.ToXml(), back.ToXml());

            Assert.Contains("Notif", EventTemplate.EventTypes);
            Assert.DoesNotContain("NoSuchType", EventTemplate.EventTypes);
        }

        [Fact]
        public void NgcEventKeepsValuesCommentsUrlsMessageAndStamps()
        {
            var ev = new NgcEvent();
            Assert.True(ev.SetValue("MachineName", "m1"));
            // The empty comment and the null URL are expected to be dropped on the round trip,
            // leaving two entries each.
            ev.Comments = new ArrayList { "one", "", "two" };
            ev.URLs = new ArrayList { "tcp://a", null, "tcp://b" };
            var doc = new XmlDocument();
            doc.LoadXml("<MESSAGE Text=\"hello\" />");
            ev.Message = doc.DocumentElement;
            // SentAt carries a +02:00 offset; DateTimeOffset equality compares instants, so the
            // read-back value need only denote the same moment.
            var sent = new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.FromHours(2));
            ev.SentAt = sent;
            ev.ReceivedAt = sent.AddSeconds(5);

            var back = new NgcEvent(ev.ToXml());
            Assert.Equal("m1", back.GetValue("MachineName"));
            Assert.Null(back.GetValue("Missing"));
            Assert.Equal(new[] { "one", "two" }, back.Comments.Cast<string>());
            Assert.Equal(new[] { "tcp://a", "tcp://b" }, back.URLs.Cast<string>());
            Assert.Equal("hello", back.Message.GetAttribute("Text"));
            Assert.Equal(sent, back.SentAt);
            // ServerAdvance is expected to be ReceivedAt minus SentAt: 10:00:05 - 10:00:00 = 5
            // seconds.
            Assert.Equal(TimeSpan.FromSeconds(5), back.ServerAdvance);
        }

        [Fact]
        public void ACopyOfAnEventKeepsItsTemplateValuesAndComments()
        {
            INgcEvent original = new NgcEventFactory().CreateFromType("StillAlive");
            original.SetValue("MachineName", "m1");
            original.SetValue("NotInTemplate", "x");
            ((NgcEvent)original).Comments = new ArrayList { "note" };

            // The copy takes template attributes and comments from the source; NotInTemplate is
            // set on the original but must come back null on the copy.
            var copy = new NgcEvent(original);

            foreach (string key in new[] { "Type", "Date", "ExtKey", "SessionKey", "MachineName" })
            {
                Assert.Equal(original.GetValue(key), copy.GetValue(key));
            }
            Assert.Null(copy.GetValue("NotInTemplate"));
            Assert.Equal(new[] { "note" }, copy.Comments.Cast<string>());
        }

        [Fact]
        public void TheFactoryCreatesAllEventsOfADocumentAndRefusesUnknownKeys()
        {
            var factory = new NgcEventFactory();
            var doc = new XmlDocument();
            doc.LoadXml("<NGCEVENTS><NGCEVENT Type=\"A\" /><GROUP><NGCEVENT Type=\"B\" /></GROUP></NGCEVENTS>");

            // The xmldocument key carries the whole document; both NGCEVENT elements, including
            // the one nested under GROUP, come out in document order, and the extra Machine key is
            // accepted.
            var all = factory.CreateAll(new[] { new KeyValuePair<string, object>("xmldocument", doc), new KeyValuePair<string, object>("Machine", "m") });
            Assert.Equal(new[] { "A", "B" }, all.Select(e => e.GetValue("Type")));
            // CreateAll throws NgvException for an unknown key only once its result is enumerated,
            // hence the ToList inside the lambda.
            Assert.Throws<NgvException>(() => factory.CreateAll(new[] { new KeyValuePair<string, object>("Other", 1) }).ToList());

            Assert.Equal("StillAlive", factory.Create(new[] { new KeyValuePair<string, object>("Type", "StillAlive") }).GetValue("Type"));
            Assert.Equal("B", factory.Create(new[] { new KeyValuePair<string, object>("XmlElement", doc.SelectSingleNode("//GROUP/NGCEVENT")) }).GetValue("Type"));
            // Create, unlike CreateAll, throws ArgumentException for an unknown key.
            Assert.Throws<ArgumentException>(() => factory.Create(new[] { new KeyValuePair<string, object>("Other", 1) }));
        }

        [Fact]
        public void ComparersOrderByDateThenExtKeyOrByReception()
        {
            var factory = new NgcEventFactory();
            // 10:00+02:00 and 08:00Z are the same instant, so the first two events tie on Date and
            // their order comes from ExtKey.
            INgcEvent early = factory.CreateFromXml("<NGCEVENTS><NGCEVENT Date=\"2026-01-01T10:00:00+02:00\" ExtKey=\"9\" /></NGCEVENTS>");
            INgcEvent sameInstant = factory.CreateFromXml("<NGCEVENTS><NGCEVENT Date=\"2026-01-01T08:00:00Z\" ExtKey=\"10\" /></NGCEVENTS>");
            INgcEvent late = factory.CreateFromXml("<NGCEVENTS><NGCEVENT Date=\"2026-01-01T09:00:00Z\" ExtKey=\"1\" /></NGCEVENTS>");

            var byDate = new INgcEventComparer();
            // The tie gives -1 with ExtKey 9 against 10, so the key is expected to order as a
            // number; an ordinal string comparison would put "10" first.
            Assert.Equal(-1, byDate.Compare(early, sameInstant));
            // 09:00Z is one hour after the tie, so late sorts after on Date alone, despite its
            // ExtKey of 1.
            Assert.Equal(1, byDate.Compare(late, sameInstant));
            Assert.Equal(0, byDate.Compare(early, early));

            early.ReceivedAt = DateTimeOffset.Now;
            // late is received one second before early, so ordering by reception puts early after
            // late and Compare returns 1.
            late.ReceivedAt = early.ReceivedAt.AddSeconds(-1);
            Assert.Equal(1, new ByReceivedStampComparer().Compare(early, late));
        }

        [Fact]
        public void AvisPostalAndNetworkStatusReadTheirXml()
        {
            var avis = new AvisPostal();
            Assert.False(avis.IsOk);
            avis.IsOk = true;
            avis.Message = "done";
            var back = new AvisPostal(avis.ToString());
            Assert.True(back.IsOk);
            Assert.Equal("done", back.Message);
            Assert.Null(back.Network);

            // Text that is not XML leaves IsOk false and makes ToString return null rather than
            // throwing.
            Assert.False(new AvisPostal("not xml").IsOk);
            Assert.Null(new AvisPostal("not xml").ToString());

            // The Network child elements are read by name; HttpStatus stays the string "503".
            var withNetwork = new AvisPostal("<NGCEVENTS IsOk=\"false\"><Network><State>Warning</State><HttpStatus>503</HttpStatus><HttpError>busy</HttpError><Advice>retry</Advice></Network></NGCEVENTS>");
            var status = new NetworkStatus(withNetwork.Network);
            Assert.Equal(NetworkState.Warning, status.State);
            Assert.Equal("503", status.HttpStatus);
            Assert.Equal("busy", status.HttpError);
            Assert.Equal("retry", status.Advice);
            // A null element gives State Unknown.
            Assert.Equal(NetworkState.Unknown, new NetworkStatus(null).State);
        }
    }
}
