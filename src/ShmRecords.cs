/*
 * The rows of a follower's status block lists (POSL positions, CLSL closes), the reader of a close
 * record's money fields, and the shared-memory mapping name prefix of a follower.
 */
namespace CopyTradeMonitor
{
    /// <summary>
    /// スレーブが持つポジション1件(POSL行)。
    /// </summary>
    public class ShmPosition
    {
        public string Ticket = "", Type = "", Symbol = "", MasterTicket = "";
        public double Volume, Price, Sl, Tp;
        public long AgeSeconds;
    }

    /// <summary>
    /// スレーブが決済したポジション1件(CLSL行)。
    /// </summary>
    public class ShmClose
    {
        public string Ticket = "", Side = "", Symbol = "", RefTicket = "";
        public double Lots, OpenPrice, ClosePrice;
        public long CloseTime;
        public double Profit, Swap, Commission;
    }

    public static class ShmReader
    {
        /// <summary>
        /// Reads profit, swap and commission, in that order, from f[from] on. A missing or garbled
        /// field gives 0.
        /// </summary>
        public static void ReadMoney(ShmClose cl, string[] f, int from)
        {
            cl.Profit = SlaveInfo.D(SlaveInfo.At(f, from));
            cl.Swap = SlaveInfo.D(SlaveInfo.At(f, from + 1));
            cl.Commission = SlaveInfo.D(SlaveInfo.At(f, from + 2));
        }
    }

    public static class ShmDiscovery
    {
        /// <summary>
        /// スレーブSHMのマッピング名の先頭。続きは 口座 または 口座_magic。
        /// </summary>
        public const string SlavePrefix = "CopyTradeSlave_";
    }
}
