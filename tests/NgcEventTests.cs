using System;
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
            Assert.False(string.IsNullOrEmpty(ev.GetValue("Date")));
            Assert.False(string.IsNullOrEmpty(ev.GetValue("ExtKey")));
            Assert.False(string.IsNullOrEmpty(ev.GetValue("SessionKey")));

            INgcEvent back = factory.CreateFromXml(ev.ToXml());
            Assert.Equal(ev.GetValue("ExtKey"), back.GetValue("ExtKey"));
            Assert.Equal(ev.ToXml(), back.ToXml());

            Assert.Contains("Notif", EventTemplate.EventTypes);
            Assert.DoesNotContain("NoSuchType", EventTemplate.EventTypes);
        }
    }
}
