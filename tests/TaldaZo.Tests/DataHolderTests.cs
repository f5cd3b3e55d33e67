/*
 * Exercises the data-holder types through their public members: BaseDataContainer's list,
 * selection and before/after events, the deep copies made by DataVectorHolder, the change events
 * of NorleriaAttributeHolder, and ListWithEvents' notifications and comparison. Each test builds
 * its own objects, records every event it hears into a list or a counter, and then compares that
 * record with one fixed sequence. That checks both which events fire and the order in which they
 * fire. Payload gives the holders a cloneable Data value, and Names turns a holder sequence into
 * its file names for comparison.
 */
using System.Collections.Generic;
using NorleriaDefines;
using Xunit;

namespace TaldaZo.Tests
{
    public class DataHolderTests
    {
        /// <summary>
        /// Implements ICreateAble so the copy test can see whether a holder clones its Data: Clone
        /// returns a new Payload with the same Text, so a deep copy yields an equal text in a
        /// different object.
        /// </summary>
        private class Payload : ICreateAble
        {
            public string Text;
            public object Clone() { return new Payload { Text = Text }; }
        }

        /// <summary>
        /// Walks one container through adds, selection, a replace, removes, a format change and a
        /// clear, then checks which holders survive and the exact order of the recorded events.
        /// </summary>
        [Fact]
        public void ContainerKeepsOrderSelectionAndRaisesEvents()
        {
            var container = new BaseDataContainer();
            var seen = new List<string>();
            // Only single-item events are subscribed. The expected list therefore has no entry for
            // the list add of c and d or for the list remove of c, because those calls raise none
            // of these events.
            container.BeforeAddItem += (s, e) => seen.Add("before add " + ((IDataHolder)e.DataItem).Filename);
            container.AfterAddItem += (s, e) => seen.Add("after add " + ((IDataHolder)e.DataItem).Filename);
            container.AfterReplaceItem += (s, e) => seen.Add("replace " + ((IDataHolder)e.DataItem).Filename + " by " + ((IDataHolder)e.NewDataItem).Filename);
            // A null DataItem stands for removing everything; ClearAllDataHolders is expected to
            // raise AfterRemoveItem that way, which gives the final "remove all" entry.
            container.AfterRemoveItem += (s, e) => seen.Add("remove " + (e.DataItem == null ? "all" : ((IDataHolder)e.DataItem).Filename));
            // For a format change, DataItem carries the new ViewDataFormat value, so setting it to
            // 2 records "format 2".
            container.AfterChangeViewDataFormat += (s, e) => seen.Add("format " + e.DataItem);
            var a = new DataVectorHolder { Filename = "a" };
            var b = new DataVectorHolder { Filename = "b" };
            var c = new DataVectorHolder { Filename = "c" };
            var d = new DataVectorHolder { Filename = "d" };

            container.AddDataHolder(a);
            container.AddDataHolder(b);
            // Adding a holder selects it alone: after adding a and then b, b is the selected
            // holder and the only entry in SelectedDataHolders.
            Assert.Same(b, container.SelectedDataHolder);
            Assert.Single(container.SelectedDataHolders);

            container.AddDataHolder(new List<IDataHolder> { c, d });
            container.SelectAllDataHolders();
            // Selecting all covers all four holders, those from the single adds and those from the
            // list add alike.
            Assert.Equal(4, container.SelectedDataHolders.Count);
            container.DeSelectAllDataHolders();
            Assert.Null(container.SelectedDataHolder);
            container.SelectedDataHolder = c;
            Assert.Same(c, container.SelectedDataHolder);

            container.ReplaceDataHolder(b, new DataVectorHolder { Filename = "b2" });
            container.RemoveDataHolder(a);
            container.RemoveDataHolder(new List<IDataHolder> { c });
            // b2 comes before d, so the replacement took b's position instead of going to the end.
            // With a and c removed, an appended b2 would have followed d.
            Assert.Equal(new[] { "b2", "d" }, Names(container.DataHolders));

            container.ViewDataFormat = 2;
            container.ClearAllDataHolders();
            Assert.Empty(container.DataHolders);
            Assert.Equal(new[] { "before add a", "after add a", "before add b", "after add b",
                "replace b by b2", "remove a", "format 2", "remove all" }, seen);
        }

