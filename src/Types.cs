/*
 * Holds static name-keyed count tables, an ordered severity scale and a copyable per-process value
 * record.
 */
using System.Collections.Generic;

internal class CounterRegistry
{
    internal static Dictionary<string, int> CountsByName;
    internal static Dictionary<string, int> SecondaryCountsByName;
}

namespace CopyTradeMonitor
{
    /// <summary>
    /// Default values run 0 to 3, so numeric comparison ranks Critical above Info.
    /// </summary>
    public enum Level
    {
        Info,
        Ok,
        Warn,
        Critical
    }

    public struct ProcRaw
    {
        public string Name;
        public long Create;
        public long Cpu;
        public long Ws;
    }
}
