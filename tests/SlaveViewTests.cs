/*
 * Checks how SlaveView rates a follower. Label and StateJp fall back when no status was parsed.
 * Level is decided by the monitor state first and then by the parsed state code. The notified
 * flags raise some warnings to critical, or quiet them to ok.
 */
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class SlaveViewTests
    {
        static SlaveView View(string state, string stateRecord)
        {
            // A null record gives a view with no Info, like a follower whose block could not be
            // read.
            SlaveInfo si = stateRecord == null ? null : SlaveInfo.Parse("SLV,1|TIME,5|ID,123,77,X,1,MT4,0|STATE," + stateRecord + "|<END>");
            return new SlaveView { Name = "shm", State = state, Info = si };
        }

        [Fact]
        public void RatesAParsedFollower()
        {
            SlaveView v = View("ok", "0,");
            Assert.Equal("スレーブ 123 / magic 77 (MT4)", v.Label);
            Assert.Equal("正常", v.StateJp);
            Assert.Equal("ok", v.Level);
        }

        [Fact]
        public void LabelAndStateJpFallBack()
        {
            Assert.Equal("shm", View("missing", null).Label);
            Assert.Equal("スレーブ停止", View("missing", "0,").StateJp);
            // Without Info, StateJp shows "-". With Info, it uses the text from the STATE record.
            Assert.Equal("-", View("ok", null).StateJp);
            Assert.Equal("止まり気味", View("ok", "3,止まり気味").StateJp);
        }

        /// <summary>
        /// A stale state is a warning until notified, then critical. Code 8 is a warning unless
        /// quieted out of hours. Code 6 with the unreadable-map text is a warning until notified,
        /// then critical.
        /// </summary>
        [Theory]
        [InlineData("missing", "0,", false, "critical")]
        [InlineData("stale", "0,", false, "warn")]
        [InlineData("stale", "0,", true, "critical")]
        [InlineData("deinit", "0,", false, "warn")]
        [InlineData("waiting", "0,", false, "unknown")]
        [InlineData("ok", null, false, "unknown")]
        [InlineData("ok", "8,時間外", true, "ok")]
        [InlineData("ok", "8,時間外", false, "warn")]
        [InlineData("ok", "6,対応表が読めません", false, "warn")]
        [InlineData("ok", "6,対応表が読めません", true, "critical")]
        [InlineData("ok", "6,other", false, "critical")]
        [InlineData("ok", "7,", false, "critical")]
        [InlineData("ok", "3,", false, "warn")]
        public void Level_FollowsStateThenCode(string state, string stateRecord, bool notified, string level)
        {
            SlaveView v = View(state, stateRecord);
            // The three flags are set together, so each row covers the one flag its case reads.
            v.StaleNotified = v.QuietOutOfHours = v.MapReadNotified = notified;
            Assert.Equal(level, v.Level);
        }
    }
}
