/*
 * Tests two things: the shared defect and bookmark providers, and the settings types for roll
 * direction and lane arrangement. The provider test class calls the non-public RegisterPresenter
 * in its constructor and UnregisterPresenter in Dispose, so each test records every NotifyAction
 * and reverse-direction flag the providers send back. Non-public members are reached through small
 * reflection helpers. The settings tests check that the explicit operators and TypeConverters turn
 * strings and integers into shared instances and reject unknown values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using TubeWpfControls;
using TubeWpfControls.RollMap;
using Xunit;

namespace Tests
{
    // The two providers are singletons fed by 008; a presenter registers as the roll map control and the scroll-bar adorner do.
    public class TubeWpfControlsProvidersTests : IDisposable, nqIDefectsPresenter, nqIDefectBookmarksPresenter
    {
        /// <summary>
        /// Flags used to reach the providers' non-public instance members.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly nqDefectsProvider defects = nqDefectsProvider.Instance;
        readonly nqDefectBookmarksProvider bookmarks = nqDefectBookmarksProvider.Instance;
        /// <summary>
        /// Arguments received through NotifyUpdate(NotifyAction), in arrival order, because tests
        /// compare the whole sequence.
        /// </summary>
        readonly List<NotifyAction> actions = new List<NotifyAction>();
        readonly List<bool> reverseFlags = new List<bool>();

        public void NotifyUpdate(NotifyAction aNotifyAction) { actions.Add(aNotifyAction); }
        public void NotifyUpdate(bool aReverseDirection) { reverseFlags.Add(aReverseDirection); }

        /// <summary>
        /// GetMethod returns null for a missing name, so a renamed member fails here with
        /// NullReferenceException.
        /// </summary>
        static object Call(object o, string method, object arg) { return o.GetType().GetMethod(method, Hidden).Invoke(o, new[] { arg }); }
        static T Get<T>(object o, string name)
        {
            // Falls back to a field of the same name when no such property exists.
            var p = o.GetType().GetProperty(name, Hidden);
            return (T)(p != null ? p.GetValue(o, null) : o.GetType().GetField(name, Hidden).GetValue(o));
        }

        public TubeWpfControlsProvidersTests()
        {
            // Both singletons outlive each test, so they are emptied before registering and the
            // counts start from zero.
            bookmarks.Clear();
            defects.Clear();
            Call(defects, "RegisterPresenter", this);
            Call(bookmarks, "RegisterPresenter", this);
        }

        public void Dispose()
        {
            Call(defects, "UnregisterPresenter", this);
            Call(bookmarks, "UnregisterPresenter", this);
        }

        [Fact]
        public void DefectsProvider_StoresCurrentDefectPerLaneWithBookmarkAndLastPosition()
        {
            // Two steps bring Position to 2. The defect for lane 3 lands in Defects[2] at position
            // 2, which shows that lanes are 1-based and the current position is used, not the
            // storage index.
            defects.rmwNextMax(false);
            defects.rmwNextMax(false);
            defects.rmwAddCurrentDefect(3, 42);

            nqLaneError stored = Assert.Single(defects.Defects[2]);
            Assert.Equal(2.0, stored.DefectPosition);
            Assert.Equal(42, stored.StorageIndex);
            Assert.Equal(new[] { 2, 42 }, new[] { defects._lastLaneNumber, defects._lastStorageIndex });
            Assert.Equal(2.0, defects._lastDefectPosition);
            Assert.Equal(new[] { 2.0 }, Get<List<double>>(bookmarks, "RedCollection"));
            // The rmwNextMax(false) calls send nothing. Only adding the current defect raises
            // Invalidate.
            Assert.Equal(new[] { NotifyAction.Invalidate }, actions.ToArray());
        }

        [Fact]
        public void DefectsProvider_NextMaxMovesPositionAndMaximumAndRedrawsEveryFifthCall()
        {
            // Ten unit steps take Position and Maximum to 10, but UpdateMaximum is sent only
            // twice, once per fifth call.
            for (int i = 0; i < 10; i++)
                defects.rmwNextMax(true);
            Assert.Equal(10.0, defects.Position);
            Assert.Equal(10.0, Get<double>(defects, "Maximum"));
            Assert.Equal(2, actions.FindAll(a => a == NotifyAction.UpdateMaximum).Count);

            actions.Clear();
            // A step of 5 moves from 10 to 15 in one call and still sends UpdateMaximum at once.
            defects.rmwNextMax(true, 5);
            Assert.Equal(15.0, defects.Position);
            Assert.Equal(new[] { NotifyAction.UpdateMaximum }, actions.ToArray());
        }

        [Fact]
        public void DefectsProvider_DefectsAtRepeatAndTrackEventsAreClearedWithPauseAndResume()
        {
            // rmwAddDefect uses the given value 7 as the position, and both repeats stay in lane
            // 1. _lastStorageIndex stays -1 because this is not a current defect.
            defects.rmwAddDefect(1, 7);
            defects.rmwAddDefect(1, 7);
            defects.rmwAddTrackEvent(2, 9);
            Assert.Equal(7.0, defects.Defects[0][1].DefectPosition);
            Assert.Equal(-1, defects._lastStorageIndex);
            Assert.Equal(9.0, Assert.Single(defects.TrackEvents[1]).DefectPosition);
            Assert.Equal(new[] { 7.0, 9.0 }, Get<List<double>>(bookmarks, "RedCollection"));

            actions.Clear();
            defects.rmwNextMax(false);
            // Clear resets lanes, track events, Position and the last lane and index, bracketed by
            // PauseBackgroundWorker and ResumeBackgroundWorker.
            defects.Clear();
            Assert.All(defects.Defects, lane => Assert.Empty(lane));
            Assert.All(defects.TrackEvents, track => Assert.Empty(track));
            Assert.Equal(0.0, defects.Position);
            Assert.Equal(new[] { -1, -1 }, new[] { defects._lastLaneNumber, defects._lastStorageIndex });
            Assert.Equal(new[] { NotifyAction.PauseBackgroundWorker, NotifyAction.ResumeBackgroundWorker }, actions.ToArray());
        }

        [Fact]
        public void BookmarksProvider_InspectionOffOnRangesReferencesAndMirroring()
        {
            // The list is read once and checked after later calls, including Clear, so the
            // provider must keep changing this same instance.
            List<OffOn> offOn = Get<List<OffOn>>(bookmarks, "OffOnCollection");
            bookmarks.AddNewInspectionOnBookmark(5);
            bookmarks.AddNewInspectionOffBookmark(10);
            // Inspection is off from 0 until On at 5, then off again from 10 with no end, shown as
            // double.MaxValue.
            Assert.Equal(new[] { 0.0, 5.0, 10.0, double.MaxValue }, new[] { offOn[0].Off, offOn[0].On, offOn[1].Off, offOn[1].On });
            bookmarks.AddNewInspectionOffBookmark(12);
            // A second Off at 12 closes the open range at 12 - 1 = 11.
            Assert.Equal(11.0, offOn[1].On);
            bookmarks.AddNewReferenceBookmark(3);
            Assert.Equal(new[] { 3.0 }, Get<List<double>>(bookmarks, "BlueCollection"));

            bookmarks.GetType().GetProperty("ReverseDirection", Hidden).SetValue(bookmarks, true, null);
            bookmarks.GetType().GetProperty("ReverseDirection", Hidden).SetValue(bookmarks, true, null);
            // The four bookmark additions each reported false and the first switch to true
            // reported true. Setting the same value again sent nothing.
            Assert.Equal(new[] { false, false, false, false, true }, reverseFlags);
            // Restores the direction so the shared singleton does not carry reverse into later
            // tests.
            bookmarks.GetType().GetProperty("ReverseDirection", Hidden).SetValue(bookmarks, false, null);

            bookmarks.Clear();
            Assert.Empty(Get<List<double>>(bookmarks, "BlueCollection"));
            Assert.Equal(double.MaxValue, Assert.Single(offOn).On);
        }
    }

    public class TubeWpfControlsSettingsTests
    {
        [Fact]
        public void RollDirectionAndLaneArrangement_RoundTripThroughSettingsStrings()
        {
            // Parsing ignores case and spaces. Blank text gives Default, null gives LeftRight, and
            // unknown text or the integer -1 throws InvalidCastException.
            var direction = (RollDirection)"Right to left";
            Assert.Same(RollDirection.RightLeft, direction);
            Assert.Equal("RightToLeft", (string)direction);
            Assert.Same(direction, (RollDirection)(string)direction);
            Assert.Same(LaneArrangement.DownUp, (LaneArrangement)"downtoup");
            Assert.Same(LaneArrangement.Default, (LaneArrangement)" ");
            Assert.Same(RollDirection.LeftRight, (RollDirection)(string)null);
            Assert.Same(LaneArrangement.DownUp, (LaneArrangement)1);
            Assert.Throws<InvalidCastException>(() => (RollDirection)"Up");
            Assert.Throws<InvalidCastException>(() => (LaneArrangement)(-1));
        }

        [Fact]
        public void Converters_NamedByTypeConverterConvertThroughTheOperators()
        {
            // TypeDescriptor finds these converters, which accept strings and integers. A double
            // is refused with NotSupportedException, while the integer 2 gets past the converter
            // and fails in the operator with InvalidCastException.
            TypeConverter lanes = TypeDescriptor.GetConverter(typeof(LaneArrangement));
            TypeConverter directions = TypeDescriptor.GetConverter(typeof(RollDirection));
            Assert.Same(LaneArrangement.DownUp, lanes.ConvertFrom("Down to Up"));
            Assert.Same(RollDirection.RightLeft, directions.ConvertFrom(1));
            Assert.Equal("UpToDown", lanes.ConvertToString(LaneArrangement.UpDown));
            Assert.Same(RollDirection.LeftRight, directions.ConvertFromString(directions.ConvertToString(RollDirection.LeftRight)));
            Assert.False(directions.CanConvertFrom(typeof(double)));
            Assert.Throws<NotSupportedException>(() => lanes.ConvertFrom(1.0));
            Assert.Throws<InvalidCastException>(() => directions.ConvertFrom(2));
        }
    }
}
