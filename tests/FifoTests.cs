/*
 * Tests of FifoPersist, a bounded queue that keeps each element as a file under folder and queue
 * name, and of the in-memory Fifo. Open builds a new FifoPersist over the same folder and name
 * each time, so calling it again reloads the queue from its files; this is how reload, repair of
 * missing or unreadable files, capacity changes and Clear are checked. Elements are events told
 * apart by MachineName, and Machines lists them in queue order without extracting any.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Cyravo.CymeVo.Tests
{
    public class FifoTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private string m_Folder = Helpers.NewFolder();

        private FifoPersist<INgcEvent> Open(int capacity)
        {
            return new FifoPersist<INgcEvent>(m_Folder, "Fifo", capacity, new NgcEventFactory(), new ByReceivedStampComparer(), false);
        }

        private static INgcEvent Event(string machine, int received)
        {
            INgcEvent ev = Helpers.Event("Queued", machine);
            // Only the seconds vary, from a fixed moment, giving ByReceivedStampComparer a known
            // order in the repair test.
            ev.ReceivedAt = new DateTimeOffset(2026, 1, 1, 0, 0, received, TimeSpan.Zero);
            return ev;
        }

        private static string[] Machines(IFifo<INgcEvent> fifo)
        {
            return Enumerable.Range(0, fifo.Count).Select(i => fifo.ReadButDontExtract(i).GetValue("MachineName")).ToArray();
        }

        private void Fill(FifoPersist<INgcEvent> fifo, params string[] machines)
        {
            foreach (string machine in machines)
            {
                Assert.True(fifo.Insert(Event(machine, 0)));
            }
        }

        [Fact]
        public void FifoPersistInsertsExtractsReadsAndUpdates()
        {
            var fifo = Open(3);
            Fill(fifo, "a", "b", "c");
            // A full queue answers false to Insert instead of throwing; Update counts positions
            // from the head, and reading past the end gives null.
            Assert.False(fifo.Insert(Event("d", 0)));

            Assert.True(fifo.Update(1, Event("b2", 0)));
            Assert.Equal("a", fifo.Extract().GetValue("MachineName"));
            Assert.Equal(new[] { "b2", "c" }, Machines(fifo));
            Assert.Null(fifo.ReadButDontExtract(2));
        }

        [Fact]
        public void FifoPersistReloadsPlainAndWrappedQueues()
        {
            var fifo = Open(3);
            Fill(fifo, "a", "b");
            // A second instance already sees a and b, so each insert is expected on disk when
            // Insert returns.
            Assert.Equal(new[] { "a", "b" }, Machines(Open(3)));

            // Reloaded with a, b; adding c and extracting two leaves c, and adding d, e wraps the
            // ring to hold c, d, e, which a reload must keep in order and see as full.
            fifo = Open(3);
            Fill(fifo, "c");
            fifo.Extract();
            fifo.Extract();
            Fill(fifo, "d", "e");
            var reloaded = Open(3);
            Assert.Equal(new[] { "c", "d", "e" }, Machines(reloaded));
            Assert.False(reloaded.Insert(Event("f", 0)));
        }

        [Fact]
        public void FifoPersistRepairsMissingFilesInTheComparersOrder()
        {
            var fifo = Open(5);
            for (int i = 0; i < 5; i++)
            {
                // m0 to m4 get ReceivedAt seconds 10, 9, 8, 7, 6, the reverse of their insertion
                // order.
                Assert.True(fifo.Insert(Event("m" + i, 10 - i)));
            }
            File.Delete(Path.Combine(m_Folder, "Fifo", "Fifo_Elem_X0001.xml"));
            File.Delete(Path.Combine(m_Folder, "Fifo", "Fifo_Elem_X0003.xml"));

            // With the two files deleted, the survivors come back sorted by ReceivedAt (6, 8, 10
            // seconds) as m4, m2, m0, not in slot order.
            Assert.Equal(new[] { "m4", "m2", "m0" }, Machines(Open(5)));

            fifo.Clear();
            Fill(fifo, "a", "b", "c", "d");
            // The second element's file is made unreadable; reopening is expected to drop it and
            // still accept an insert, giving a, c, d, e.
            File.WriteAllText(Path.Combine(m_Folder, "Fifo", "Fifo_Elem_X0001.xml"), "unreadable");
            Assert.True(Open(5).Insert(Event("e", 0)));
            Assert.Equal(new[] { "a", "c", "d", "e" }, Machines(Open(5)));
        }

        [Fact]
        public void FifoPersistKeepsItsElementsAtASmallerOrLargerCapacity()
        {
            // Four elements written at capacity 5 all stay visible when reopened at capacity 2,
            // which then refuses inserts; at capacity 6 two more fit.
            Fill(Open(5), "a", "b", "c", "d");
            var smaller = Open(2);
            Assert.Equal(new[] { "a", "b", "c", "d" }, Machines(smaller));
            Assert.False(smaller.Insert(Event("e", 0)));

            var larger = Open(6);
            Fill(larger, "e", "f");
            Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, Machines(Open(6)));
        }

        [Fact]
        public void FifoPersistKeepsAWrappedRingAtASmallerCapacity()
        {
            var fifo = Open(3);
            Fill(fifo, "a", "b", "c");
            fifo.Extract();
            fifo.Extract();
            Fill(fifo, "d", "e");
            // Even at capacity 1, the wrapped ring c, d, e comes back whole and in order.
            Assert.Equal(new[] { "c", "d", "e" }, Machines(Open(1)));
        }

        [Fact]
        public void FifoPersistClearForgetsTheQueueAndItsFiles()
        {
            var fifo = Open(3);
            Fill(fifo, "a", "b");
            fifo.Clear();
            Assert.Equal(0, fifo.Count);
            // Clear is expected to delete the element files themselves, so a reload also finds
            // nothing.
            Assert.Empty(Directory.GetFiles(Path.Combine(m_Folder, "Fifo")));
            Assert.Equal(0, Open(3).Count);
        }

        [Fact]
        public void FifoInsertsUntilFullWrapsUpdatesAndClears()
        {
            // In memory: after two extracts, inserting d and e wraps the ring, and Update(2)
            // counts from the head, so it replaces e; Extract on an empty Fifo gives null.
            var fifo = new Fifo<string>("Memory", 3);
            Assert.True(fifo.Insert("a") && fifo.Insert("b") && fifo.Insert("c"));
            Assert.False(fifo.Insert("d"));
            Assert.Equal("a", fifo.Extract());
            Assert.Equal("b", fifo.Extract());
            Assert.True(fifo.Insert("d") && fifo.Insert("e"));
            Assert.True(fifo.Update(2, "e2"));
            Assert.Equal(new[] { "c", "d", "e2" }, Enumerable.Range(0, 3).Select(fifo.ReadButDontExtract));

            fifo.Clear();
            Assert.Equal(0, fifo.Count);
            Assert.Null(fifo.Extract());
        }
    }
}
