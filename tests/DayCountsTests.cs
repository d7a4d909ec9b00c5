/*
 * Checks how DayCounts turns a follower's running totals into counts for one day. The first feed
 * only sets a baseline, and later feeds count the rise above it. A counter that falls is read as a
 * restart. A new day resets the counts only when some counter moves. Text adds a start-time tag or
 * an old-day tag.
 */
using System;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class DayCountsTests
    {
        static readonly DateTime Day = new DateTime(2026, 12, 16);

        [Fact]
        public void Feed_CountsFromTheBaselineAndTextShowsTheStart()
        {
            DayCounts dc = new DayCounts();
            // The 5 opens done before monitoring began are part of the baseline, so the count
            // starts at 0.
            dc.Feed(5, 3, 1, 0, Day.AddHours(9).AddMinutes(30));
            Assert.Equal(0, dc.Open);

            dc.Feed(8, 4, 1, 2, Day.AddHours(10));
            // The totals rise from 5,3,1,0 to 8,4,1,2, which gives 3,1,0,2. Monitoring began at
            // 09:30, so the text names that start time.
            Assert.Equal("コピー 3・決済 1・見送り 0・エラー 2（監視を始めた 09:30 から）", dc.Text(Day.AddHours(10)));
        }

        [Fact]
        public void Feed_CounterRestartCountsFromTheNewNumber()
        {
            DayCounts dc = new DayCounts();
            dc.Feed(8, 0, 0, 0, Day);
            // The open total falls from 8 to 2, so the new number, 2, is counted whole instead of
            // the difference of -6.
            dc.Feed(2, 0, 0, 0, Day.AddSeconds(30));
            Assert.Equal(2, dc.Open);
            // 00:00:30に始めた分には開始時刻を付けない
            Assert.Equal("コピー 2・決済 0・見送り 0・エラー 0", dc.Text(Day.AddHours(1)));
        }

        [Fact]
        public void Feed_NewDayResetsOnlyOnActivityAndTextTagsOldDays()
        {
            DayCounts dc = new DayCounts();
            dc.Feed(0, 0, 0, 0, Day.AddHours(12));
            dc.Feed(1, 0, 0, 0, Day.AddHours(13));
            // On the next day the totals are still 1,0,0,0, so nothing moved and Day keeps the old
            // day.
            dc.Feed(1, 0, 0, 0, Day.AddDays(1).AddHours(1));
            Assert.Equal(Day, dc.Day);
            Assert.Equal("コピー 1・決済 0・見送り 0・エラー 0（前日分）", dc.Text(Day.AddDays(1)));
            // One day later the text is tagged as the previous day's counts. Three days later it
            // is tagged with the date.
            Assert.Equal("コピー 1・決済 0・見送り 0・エラー 0（12/16 分）", dc.Text(Day.AddDays(3)));

            // The close total moves, so the day resets: the old totals become the baseline and
            // From is cleared.
            dc.Feed(1, 1, 0, 0, Day.AddDays(1).AddHours(2));
            Assert.Equal(Day.AddDays(1), dc.Day);
            Assert.Null(dc.From);
            Assert.Equal("コピー 0・決済 1・見送り 0・エラー 0", dc.Text(Day.AddDays(1).AddHours(3)));
        }
    }
}
