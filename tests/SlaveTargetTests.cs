/*
 * Checks SlaveTarget. A target written as an account, or as account_magic, is matched against
 * shared-memory mapping names. Seen and not-seen samples become one missing event and one back
 * event, and both are held back while a grace setting applies.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class SlaveTargetTests
    {
        [Fact]
        public void Matches_AccountAloneTakesAnyMagic()
        {
            string p = ShmDiscovery.SlavePrefix;
            Assert.True(SlaveTarget.Matches("123", p + "123"));
            Assert.True(SlaveTarget.Matches("123", p + "123_77"));
            // The account alone matches with or without a magic, but not a longer account that
            // starts with the same digits. A name without the prefix never matches.
            Assert.False(SlaveTarget.Matches("123", p + "1234_5"));
            Assert.False(SlaveTarget.Matches("123", "123"));
            Assert.True(SlaveTarget.Matches("123_77", p + "123_77"));
            Assert.False(SlaveTarget.Matches("123_77", p + "123_78"));
        }

        [Fact]
        public void Sample_RaisesOneMissingThenOneBack()
        {
            // MissingHold 0 lets the first unseen sample raise the missing event at once.
            SlaveTarget t = new SlaveTarget("123_77") { MissingHold = 0 };
            Assert.Empty(t.Sample(true));
            Assert.Equal("ok", t.State);

            MonEvent miss = Assert.Single(t.Sample(false));
            Assert.Equal(Level.Critical, miss.Level);
            Assert.Equal("slave-missing-123_77", miss.Key);
            Assert.Contains("口座 123 magic 77", miss.Title);
            Assert.Equal("missing", t.State);
            // A repeated miss raises nothing new.
            Assert.Empty(t.Sample(false));

            t.Ack();
            Assert.True(t.Acked);
            List<MonEvent> back = t.Sample(true);
            Assert.Equal(Level.Ok, Assert.Single(back).Level);
            Assert.Equal("slave-back-123_77", back[0].Key);
            // The back event clears an earlier Ack.
            Assert.False(t.Acked);
            Assert.Empty(t.Sample(true));
        }

        [Fact]
        public void Sample_HoldsBackWithinGraceAndBeforeFirstSight()
        {
            SlaveTarget t = new SlaveTarget("123");
            t.Sample(true);
            // With the default hold, a single miss stays waiting, and Ack has no effect while
            // waiting.
            Assert.Empty(t.Sample(false));
            Assert.Equal("waiting", t.State);
            t.Ack();
            Assert.False(t.Acked);

            // This target has never been seen, and HoldMissingUntil lies in the future. A miss
            // then stays waiting even with a zero hold.
            SlaveTarget fresh = new SlaveTarget("123") { MissingHold = 0, HoldMissingUntil = DateTime.Now.AddHours(1) };
            Assert.Empty(fresh.Sample(false));
            Assert.Equal("waiting", fresh.State);
        }
    }
}