        /// <summary>
        /// A vetoing before-handler, or a holder the container never had, must leave the list, the
        /// selection and ViewDataFormat untouched and raise no after-event.
        /// </summary>
        [Fact]
        public void VetoedChangesAndAbsentHoldersLeaveTheContainerAlone()
        {
            var container = new BaseDataContainer();
            var kept = new DataVectorHolder { Filename = "kept" };
            container.AddDataHolder(kept);
            int afterEvents = 0;
            // The handlers are attached after kept was added, so that add is not counted; any
            // later after-event makes afterEvents nonzero.
            container.AfterAddItem += (s, e) => afterEvents++;
            container.AfterRemoveItem += (s, e) => afterEvents++;
            container.AfterRemoveItems += (s, e) => afterEvents++;
            container.BeforeAddItem += (s, e) => e.AllowChange = false;
            container.BeforeChangeViewDataFormat += (s, e) => e.AllowChange = false;

            container.AddDataHolder(new DataVectorHolder { Filename = "vetoed" });
            // A holder that was never added is removed both singly and inside a list; neither call
            // may change the list or raise an after-event.
            container.RemoveDataHolder(new DataVectorHolder { Filename = "absent" });
            container.RemoveDataHolder(new List<IDataHolder> { new DataVectorHolder() });
            container.ViewDataFormat = 5;

            Assert.Equal(new[] { "kept" }, Names(container.DataHolders));
            // kept stays selected: neither the vetoed add nor the failed removes change the
            // selection.
            Assert.Equal(DataSelectType.SelectedByUser, kept.SelectState);
            // The vetoed change leaves ViewDataFormat at 0, its starting value.
            Assert.Equal(0, container.ViewDataFormat);
            Assert.Equal(0, afterEvents);
        }

        /// <summary>
        /// Compares the three ways of copying a holder (CloneTo, Clone and CopyTo) field by field,
        /// including Data, which must be a new Payload with the same text.
        /// </summary>
        [Fact]
        public void DataVectorHolderCopiesAreDeepAndComplete()
        {
            var source = new DataVectorHolder { Data = new Payload { Text = "x" }, Filename = "f.txt", Index = 3,
                ToolTip = "tip", Library = true, SelectState = DataSelectType.SelectedByUser };
            source.Attributes.Add("unit", "mm");

            IDataHolder cloned;
            source.CloneTo(out cloned);
            var copy = (DataVectorHolder)source.Clone();
            var target = new DataVectorHolder();
            // target starts with a "stale" attribute, yet only "unit" is expected afterwards. So
            // CopyTo replaces the attribute set instead of merging into it.
            target.Attributes.Add("stale", 1);
            source.CopyTo(target);

            foreach (IDataHolder h in new[] { cloned, copy, target })
            {
                Assert.NotSame(source.Data, h.Data);
                Assert.Equal("x", ((Payload)h.Data).Text);
                Assert.Equal("f.txt", h.Filename);
                Assert.Equal(3, h.Index);
                Assert.Equal("tip", h.ToolTip);
                Assert.True(h.Library);
                Assert.Equal(DataSelectType.SelectedByUser, h.SelectState);
                // DateTime is never set on source, so this only checks that whatever value it
                // holds is carried over.
                Assert.Equal(source.DateTime, h.DateTime);
                Assert.Equal(new[] { "unit" }, h.Attributes.Keys);
            }
        }

