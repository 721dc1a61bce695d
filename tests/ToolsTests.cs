/*
 * Covers the shared tools: eviction and unload calls in the LRU cache, named synchronisation
 * points, the trace wrapper Traqueur and the clock watcher singleton. It also covers parsing of
 * activity class names and the event source id provider. SynchroPoint, Traqueur and
 * SystemClockWatcher are reached through static members. Because of that, the tests use a unique
 * point name, restore Trace.Listeners and Traqueur.TraqueurControl in finally blocks, and put the
 * trace tests in one xUnit collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    public class LruCacheTests
    {
        private class Item : ILruCachable
        {
            /// <summary>
            /// Counts Unload calls so the tests can tell eviction, replacement, Sync and Flush
            /// apart.
            /// </summary>
            public int Unloads;
            public DateTimeOffset LastRecentlyUsedAt { get; set; }
            public void Unload() { Unloads++; }
        }

        [Fact]
        public void TheLeastRecentlyUsedIsUnloadedAtTheCachesSize()
        {
            // Capacity 2: adding a third key makes the cache unload and drop one entry.
            var cache = new LruCache<string, Item>(2);
            Item one = new Item(), two = new Item(), three = new Item();
            cache["one"] = one;
            // The sleeps give each access a distinct LastRecentlyUsedAt, so the order of use is
            // one, two, then one again.
            Thread.Sleep(5);
            cache["two"] = two;
            Thread.Sleep(5);
            Assert.Same(one, cache["one"]);
            Thread.Sleep(5);

            // After one was read again, two is the least recently used, so it is unloaded once and
            // removed while one stays untouched.
            cache["three"] = three;

            Assert.Equal(1, two.Unloads);
            // A missing key reads as null instead of throwing.
            Assert.Null(cache["two"]);
            Assert.Same(one, cache["one"]);
            Assert.Equal(0, one.Unloads);
        }

        [Fact]
        public void ReplacingFlushingAndSyncingUnload()
        {
            var cache = new LruCache<string, Item>(3);
            Item old = new Item(), replacement = new Item();
            cache["key"] = old;
            cache["key"] = replacement;
            Assert.Equal(1, old.Unloads);

            // Sync unloads every entry but keeps it; Flush unloads and removes, so replacement
            // ends with 2 unloads and the key reads null.
            cache.Sync();
            Assert.Equal(1, replacement.Unloads);
            Assert.Same(replacement, cache["key"]);

            cache.Flush();
            Assert.Equal(2, replacement.Unloads);
            Assert.Null(cache["key"]);
        }
    }

    public class SynchroPointTests
    {
        [Fact]
        public void ActivateReleasesAWaitFromAnotherThread()
        {
            // A fresh GUID name keeps this test clear of points created elsewhere through the
            // static SynchroPoint members.
            string name = Guid.NewGuid().ToString("N");
            SynchroPoint.Create(name, "payload");
            Assert.Equal("payload", SynchroPoint.Musette(name));
            Assert.Throws<ApplicationException>(() => SynchroPoint.Create(name));

            new Thread(() => { Thread.Sleep(100); SynchroPoint.Activate(name); }).Start();
            Assert.True(SynchroPoint.Wait(name, 5000));
            // The first Wait uses up the activation, so a second one times out after 100 ms and
            // returns false.
            Assert.False(SynchroPoint.Wait(name, 100));

            SynchroPoint.Destroy(name);
            Assert.Null(SynchroPoint.Musette(name));
            // After Destroy the payload is gone and waiting on the unknown name returns true; the
            // name can then be created again.
            Assert.True(SynchroPoint.Wait(name, 5000));
            SynchroPoint.Create(name);
            SynchroPoint.Destroy(name);
        }
    }

    /// <summary>Keeps what System.Diagnostics.Trace writes.</summary>
    public class Capture : TraceListener
    {
        /// <summary>
        /// Writes and reads lock Text, since trace output may arrive from other threads while a
        /// test reads it.
        /// </summary>
        public StringBuilder Text = new StringBuilder();
        public override void Write(string message) { lock (Text) Text.Append(message); }
        public override void WriteLine(string message) { lock (Text) Text.AppendLine(message); }
        public override string ToString() { lock (Text) return Text.ToString(); }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another; these change process-wide Trace
    /// listeners and Traqueur state.
    /// </summary>
    [Collection("CymeVo")]
    public class TraceTests
    {
        private class Control : ITraqueurControl
        {
            public List<string> Lines = new List<string>();
            /// <summary>
            /// Each call is recorded as a string of its arguments so the assertion can compare them
            /// in order.
            /// </summary>
            public void WriteEventLog(bool level, string message, EventLogEntryType type, int eventID) { Lines.Add(type + " " + eventID + " " + message); }
            public void WriteLineIf(bool level, string message) { Lines.Add(level + " " + message); }
        }

        [Fact]
        public void SystemClockWatcherIsOneInstanceThatTraces()
        {
            var capture = new Capture();
            Trace.Listeners.Add(capture);
            try
            {
                SystemClockWatcher watcher = SystemClockWatcher.Instance();
                Assert.NotNull(watcher);
                Assert.Same(watcher, SystemClockWatcher.Instance());
                watcher.Trace();
                Assert.Contains("<SystemClockWatcher/>: Trace:", capture.ToString());

                watcher.Dispose();
                // Dispose drops the singleton, so Instance builds a new one, which is disposed in
                // turn.
                Assert.NotSame(watcher, SystemClockWatcher.Instance());
                SystemClockWatcher.Instance().Dispose();
            }
            finally
            {
                Trace.Listeners.Remove(capture);
            }
        }

        [Fact]
        public void TraqueurHandsItsLinesToTheHostsControlOrToTrace()
        {
            var capture = new Capture();
            Trace.Listeners.Add(capture);
            try
            {
                // With no host control set, lines go to System.Diagnostics.Trace with a
                // <CymeVo.Traqueur/> prefix.
                Traqueur.WriteLineIf(true, "to trace");
                Assert.Contains("<CymeVo.Traqueur/>: to trace", capture.ToString());

                var control = new Control();
                Traqueur.TraqueurControl = control;
                // Once a control is set, both calls go to it and nothing reaches Trace.
                Traqueur.WriteLineIf(true, "to host");
                Traqueur.WriteEventLog(true, "logged", EventLogEntryType.Warning, 7);
                Assert.Equal(new[] { "True to host", "Warning 7 logged" }, control.Lines);
                Assert.DoesNotContain("to host", capture.ToString());
            }
            finally
            {
                // Resetting the static control sends later lines back to Trace for other tests.
                Traqueur.TraqueurControl = null;
                Trace.Listeners.Remove(capture);
            }
        }
    }

    public class IdsTests
    {
        [Fact]
        public void ActivityClassTypesFallBackToProduction()
        {
            Assert.Equal(EActivityClassType.Admin, Activity.GetActivityClassType("Admin"));
            Assert.Equal(EActivityClassType.Method, Activity.GetActivityClassType("Method"));
            Assert.Equal(EActivityClassType.Maintenance, Activity.GetActivityClassType("Maintenance"));
            // The shown names match case-sensitively: "admin" and null both fall back to
            // Production.
            Assert.Equal(EActivityClassType.Production, Activity.GetActivityClassType("admin"));
            Assert.Equal(EActivityClassType.Production, Activity.GetActivityClassType(null));
        }

        [Fact]
        public void EventSourceIdProviderTakesTheIdArgument()
        {
            var factory = new EventSourceIdProviderFactory();
            // Only the "id" argument is used, and the int 42 comes back as the string "42".
            Assert.Equal("42", factory.Create(new[] { new KeyValuePair<string, object>("other", "x"), new KeyValuePair<string, object>("id", 42) }).Id);
            // Without an "id" argument Create returns null.
            Assert.Null(factory.Create(new[] { new KeyValuePair<string, object>("other", "x") }));
        }
    }
}
