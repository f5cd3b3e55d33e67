/*
 * Covers the small helpers: ColorSets' colour lists, DeepCopyUtil, the scaling arithmetic in
 * DisplayUtils, the shared FontPoolSingleton, Logging's trace file, CustomEventLog and
 * ResourceGate. Most tests call one helper and compare its output with worked values. The font
 * pool and the log files persist across tests, so those tests reset the flag they change or look
 * only for the entries they wrote themselves. The gate tests use names made unique with a GUID, so
 * gates from other runs cannot interfere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using NorleriaDefines;
using Xunit;

namespace TaldaZo.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Drains each list ColorSets can build, checking its contents and order and the
        /// black-on-white fallback once the list runs out.
        /// </summary>
        [Fact]
        public void ColorSetsHandOutEachListOnceThenBlackOnWhite()
        {
            var sets = new ColorSets();
            sets.CreateFullList();
            var full = Drain(sets);
            // The full list has more than 20 pairs, no pair twice, and includes both white on
            // black and black on yellow.
            Assert.True(full.Count > 20);
            Assert.Equal(full.Count, full.Distinct().Count());
            Assert.Contains(full, p => p.Back == Color.Black && p.Font == Color.White);
            Assert.Contains(full, p => p.Back == Color.Yellow && p.Font == Color.Black);

            Color font, back;
            // Once the list is exhausted, GetNextColor returns false but still fills in black text
            // on a white background.
            Assert.False(sets.GetNextColor(out font, out back));
            Assert.Equal(Color.Black, font);
            Assert.Equal(Color.White, back);

            sets.CreateFullListSortedByBrightness();
            var sorted = Drain(sets);
            // The sorted list holds the same pairs as the full list (both are ordered by ARGB
            // before comparing) and runs from the brightest background to the darkest.
            Assert.Equal(full.OrderBy(p => p.Back.ToArgb()), sorted.OrderBy(p => p.Back.ToArgb()));
            for (int i = 1; i < sorted.Count; i++)
                Assert.True(sorted[i - 1].Back.GetBrightness() >= sorted[i].Back.GetBrightness());

            sets.CreateRandomFullList();
            // The random list is a reordering of the full list, so only its contents are compared.
            Assert.Equal(full.OrderBy(p => p.Back.ToArgb()), Drain(sets).OrderBy(p => p.Back.ToArgb()));

            sets.CreateLightColorList();
            var light = Drain(sets);
            Assert.NotEmpty(light);
            // Every light background has all three channels above 128.
            Assert.All(light, p => Assert.True(p.Back.R > 128 && p.Back.G > 128 && p.Back.B > 128));

            sets.LoadAllColors();
            sets.CreateFullList();
            // After LoadAllColors, the full list grows beyond its earlier size.
            Assert.True(Drain(sets).Count > full.Count);
        }

        /// <summary>
        /// Calls GetNextColor until it returns false and keeps each pair as (background, font).
        /// </summary>
        private static List<(Color Back, Color Font)> Drain(ColorSets sets)
        {
            var list = new List<(Color, Color)>();
            Color font, back;
            while (sets.GetNextColor(out font, out back)) list.Add((back, font));
            return list;
        }

        /// <summary>
        /// Has one field of each kind DeepCopyUtil must handle: a value, a string, one- and
        /// two-dimensional arrays, a list, a nested object, a shared object, an array of objects,
        /// an object-typed field and a Bitmap.
        /// </summary>
        private class Node
        {
            public int Number;
            public string Text;
            public int[] Numbers;
            public string[,] Grid;
            public List<Node> Children;
            public Node Next;
            public Shared Common;
            public Node[,] Cells;
            public object Any;
            public Bitmap Picture;
        }

        /// <summary>
        /// Marked IDoNotDeepCopy, so the copy must hold the very same instance.
        /// </summary>
        private class Shared : IDoNotDeepCopy
        {
        }

        [Fact]
        public void DeepCopyDuplicatesEveryLevelButSharesIDoNotDeepCopy()
        {
            // Children has a null element and Cells is mostly null, to check that null entries
            // stay null in the copy.
            var source = new Node
            {
                Number = 7, Text = "top", Numbers = new[] { 1, 2 }, Grid = new[,] { { "a", "b" }, { "c", "d" } },
                Children = new List<Node> { new Node { Text = "child" }, null },
                Next = new Node { Number = 8 }, Common = new Shared(),
                Cells = new Node[2, 3], Any = "any", Picture = new Bitmap(3, 2)
            };
            source.Cells[1, 2] = new Node { Number = 12 };
            var copy = new Node();

            // Copies into an existing object, so the results are read from copy rather than from a
            // return value.
            DeepCopyUtil.DeepCopyObject(source, copy);

            Assert.Equal(7, copy.Number);
            Assert.Equal("top", copy.Text);
            Assert.Equal(new[] { 1, 2 }, copy.Numbers);
            Assert.NotSame(source.Numbers, copy.Numbers);
            Assert.Equal("d", copy.Grid[1, 1]);
            Assert.NotSame(source.Children[0], copy.Children[0]);
            Assert.Equal("child", copy.Children[0].Text);
            Assert.Null(copy.Children[1]);
            Assert.Equal(12, copy.Cells[1, 2].Number);
            Assert.Null(copy.Cells[0, 2]);
            Assert.Equal("any", copy.Any);
            // The Bitmap is duplicated with the same size, not shared.
            Assert.NotSame(source.Picture, copy.Picture);
            Assert.Equal(new Size(3, 2), copy.Picture.Size);
            Assert.NotSame(source.Next, copy.Next);
            Assert.Equal(8, copy.Next.Number);
            // Common is the only field shared by reference.
            Assert.Same(source.Common, copy.Common);
        }

        /// <summary>
        /// Holds a three-dimensional array, one dimension more than DeepCopyUtil accepts.
        /// </summary>
        private class Cube
        {
            public int[,,] Cells = new int[1, 1, 1];
        }

        [Fact]
        public void DeepCopyRefusesArraysOfThreeDimensions()
        {
            // The copy throws ApplicationException with a message naming the two-dimension limit.
            var ex = Assert.Throws<ApplicationException>(() => DeepCopyUtil.DeepCopyObject(new Cube(), new Cube()));
            Assert.Contains("two dimensions", ex.Message);
        }

        [Fact]
        public void GraphScalingConvertsPixelsAndWidensEmptyRanges()
        {
            // 50 pixels out of 200 across a range of 10 units gives 10 × 50 / 200 = 2.5 units.
            Assert.Equal(2.5, DisplayUtils.GetUnitValueFromPixels(50, 200, 10.0));

            double left = 5, right = 5;
            // A zero-width range at 5 is widened by 1% of the value on each side: 5 ± 0.05.
            DisplayUtils.SetMinimalWidth(ref left, ref right);
            Assert.Equal(4.95, left, 10);
            Assert.Equal(5.05, right, 10);

            // At 0 a percentage would give no width, and the expected range is -0.5 to 0.5
            // instead.
            left = 0; right = 0;
            DisplayUtils.SetMinimalWidth(ref left, ref right);
            Assert.Equal(-0.5, left);
            Assert.Equal(0.5, right);

            // For a negative value the widening is 1% of its magnitude, 3.2 × 0.01 = 0.032, so
            // left stays below right.
            left = -3.2; right = -3.2;
            DisplayUtils.SetMinimalWidth(ref left, ref right);
            Assert.Equal(-3.232, left, 10);
            Assert.Equal(-3.168, right, 10);

            // A range that already has width is left unchanged.
            left = 1; right = 2;
            DisplayUtils.SetMinimalWidth(ref left, ref right);
            Assert.Equal(1, left);
            Assert.Equal(2, right);
        }

        /// <summary>
        /// The pool is process-wide, so the finally block resets AlwaysCreateFonts for the other
        /// tests.
        /// </summary>
        [Fact]
        public void FontPoolSharesFontsUntilAlwaysCreateIsSet()
        {
            var pool = FontPoolSingleton.Instance;
            try
            {
                Font first = pool.GetFontObject("DejaVu Sans", FontStyle.Bold, 11f);
                Assert.Same(first, pool.GetFontObject("DejaVu Sans", FontStyle.Bold, 11f));
                // A different style is a separate pool entry, so a different Font comes back.
                Assert.NotSame(first, pool.GetFontObject("DejaVu Sans", FontStyle.Regular, 11f));
                Assert.Equal(11f, first.Size);
                Assert.True(first.Bold);
                // A family the machine lacks is drawn with a substitute, and still pooled.
                Font missing = pool.GetFontObject("No Such Family", FontStyle.Regular, 9f);
                Assert.Same(missing, pool.GetFontObject("No Such Family", FontStyle.Regular, 9f));

                pool.AlwaysCreateFonts = true;
                Assert.NotSame(pool.GetFontObject("DejaVu Sans", FontStyle.Bold, 11f), pool.GetFontObject("DejaVu Sans", FontStyle.Bold, 11f));
            }
            finally
            {
                pool.AlwaysCreateFonts = false;
            }
        }

        /// <summary>
        /// Writes two entries, one with a unique marker and one with no text, then reads
        /// ExceptionTrace.log under LocalApplicationData.
        /// </summary>
        [Fact]
        public void LoggingAppendsTheCallerAndTheTextToTheTraceFile()
        {
            string marker = "marker " + Guid.NewGuid();
            Logging.LogException(marker);
            Logging.LogException();

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExceptionTrace.log");
            var lines = File.ReadAllLines(path);
            // The file can hold lines from earlier runs, so the new line is found by its unique
            // marker.
            int at = Array.FindIndex(lines, l => l.EndsWith(marker));
            Assert.True(at >= 0);
            // The file and line come out only where the runtime has the debug symbols.
            Assert.Matches(@"^Exception occurred at: .* line# \d+marker ", lines[at]);
            // The entry without text is the next line and has the same prefix.
            Assert.StartsWith("Exception occurred at: ", lines[at + 1]);
        }

        /// <summary>
        /// Writes a plain warning and an exception under a custom source, then searches every event
        /// log for entries from that source.
        /// </summary>
        [Fact]
        public void EventLogTakesEntriesAndExceptions()
        {
            string logName = "TaldaZoTest";
            string message = "entry " + Guid.NewGuid();
            CustomEventLog.WriteEntry(logName, message, EventLogEntryType.Warning);
            var failure = new InvalidOperationException("went wrong " + message);
            // A key containing a space checks that Data entries are written as XML elements, with
            // the space encoded as _x0020_ in the element name.
            failure.Data["order id"] = 17;
            CustomEventLog.LogException(logName, failure);

            var entries = EventLog.GetEventLogs().SelectMany(l => l.Entries.Cast<EventLogEntry>()).Where(e => e.Source == logName).ToList();
            Assert.Contains(entries, e => e.Message == message && e.EntryType == EventLogEntryType.Warning);
            Assert.Contains(entries, e => e.EntryType == EventLogEntryType.Error
                && e.Message.Contains("<Name>System.InvalidOperationException</Name>") && e.Message.Contains("went wrong " + message)
                && e.Message.Contains("<order_x0020_id>17</order_x0020_id>"));
            // LogNames must include the log in which the source was registered on this machine.
            Assert.Contains(EventLog.LogNameFromSourceName(logName, "."), CustomEventLog.LogNames);
        }

        [Fact]
        public void CreateLogRefusesWhoIsNoAdministrator()
        {
            // Mono cannot list the caller's groups, so the administrator check never passes here.
            Assert.Throws<CustomEventLog.LogCreationFailedException>(() =>
                CustomEventLog.CreateLog("TaldaZoCreated", "TaldaZoCreatedSource", 1024, OverflowAction.OverwriteOlder, 7));
            // A failed creation must not leave the source registered.
            Assert.False(EventLog.SourceExists("TaldaZoCreatedSource"));
        }

        [Fact]
        public void LowPriorityGateGetsAndReleasesTheResource()
        {
            // With no other holder of the resource, GetResource succeeds both without a time limit
            // and with a limit of 100 ms.
            using (var gate = new ResourceGate("TaldaZoGate" + Guid.NewGuid(), true))
            {
                Assert.True(gate.GetResource());
                // Taking a free resource does not set ResourceRequestEvent.
                Assert.False(gate.ResourceRequestEvent.WaitOne(0));
                Assert.True(gate.ReleaseResource());
                Assert.True(gate.GetResource(100));
                gate.ReleaseResource();
            }
        }

        /// <summary>
        /// One thread holds the named resource while a second gate of the same name tries for it
        /// with a 200 ms limit.
        /// </summary>
        [Fact]
        public void TimedGateGivesUpWhileTheResourceIsHeldElsewhere()
        {
            string name = "TaldaZoGate" + Guid.NewGuid();
            var held = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            // The holder signals held once it owns the resource, then waits for release before
            // giving it back.
            var holder = new Thread(() =>
            {
                using (var first = new ResourceGate(name, false))
                {
                    first.GetResource();
                    held.Set();
                    release.WaitOne();
                    first.ReleaseResource();
                }
            });
            holder.Start();
            Assert.True(held.WaitOne(5000));

            using (var second = new ResourceGate(name, true))
            {
                bool got = true;
                // The wait runs on a background thread so that a call that never returns cannot
                // hang the test run; Join bounds it at 5 seconds.
                var waiter = new Thread(() => got = second.GetResource(200)) { IsBackground = true };
                var watch = Stopwatch.StartNew();
                waiter.Start();
                Assert.True(waiter.Join(5000), "GetResource(200) did not return");
                Assert.False(got);
                // The call must actually wait for most of its 200 ms before giving up, not fail at
                // once.
                Assert.InRange(watch.ElapsedMilliseconds, 150, 5000);

                release.Set();
                holder.Join();
                // Once the holder thread has released the resource and ended, the same timed call
                // succeeds.
                Assert.True(second.GetResource(200));
                second.ReleaseResource();
            }
        }
    }
}
