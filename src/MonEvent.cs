/*
 * One event a monitor raises, such as a follower going missing or coming back.
 */
namespace CopyTradeMonitor
{
    /// <summary>
    /// 通知する出来事1件。Keyは同じ出来事を見分けるための名前。
    /// </summary>
    public class MonEvent
    {
        public Level Level;
        public string Key, Title, Body;

        public static MonEvent Make(Level level, string key, string title, string body)
        {
            return new MonEvent { Level = level, Key = key, Title = title, Body = body };
        }
    }
}
