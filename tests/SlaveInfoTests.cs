/*
 * Checks SlaveInfo.Parse, which reads a status block of pipe-separated records. Each record is a
 * tag followed by comma-separated fields. A block must open with SLV, carry a nonzero numeric TIME
 * and end with <END>, or Parse gives null. The tests also check the flags worked out from the
 * records: PositionsComplete, Linkable and MapUnreadable.
 */
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class SlaveInfoTests
    {
        /// <summary>
        /// The block holds one of each record tag. It also holds three edge cases: a blank VIRTL
        /// entry, a padded currency, and a second SKPL record with too few fields.
        /// </summary>
        const string Block = "SLV,1|TIME,1700000000|ID,12345,77,EURUSD,1.2,MT5,1|STATE,6,対応表が読めません"
            + "|MASTER,999,1,2|POS,2,2|PL,10.5,-3.25,100,200, JPY|CNT,5,3,1,0,2,1,4|ERR,e1|SKIP,s1|VIRT,v1"
            + "|VIRTL,T1, ,T2|WARN,w1|SKPL,k1,v1|SKPL,short"
            + "|CLSL,501,buy,EURUSD,0.1,1.1,1.2,1700000100,401,12.5,-0.5,-0.7"
            + "|POSL,601,sell,USDJPY,0.2,150.1,151,149,3600,402|POSL,602,buy,EURUSD,0.1,1.1,0,0,60,403|<END>";

        [Fact]
        public void Parse_ReadsEveryRecordTag()
        {
            SlaveInfo si = SlaveInfo.Parse(Block);

            Assert.Equal(1700000000, si.Time);
            Assert.Equal(new[] { "12345", "77", "EURUSD", "1.2", "MT5" }, new[] { si.Login, si.Magic, si.Symbol, si.Version, si.Platform });
            // The last ID field, 1, marks a demo account.
            Assert.True(si.Demo);
            Assert.Equal(6, si.Code);
            Assert.False(si.Deinit);
            Assert.Equal("999", si.MasterAccount);
            Assert.True(si.MasterAlive);
            Assert.Equal(2, si.MasterPos);
            Assert.Equal(2, si.ActiveMap);
            Assert.Equal(new[] { 10.5, -3.25, 100, 200 }, new[] { si.Realized, si.Floating, si.LossLimit, si.ProfitLimit });
            Assert.Equal("JPY", si.Currency);
            Assert.Equal(new[] { 5, 3, 1, 0, 2, 1, 4 }, new[] { si.CntOpen, si.CntClose, si.CntSkip, si.CntError, si.CntSelfStall, si.CntVirtual, si.CntWarn });
            Assert.Equal(new[] { "e1", "s1", "v1", "w1" }, new[] { si.LastError, si.SkipText, si.VirtualText, si.WarnText });
            // The blank middle VIRTL entry is dropped.
            Assert.Equal(new[] { "T1", "T2" }, si.VirtualTickets);
            // Only the first SKPL record is kept, because the second has a single field.
            Assert.Equal("k1", Assert.Single(si.Skips).Key);

            ShmClose cl = Assert.Single(si.Closes);
            Assert.Equal("501", cl.Ticket);
            Assert.Equal("401", cl.RefTicket);
            Assert.Equal(1.2, cl.ClosePrice);
            Assert.Equal(1700000100, cl.CloseTime);
            // CLSL fields run ticket, side, symbol, lots, open and close price, close time, ref
            // ticket, then the money fields.
            Assert.Equal(new[] { 12.5, -0.5, -0.7 }, new[] { cl.Profit, cl.Swap, cl.Commission });

            Assert.Equal(2, si.Positions.Count);
            Assert.Equal("402", si.Positions[0].MasterTicket);
            Assert.Equal(3600, si.Positions[0].AgeSeconds);
            Assert.Equal(149, si.Positions[0].Tp);
            // Two POSL rows came in, so the position list counts as complete.
            Assert.True(si.PositionsComplete);
            // Every row carries a master ticket, so the positions can be linked.
            Assert.True(si.Linkable);
            // Code 6 marks the map as unreadable only together with this exact text.
            Assert.True(si.MapUnreadable);
        }

        /// <summary>
        /// The rejected cases are null, a block without SLV, a block without &lt;END&gt;, a TIME of
        /// 0 and a TIME that is not a number.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("TIME,1700000000|<END>")]
        [InlineData("SLV,1|TIME,1700000000|ID,1,2")]
        [InlineData("SLV,1|TIME,0|ID,1,2|<END>")]
        [InlineData("SLV,1|TIME,abc|<END>")]
        public void Parse_GivesNullForTextThatIsNotAWholeBlock(string text)
        {
            Assert.Null(SlaveInfo.Parse(text));
        }

        [Fact]
        public void Parse_DeinitKeepsCodeAndMapCheckNeedsItsText()
        {
            SlaveInfo si = SlaveInfo.Parse("SLV,1|TIME,5|STATE,DEINIT,3|<END>");
            Assert.True(si.Deinit);
            Assert.Equal(3, si.DeinitReason);
            // For a DEINIT state, the next field is the reason and Code stays -1.
            Assert.Equal(-1, si.Code);

            Assert.False(SlaveInfo.Parse("SLV,1|TIME,5|STATE,6,other|<END>").MapUnreadable);
        }

        [Fact]
        public void Parse_ClslNeedsEightFieldsAndMissingMoneyReadsZero()
        {
            // The first CLSL record stops before the close time and is dropped. In the second, the
            // ref ticket is empty, the profit is garbled and the swap and commission are absent,
            // so all three money fields read 0.
            SlaveInfo si = SlaveInfo.Parse("SLV,1|TIME,5|CLSL,1,buy,X,0.1,1,2|CLSL,2,buy,X,0.1,1,2,9,,x|<END>");
            ShmClose cl = Assert.Single(si.Closes);
            Assert.Equal("2", cl.Ticket);
            Assert.Equal("", cl.RefTicket);
            Assert.Equal(new[] { 0.0, 0, 0 }, new[] { cl.Profit, cl.Swap, cl.Commission });
        }

        [Fact]
        public void Linkable_FailsOnEmptyMasterTicketOrMissingRows()
        {
            // The short second POSL row still counts toward completeness. Its master ticket is
            // empty, though, so the positions can't be linked.
            SlaveInfo gap = SlaveInfo.Parse("SLV,1|TIME,5|POS,2,1|POSL,1,buy,X,0.1,1,0,0,5,9|POSL,2,buy,X|<END>");
            Assert.True(gap.PositionsComplete);
            Assert.False(gap.Linkable);

            SlaveInfo none = SlaveInfo.Parse("SLV,1|TIME,5|POS,1,1|<END>");
            Assert.False(none.PositionsComplete);
            Assert.False(none.Linkable);
            // A block with no positions and no rows is linkable, because there is nothing to link.
            Assert.True(SlaveInfo.Parse("SLV,1|TIME,5|POS,0,0|<END>").Linkable);
        }
    }
}
