/*
 * Checks the notification layer: NotifFactory builds notifications for one local creator, writes
 * them as NGCEVENT XML and reads them back. It also links answers to their parent and to the first
 * origin. The static CreatorA, CreatorB and Code are shared by all tests and only read. Creator
 * ids are expected to come from their fields case-insensitively and to be the same under
 * concurrent construction. Notification codes are expected to compare equal regardless of their
 * infos. The last test covers input that must be refused: an empty id, an event that is not a
 * notification, and a ParentId changed to an arbitrary value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Cyravo.Ngv;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    public class NotifTests
    {
        /// <summary>
        /// The two creators differ in host and last field, so each factory below treats
        /// notifications from the other as foreign.
        /// </summary>
        private static INotifCreator CreatorA = new NotifCreator("hostA", "Server", "Main", "SN1");
        private static INotifCreator CreatorB = new NotifCreator("hostB", "Server", "Main", "SN2");
        /// <summary>
        /// The infos are null here, yet this code is expected to equal one read back from XML
        /// carrying the info "why".
        /// </summary>
        private static INotifCode Code = new NotifCode("42", "Server", null);

        /// <summary>
        /// Returns the same id on every call, so any notification id equal to "uid-7" can only have
        /// come from this generator.
        /// </summary>
        private class Compteur : IUidGenerator
        {
            public string GetNewUId() { return "uid-7"; }
        }

        /// <summary>A notification row handed in by the caller.</summary>
        private class Row : INotifRow
        {
            /// <summary>
            /// Every member returns a fixed value and the XML methods throw, so the row-based
            /// factory calls below are expected to read only the properties.
            /// </summary>
            public DateTimeOffset Date { get { return new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero); } }
            public DateTimeOffset SentAt { get; set; }
            public DateTimeOffset ReceivedAt { get; set; }
            public string CreatorId { get { return CreatorA.Id; } }
            public string CreatorNotifId { get { return "row-1"; } }
            public string Code { get { return "77"; } }
            public string CreatorClass { get { return "Server"; } }
            public string OriginId { get { return "origin"; } }
            public string OriginNotifId { get { return "origin-1"; } }
            public string ParentId { get { return "parent"; } }
            public string ParentNotifId { get { return "parent-1"; } }
            public string[] Infos { get { return new[] { "row info" }; } }
            public string ToXml() { throw new NotImplementedException(); }
            public XmlElement ToXml(XmlElement parentElem) { throw new NotImplementedException(); }
            public int CompareTo(INotifRow other) { return 0; }
            public bool Equals(INotifRow other) { return false; }
        }

        [Fact]
        public void ANotificationReadsBackFromItsXml()
        {
            var factory = new NotifFactory(CreatorA);
            // The arguments are the code, the infos, the creator notification id and the user
            // name, as the read-back asserts show.
            INotif sent = factory.Create(Code, new[] { "first", "second" }, "n-1", "alice");

            INotif back = factory.CreateFromXml(sent.ToXml());

            Assert.Equal(CreatorA.Id, back.Creator.Id);
            Assert.Equal("n-1", back.CreatorNotifId);
            Assert.Equal("42", back.NotifCode.Code);
            Assert.Equal(new[] { "first", "second" }, back.Infos);
            Assert.Equal("alice", back.UserName);
            // Equals is expected to hold between the sent notification and the one rebuilt from
            // its XML.
            Assert.True(back.Equals(sent));
        }

        [Fact]
        public void AttachToStandardCreatorRehomesOnlyAForeignNotification()
        {
            var factoryA = new NotifFactory(CreatorA);
            INotif foreign = new NotifFactory(CreatorB).Create(Code);
            INotif own = factoryA.Create(Code);

            // A notification from CreatorB comes back with CreatorA as its creator, while one
            // already owned by A is returned as the very same object.
            Assert.Equal(CreatorA.Id, factoryA.AttachToStandardCreator(foreign).Creator.Id);
            Assert.Same(own, factoryA.AttachToStandardCreator(own));
        }

        [Fact]
        public void AnswersChainToTheirParentAndToTheFirstOrigin()
        {
            var factoryA = new NotifFactory(CreatorA);
            var factoryB = new NotifFactory(CreatorB);
            INotif sent = factoryA.Create(Code, new[] { "question" });

            INotif received = factoryB.CreateFromXml(sent.ToXml());
            // B answers the notification it received from A; having no earlier origin, both parent
            // and origin point at A's notification.
            INotif answer = factoryB.Create(Code, null, received);
            Assert.Equal(CreatorA.Id, answer.ParentId);
            Assert.Equal(sent.CreatorNotifId, answer.ParentNotifId);
            Assert.Equal(CreatorA.Id, answer.OriginId);
            Assert.Equal(sent.CreatorNotifId, answer.OriginNotifId);

            // A answers B's answer: the parent moves to B's answer, but the origin stays on the
            // first notification, sent.CreatorNotifId.
            INotif again = factoryA.Create(Code, null, factoryA.CreateFromXml(answer.ToXml()));
            Assert.Equal(CreatorB.Id, again.ParentId);
            Assert.Equal(answer.CreatorNotifId, again.ParentNotifId);
            Assert.Equal(CreatorA.Id, again.OriginId);
            Assert.Equal(sent.CreatorNotifId, again.OriginNotifId);

            // Given an explicit creator and the origin id "o-9", the parent is expected to be that
            // creator.
            INotif fromOrigin = factoryB.CreateFromOriginNotifId(Code, null, CreatorA, "o-9");
            Assert.Equal(CreatorA.Id, fromOrigin.ParentId);
            Assert.Equal("o-9", fromOrigin.OriginNotifId);
        }

        [Fact]
        public void TheFactorysIdGeneratorGivesTheIds()
        {
            var factory = new NotifFactory(CreatorA, new Compteur());
            // Both overloads take their id from the generator, so the two notifications share
            // "uid-7".
            Assert.Equal("uid-7", factory.Create(Code).CreatorNotifId);
            Assert.Equal("uid-7", factory.Create(Code, new[] { "info" }).CreatorNotifId);
        }

        [Fact]
        public void CreatorsHaveEqualIdsForEqualFields()
        {
            var factory = new NotifCreatorFactory();
            // The server URL gives host hostA without scheme, port or path, and the Master server
            // type gives class "Master".
            INotifCreator fromServer = factory.Create(new NgvServer("tcp://hostA:8085/Service", NgvServer.EServerType.Master, "Main"), "SN1");
            // Fields that differ only in letter case give the same Id.
            Assert.Equal(factory.Create("HOSTA", "master", "main", "sn1").Id, fromServer.Id);
            Assert.Equal("hostA", fromServer.Host);
            Assert.Equal("Master", fromServer.Class);
            Assert.Equal("hostB", factory.Create(new NgvServer("http://hostB/Service", NgvServer.EServerType.Master, "Main"), "SN2").Host);
            // A URL without a scheme yields null instead of a creator.
            Assert.Null(factory.Create(new NgvServer("hostA:8085/Service", NgvServer.EServerType.Master, "Main"), "SN1"));
            Assert.True(factory.CreateKey(CreatorA.Id).Equals(CreatorA));
            // Leaving out the last two fields changes the Id.
            Assert.NotEqual(CreatorA.Id, factory.Create("hostA", "Server").Id);
            var ids = new string[100000];
            // 100000 ids built in parallel from the same fields must all be equal, leaving exactly
            // one distinct value.
            Parallel.For(0, ids.Length, i => ids[i] = new NotifCreator("hostA", "Server", "Main", "SN1").Id);
            Assert.Equal(new[] { CreatorA.Id }, ids.Distinct());

            var doc = new XmlDocument();
            doc.LoadXml("<ROOT/>");
            // ToXml(parent) writes the creator into the given element, and CreateFromXml then
            // reads it from the whole document text.
            CreatorA.ToXml(doc.DocumentElement);
            Assert.Equal(CreatorA.Id, factory.CreateFromXml(doc.OuterXml).Id);
        }

        [Fact]
        public void NotifCodesComeFromXmlFromANotificationAndFromARow()
        {
            var factory = new NotifCodeFactory();
            var doc = new XmlDocument();
            doc.LoadXml("<ROOT/>");
            new NotifCode("42", "Server", new[] { "why" }).ToXml(doc.DocumentElement);

            INotifCode fromXml = factory.CreateFromXml(doc.OuterXml);
            // The two codes are equal although Code has null infos and fromXml has "why", so code
            // equality is expected to ignore the infos.
            Assert.Equal(Code, fromXml);
            Assert.Equal(new[] { "why" }, fromXml.Infos);

            INotif notif = new NotifFactory(CreatorA).Create(factory.Create("43", "Server"));
            Assert.Equal("43", factory.Create(notif).Code);

            Assert.Equal("77", factory.Create(new Row()).Code);
            // The identifiers and infos come from the row, not from the factory's own creator or
            // generator.
            INotif fromRow = new NotifFactory(CreatorA).Create(new Row(), CreatorB, Code);
            Assert.Equal("row-1", fromRow.CreatorNotifId);
            Assert.Equal("origin-1", fromRow.OriginNotifId);
            Assert.Equal("parent", fromRow.ParentId);
            Assert.Equal(new[] { "row info" }, fromRow.Infos);
        }

        [Fact]
        public void BadIdsAndForeignXmlAreRefused()
        {
            var factory = new NotifFactory(CreatorA);
            // An empty creator notification id is refused with ArgumentNullException, just like a
            // null one.
            Assert.Throws<ArgumentNullException>(() => factory.Create(Code, null, ""));
            // A StillAlive event is valid NGCEVENT XML but not a notification, so reading it gives
            // null.
            Assert.Null(factory.CreateFromXml(new NgcEventFactory().CreateFromType("StillAlive").ToXml()));

            var doc = new XmlDocument();
            doc.LoadXml(factory.Create(Code).ToXml());
            ((XmlElement)doc.SelectSingleNode("//NGCEVENT")).SetAttribute("ParentId", "somebody");
            // Changing only ParentId to an arbitrary value is enough for CreateFromXml to return
            // null.
            Assert.Null(factory.CreateFromXml(doc.OuterXml));
        }
    }
}
