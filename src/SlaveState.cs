/*
 * Turns a follower's status block into a SlaveInfo, builds the day's counts from the follower's
 * running counters, and rates each follower for display. SlaveInfo.Parse reads one block of text.
 * Its CNT values are the kind DayCounts.Feed takes as cumulative totals. SlaveView wraps a parsed
 * SlaveInfo with a detection state and derives the Japanese label and the severity from both.
 * SlaveTarget is separate: each Sample call gets only whether a block name accepted by Matches was
 * present, moves its own state between waiting, ok and missing, and returns the missing or back
 * events to raise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CopyTradeMonitor
{
    public static class SlaveState
    {
        /// <summary>
        /// The value type of SlaveView.ClosedByMaster. No member of it is read yet.
        /// </summary>
        public class SlaveCloseNote
        {
        }
    }

    /// <summary>
    /// 当日のスレーブ動作の件数(コピー/決済/見送り/エラー)を、スレーブが数える累計値の差分で積み上げる。
    /// </summary>
    public class DayCounts
    {
        /// <summary>
        /// One lock covers every field, so Text never sees a half-applied Feed even if the two run
        /// on different threads.
        /// </summary>
        readonly object _lk = new object();
        /// <summary>
        /// A negative _pOpen means no baseline has been taken yet. The other previous values mean
        /// nothing until the first Feed.
        /// </summary>
        int _pOpen = -1, _pClose, _pSkip, _pErr;
        public DateTime Day = DateTime.Today;
        public int Open, Close, Skip, Error;

        // 数え始めた時刻(それより前の分は数えていないので、見た目にも出す)
        public DateTime? From;

        /// <summary>
        /// For example, prev 5 and now 8 gives 3. Prev 8 and now 2 means the counter restarted, so
        /// it gives 2, not -6.
        /// </summary>
        static int Diff(int now, int prev)
        {
            // スレーブを入れ直すと番号が戻る。マイナスにして隠さないよう、戻ったらその番号から積む
            return now < prev ? now : now - prev;
        }

        public void Feed(int open, int close, int skip, int err, DateTime now)
        {
            lock (_lk)
            {
                // The first call only records a baseline and adds nothing, because totals from
                // before monitoring began cannot be told apart. From marks where counting began.
                if (_pOpen < 0)
                {
                    _pOpen = open; _pClose = close; _pSkip = skip; _pErr = err; Day = now.Date; From = now;
                    return;
                }
                int dOpen = Diff(open, _pOpen), dClose = Diff(close, _pClose);
                int dSkip = Diff(skip, _pSkip), dErr = Diff(err, _pErr);
                _pOpen = open; _pClose = close; _pSkip = skip; _pErr = err;
                // This returns before the date check, so Day only moves to a new date when
                // something actually happened. Until then Text keeps showing the last active day's
                // totals with a date label.
                if (dOpen + dClose + dSkip + dErr == 0) return;
                // On the first activity of a new date the totals restart. From is cleared because
                // the new day is counted from its start.
                if (now.Date != Day)
                {
                    Day = now.Date;
                    Open = Close = Skip = Error = 0;
                    From = null;
                }
                Open += dOpen; Close += dClose; Skip += dSkip; Error += dErr;
            }
        }

        /// <summary>
        /// If Day is yesterday, the text gets a previous-day tag. If it is older, it gets an M/d
        /// tag. On the same day, a start time is added only when counting began at 00:01 or later,
        /// so a start at 00:00:30 shows no tag.
        /// </summary>
        public string Text(DateTime now)
        {
            lock (_lk)
            {
                string s = string.Format("コピー {0}・決済 {1}・見送り {2}・エラー {3}", Open, Close, Skip, Error);
                if (Day != now.Date)
                    s += Day == now.Date.AddDays(-1) ? "（前日分）" : "（" + Day.ToString("M/d", CultureInfo.InvariantCulture) + " 分）";
                else if (From.HasValue && From.Value.Date == Day && From.Value.TimeOfDay.TotalMinutes >= 1)
                    // 監視を始める前の分はここに入らないので、数え始めた時刻を添える
                    s += "（監視を始めた " + From.Value.ToString("HH:mm", CultureInfo.InvariantCulture) + " から）";
                return s;
            }
        }
    }

    /// <summary>
    /// スレーブSHMのブロック1つ分の値。終端の&lt;END&gt;があるものだけ読む。
    /// </summary>
    public class SlaveInfo
    {
        /// <summary>
        /// Parse returns null unless this ends up positive.
        /// </summary>
        public long Time;
        public string Login = "", Magic = "", Symbol = "", Version = "", Platform = "";
        public bool Demo;
        public bool Deinit;
        public int DeinitReason;
        public int Code = -1;
        public string StateText = "";
        public string MasterAccount = "";
        public bool MasterAlive;
        public int MasterPos;
        public int SlavePos;
        public int ActiveMap;
        public double Realized, Floating, LossLimit, ProfitLimit;
        public string Currency = "";
        public int CntOpen, CntClose, CntSkip, CntError;
        // 末尾の3つはスレーブEAが数える自身の件数
        public int CntSelfStall;
        public int CntVirtual;
        public int CntWarn;
        public DateTime ReadAt;
        public string LastError = "";
        public string SkipText = "";
        public string VirtualText = "";

        public List<string> VirtualTickets = new List<string>();
        public string WarnText = "";
        public List<ShmPosition> Positions = new List<ShmPosition>();
        public List<ShmClose> Closes = new List<ShmClose>();
        public List<KeyValuePair<string, string>> Skips = new List<KeyValuePair<string, string>>();

        // Positionsの行数がポジション数に揃っているか
        public bool PositionsComplete { get { return Positions.Count == SlavePos; } }

        // マスターチケットの空いたポジションが1つでもあれば引き継がない
        public bool Linkable
        {
            get
            {
                // With no POSL rows, the block can be linked only if it also reports zero
                // positions. A block that claims positions but lists none is not linkable.
                if (Positions.Count == 0) return SlavePos == 0;
                // A single row with an empty MasterTicket blocks linking, and so does a POSL row
                // that is too short to reach that field.
                foreach (var p in Positions) if (p.MasterTicket.Length == 0) return false;
                return true;
            }
        }

        // コード6のうち、対応表が読めないことによるもの
        public bool MapUnreadable { get { return Code == 6 && StateText.IndexOf("対応表", StringComparison.Ordinal) >= 0; } }

        /// <summary>
        /// Uses the invariant culture, so "1.5" reads the same on any system locale. Text that
        /// fails to parse gives 0.
        /// </summary>
        internal static double D(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// Text that fails to parse gives 0, so a garbled counter reads as zero, not as an error.
        /// </summary>
        static int I(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }
        /// <summary>
        /// Missing fields come back as an empty string, so a short record never throws.
        /// </summary>
        internal static string At(string[] a, int i) { return i < a.Length ? a[i] : ""; }

        public static SlaveInfo Parse(string text)
        {
            // A block must start with the SLV tag and contain the END marker. Text without the
            // marker is rejected whole.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("SLV,") || !text.Contains("<END>")) return null;
            SlaveInfo si = new SlaveInfo();
            // Records are split on '|' and fields on ','. Field 0 is the record's tag, and unknown
            // tags are ignored. A repeated single-value tag overwrites the earlier one, while list
            // tags add one entry per record.
            foreach (string line in text.Split('|'))
            {
                var f = line.Split(',');
                switch (f[0])
                {
                    case "TIME":
                        long ts;
                        if (long.TryParse(At(f, 1), out ts)) si.Time = ts;
                        break;
                    case "ID":
                        si.Login = At(f, 1); si.Magic = At(f, 2); si.Symbol = At(f, 3);
                        si.Version = At(f, 4); si.Platform = At(f, 5); si.Demo = At(f, 6) == "1";
                        break;
                    case "STATE":
                        // A DEINIT state leaves Code at -1, and the reason goes in DeinitReason.
                        if (At(f, 1) == "DEINIT") { si.Deinit = true; si.DeinitReason = I(At(f, 2)); }
                        else { si.Code = I(At(f, 1)); si.StateText = At(f, 2); }
                        break;
                    case "MASTER":
                        si.MasterAccount = At(f, 1); si.MasterAlive = At(f, 2) == "1"; si.MasterPos = I(At(f, 3));
                        break;
                    case "POS":
                        si.SlavePos = I(At(f, 1)); si.ActiveMap = I(At(f, 2));
                        break;
                    case "PL":
                        si.Realized = D(At(f, 1)); si.Floating = D(At(f, 2));
                        si.LossLimit = D(At(f, 3)); si.ProfitLimit = D(At(f, 4));
                        si.Currency = At(f, 5).Trim();
                        break;
                    case "CNT":
                        si.CntOpen = I(At(f, 1)); si.CntClose = I(At(f, 2));
                        si.CntSkip = I(At(f, 3)); si.CntError = I(At(f, 4));
                        si.CntSelfStall = I(At(f, 5)); si.CntVirtual = I(At(f, 6)); si.CntWarn = I(At(f, 7));
                        break;
                    case "ERR":
                        si.LastError = At(f, 1);
                        break;
                    case "SKIP":
                        si.SkipText = At(f, 1);
                        break;
                    case "VIRT":
                        si.VirtualText = At(f, 1);
                        break;
                    case "VIRTL":
                        // Every field after the tag is a ticket, with blank ones dropped.
                        for (int j = 1; j < f.Length; j++)
                        {
                            string t = f[j].Trim();
                            if (t.Length > 0) si.VirtualTickets.Add(t);
                        }
                        break;
                    case "WARN":
                        si.WarnText = At(f, 1);
                        break;
                    case "SKPL":
                        // Needs at least a key field and a value field.
                        if (f.Length >= 3)
                            si.Skips.Add(new KeyValuePair<string, string>(At(f, 1), At(f, 2)));
                        break;
                    case "CLSL":
                        // At least eight fields are required. RefTicket at index 8 may still come
                        // back empty through At.
                        if (f.Length >= 8)
                        {
                            ShmClose cl = new ShmClose
                            {
                                Ticket = At(f, 1), Side = At(f, 2), Symbol = At(f, 3),
                                Lots = D(At(f, 4)), OpenPrice = D(At(f, 5)), ClosePrice = D(At(f, 6)),
                                CloseTime = (long)D(At(f, 7)), RefTicket = At(f, 8)
                            };
                            // Fields from index 9 onward are handed to ShmReader.ReadMoney for
                            // this close record.
                            ShmReader.ReadMoney(cl, f, 9);
                            si.Closes.Add(cl);
                        }
                        break;
                    case "POSL":
                        // No length check here. Missing fields become 0 or an empty string, and an
                        // empty MasterTicket later makes Linkable false.
                        si.Positions.Add(new ShmPosition
                        {
                            Ticket = At(f, 1), Type = At(f, 2), Symbol = At(f, 3),
                            Volume = D(At(f, 4)), Price = D(At(f, 5)),
                            Sl = D(At(f, 6)), Tp = D(At(f, 7)),
                            AgeSeconds = (long)D(At(f, 8)), MasterTicket = At(f, 9)
                        });
                        break;
                }
            }
            // Without a positive TIME the whole block is discarded, even if it had other records.
            return si.Time > 0 ? si : null;
        }
    }

    /// <summary>ダッシュボード行に表示する状態と判定済みレベル</summary>
    public class SlaveView
    {
        public string Name;                // SHMのマッピング名
        public string State;               // 検知結果: ok/waiting/stale/missing/deinit/unknown
        public long Lag;
        public SlaveInfo Info;
        public DateTime? LastSeen;
        public bool Acked;                 // 確認済み
        internal string AckKey;
        public bool QuietOutOfHours;       // 時間外はコード8もOK扱い
        public bool StaleNotified;         // 応答なしを通知済みか
        public bool MapReadNotified;       // 対応表が読めないコードで通知済みか

        public Dictionary<string, SlaveState.SlaveCloseNote> ClosedByMaster;

        public HashSet<string> WaitingMaster;

        internal SlaveView WithAcked(bool acked)
        {
            // MemberwiseClone is shallow, so Info, ClosedByMaster and WaitingMaster stay shared
            // with the original. Only Acked differs.
            SlaveView c = (SlaveView)MemberwiseClone();
            c.Acked = acked;
            return c;
        }

        public string Label
        {
            get
            {
                // Falls back to the mapping name when nothing has been parsed or the login is
                // empty.
                return Info != null && Info.Login.Length > 0
                    ? "スレーブ " + Info.Login + " / magic " + Info.Magic + " (" + Info.Platform + ")"
                    : Name;
            }
        }
        public string StateJp
        {
            get
            {
                if (State == "missing") return "スレーブ停止";
                if (State == "waiting") return "確認中";
                if (State == "stale") return "応答なし";
                if (State == "deinit") return "EA停止";
                if (State == "unknown") return "確認中";
                if (Info == null) return "-";
                // Code 0 reads as normal. Any other code shows the follower's own state text.
                return Info.Code == 0 ? "正常" : Info.StateText;
            }
        }
        /// <summary>
        /// Detection states are checked before Info, so a missing or stale follower is rated
        /// regardless of its last reported code. Stale rises from warn to critical once
        /// StaleNotified is set.
        /// </summary>
        public string Level
        {
            get
            {
                if (State == "missing") return "critical";
                if (State == "stale") return StaleNotified ? "critical" : "warn";
                if (State == "deinit") return "warn";
                if (State != "ok" || Info == null) return "unknown";
                // Code 8 counts as ok only while QuietOutOfHours is set.
                if (Info.Code == 0 || (Info.Code == 8 && QuietOutOfHours)) return "ok";
                // A code 6 caused by an unreadable map stays warn until MapReadNotified is set.
                // Any other code 6, and code 7, is critical at once, and every other nonzero code
                // is warn.
                if (Info.MapUnreadable) return MapReadNotified ? "critical" : "warn";
                return Info.Code == 6 || Info.Code == 7 ? "critical" : "warn";
            }
        }
    }

    /// <summary>
    /// 監視対象のスレーブ1件。SHMが見つからない状態が続いたら停止として通知し、見つかったら復帰を通知する
    /// </summary>
    public class SlaveTarget
    {
        /// <summary>
        /// Either an account alone or an account and magic joined by '_'.
        /// </summary>
        public readonly string Entry;                 // 口座[_magic]
        bool _seen;
        public bool Acked;

        public SlaveTarget(string entry) { Entry = entry; }

        /// <summary>マジック指定があるか(口座だけの指定ならどのチャートに付けても監視する)</summary>
        public bool HasMagic { get { return Entry.IndexOf('_') >= 0; } }
        string Who { get { return HasMagic ? "口座 " + Entry.Replace("_", " magic ") : "口座 " + Entry; } }

        /// <summary>
        /// For example, entry "123" matches suffixes "123" and "123_77" but not "1234_5", because
        /// "_" is added before the prefix test. Entry "123_77" matches only "123_77".
        /// </summary>
        public static bool Matches(string entry, string shmName)
        {
            if (!shmName.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)) return false;
            string who = shmName.Substring(ShmDiscovery.SlavePrefix.Length);
            // 口座だけの指定なら、その口座のどのマジックにも当てはまる
            return who == entry || (entry.IndexOf('_') < 0 && who.StartsWith(entry + "_", StringComparison.Ordinal));
        }
        public string State = "waiting";
        public int MissingHold = 10;               // 見つからなくても停止とみなさない秒数
        public DateTime HoldMissingUntil = DateTime.MinValue;  // 一度も見つかっていない間、停止とみなさない期限
        /// <summary>
        /// Acknowledging only sticks while missing. At any other time this clears Acked, and a
        /// return also clears it.
        /// </summary>
        public void Ack() { Acked = State == "missing"; }

        DateTime? _missSince;
        bool _alerted;

        /// <summary>
        /// Each call records one observation. A back event comes only after a missing alert was
        /// raised, so short gaps within MissingHold produce no events at all.
        /// </summary>
        public List<MonEvent> Sample(bool present)
        {
            List<MonEvent> ev = new List<MonEvent>();
            DateTime now = DateTime.Now;
            if (present)
            {
                _missSince = null; Acked = false;
                State = "ok"; _seen = true;
                if (_alerted)
                {
                    _alerted = false;
                    ev.Add(MonEvent.Make(Level.Ok, "slave-back-" + Entry, "スレーブ復帰（" + Who + "）",
                        Who + " がまた見つかりました。スレーブEAの稼働状況の更新が再開しています。"));
                }
                return ev;
            }
            // The timer starts at the first absent sample and resets on any present one.
            if (_missSince == null) _missSince = now;
            // 見つからない時間がMissingHoldに満たないうちは停止としない
            if ((now - _missSince.Value).TotalSeconds < MissingHold)
            {
                // During the grace period an ok target turns waiting, but a missing one stays
                // missing. For example, with MissingHold 10, absences at 0 s and 4 s give waiting,
                // and the one at 10 s gives missing.
                if (State == "ok") State = "waiting";
                return ev;
            }
            // 一度も見つかっていない間は、期限までは停止としない
            if (!_seen && now < HoldMissingUntil) return ev;
            State = "missing";
            // _alerted limits each absence to one critical event. It is cleared only when the
            // target is found again.
            if (!_alerted)
            {
                _alerted = true;
                ev.Add(MonEvent.Make(Level.Critical, "slave-missing-" + Entry, "スレーブ停止（" + Who + "）",
                    Who + " が " + MissingHold + " 秒以上見つかりません。"
                    + "スレーブ側のMT4/5が終了しているか、スレーブEAが動いていません。"));
            }
            return ev;
        }
    }
}