        /// <summary>
        /// Records each AttributeChange as kind, key and value, to show what each dictionary
        /// operation reports.
        /// </summary>
        [Fact]
        public void AttributeHolderReportsEachChange()
        {
            var holder = new NorleriaAttributeHolder();
            var seen = new List<string>();
            holder.AttributeChange += (s, e) => seen.Add(e.TypeOfChange + " " + e.Key + "=" + e.Value);

            holder.Add("a", 1);
            holder["a"] = 2;
            holder.Add(new KeyValuePair<string, object>("b", 3));
            object value;
            Assert.True(holder.TryGetValue("a", out value));
            Assert.Equal(2, value);
            Assert.True(holder.Remove("a"));
            holder.Clear();

            // Setting an existing key through the indexer is reported as an Add with the new
            // value. Clear reports a single Remove with no key and no value, even though b was
            // still present.
            Assert.Equal(new[] { "Add a=1", "Add a=2", "Add b=3", "Remove a=2", "Remove =" }, seen);
            Assert.Empty(holder);
        }

        /// <summary>
        /// A failed lookup, the removal of an absent key and a duplicate Add must raise no event
        /// and must keep the stored value.
        /// </summary>
        [Fact]
        public void AttributeHolderRefusesUnknownKeysWithoutEvents()
        {
            var holder = new NorleriaAttributeHolder();
            holder.Add("a", 1);
            int events = 0;
            holder.AttributeChange += (s, e) => events++;

            object value;
            Assert.False(holder.Remove("missing"));
            Assert.False(holder.TryGetValue("missing", out value));
            Assert.Null(value);
            // A duplicate key throws ArgumentException and the first value, 1, stays in place.
            Assert.Throws<System.ArgumentException>(() => holder.Add("a", 2));
            Assert.Equal(0, events);
            Assert.Equal(1, holder["a"]);
        }

        /// <summary>
        /// Logs each notification with its change type, its index and the list's Count at that
        /// moment, so the test can check whether the list changes between the before and the after
        /// call.
        /// </summary>
        [Fact]
        public void ListWithEventsRaisesBeforeAndAfterEachChange()
        {
            var list = new ListWithEvents<string>();
            var seen = new List<string>();
            list.OnBeforeListChangedHandler += (l, t, i) => seen.Add("before " + t + " " + i + " count " + ((ListWithEvents<string>)l).Count);
            list.OnAfterListChangedHandler += (l, t, i) => seen.Add("after " + t + " " + i + " count " + ((ListWithEvents<string>)l).Count);

            list.Add("a");
            list.Insert(0, "b");
            list[1] = "c";
            list.Remove("b");
            list.RemoveAt(0);
            list.Add("d");
            list.Clear();

            // Count shows that before-handlers run ahead of each change and after-handlers after
            // it. Add and Clear report index -1, while Insert and the indexer report their index.
            // Remove("b") reports 0, the position where b was found.
            Assert.Equal(new[] {
                "before Add -1 count 0", "after Add -1 count 1",
                "before Insert 0 count 1", "after Insert 0 count 2",
                "before AtIndexChange 1 count 2", "after AtIndexChange 1 count 2",
                "before Remove 0 count 2", "after Remove 0 count 1",
                "before Remove 0 count 1", "after Remove 0 count 0",
                "before Add -1 count 0", "after Add -1 count 1",
                "before Clear -1 count 1", "after Clear -1 count 0" }, seen);
        }

        /// <summary>
        /// CompareTo returns 0 only for the same values in the same order, and 1 for any other
        /// list: swapped, shorter, or a plain List&lt;int&gt; holding equal values.
        /// </summary>
        [Fact]
        public void ListWithEventsComparesByPositionAndValue()
        {
            var left = new ListWithEvents<int> { 1, 2 };
            var same = new ListWithEvents<int> { 1, 2 };
            var swapped = new ListWithEvents<int> { 2, 1 };
            var shorter = new ListWithEvents<int> { 1 };

            Assert.Equal(0, left.CompareTo(same));
            Assert.Equal(1, left.CompareTo(swapped));
            Assert.Equal(1, left.CompareTo(shorter));
            Assert.Equal(1, left.CompareTo(new List<int> { 1, 2 }));
        }

        /// <summary>
        /// Collects each holder's Filename in enumeration order, so the result can be compared with
        /// an array through Assert.Equal.
        /// </summary>
        private static string[] Names(IEnumerable<IDataHolder> holders)
        {
            var names = new List<string>();
            foreach (IDataHolder h in holders) names.Add(h.Filename);
            return names.ToArray();
        }
    }
}
