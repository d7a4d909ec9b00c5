/*
 * Example: reads follower status blocks from a file, one block to a line, and prints the rated
 * dashboard line and the day's counts for each.
 */
using System;
using System.IO;
using CopyTradeMonitor;

class Program
{
    static void Main(string[] args)
    {
        DayCounts day = new DayCounts();
        foreach (string line in File.ReadLines(args[0]))
        {
            SlaveInfo si = SlaveInfo.Parse(line);
            if (si == null)
            {
                Console.WriteLine("skipped: not a status block");
                continue;
            }
            SlaveView v = new SlaveView { Name = ShmDiscovery.SlavePrefix + si.Login + "_" + si.Magic, State = "ok", Info = si };
            Console.WriteLine(v.Label + " | " + v.StateJp + " | " + v.Level);
            DateTime now = DateTime.Now;
            day.Feed(si.CntOpen, si.CntClose, si.CntSkip, si.CntError, now);
            Console.WriteLine("  " + day.Text(now));
        }
    }
}
