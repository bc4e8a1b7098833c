using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Custom;

namespace boatrace
{
    /// <summary>
    /// Process-wide singleton that owns the schedule, the candidates and the three worker threads;
    /// Start must be called before TerminateRequest, because slim is created there.
    /// </summary>
    public class レース情報 : IDisposable
    {
        /// <summary>
        /// Lock object for 今日明日のレース, 選手名鑑, 投票候補 and __初レース締切時刻, and for publishing 掲載レース; per-race
        /// download threads are guarded by locking the レース itself instead.
        /// </summary>
        Object sync;
        /// <summary>
        /// Keyed by midnight date, then venue, then race number, so every lookup must pass a .Date
        /// value. BoatraceThread replaces the whole dictionary at startup, adds tomorrow's entry
        /// later, and the 08:00 clear drops every date except today.
        /// </summary>
        Dictionary<DateTime, Dictionary<JyoCode, Dictionary<int, レース>>> 今日明日のレース; // null : 締切情報の取得に失敗    
        /// <summary>
        /// Registration number to player name. It is overwritten from every race list that is
        /// downloaded, while 選手の名前 only adds numbers that are missing.
        /// </summary>
        Dictionary<int, string> 選手名鑑 = new Dictionary<int, string>();
        /// <summary>
        /// Candidates keyed by their 投票.id; entries enter through AddCandidate and the stored
        /// history, and leave through the DeleteVotingCandidate overloads or the daily clear.
        /// </summary>
        Dictionary<int, 投票> 投票候補;

        static レース情報 _レース情報 = new レース情報();
        public static レース情報 GetInstance() { return _レース情報; }

        /// <summary>
        /// Assigned only in UserhandlerThread, so it stays null until that thread has started; 払戻確定
        /// and BackupAndUploadLog call it directly, while Dispose and レースリスト check it for null
        /// first.
        /// </summary>
        public Custom.Userhandler userhandler;
        Thread boatraceThread;
        Thread teleboatThread;
        Thread userhandlerThread;
        /// <summary>
        /// Set by TerminateRequest and cleared at the start of each TeleboatThread session. The
        /// per-minute loop tests it between steps to leave the session early.
        /// </summary>
        bool terminateRequest;
        /// <summary>
        /// TeleboatThread resets it and then waits on it to sleep until the next minute slot;
        /// TerminateRequest sets it so the wait ends at once.
        /// </summary>
        ManualResetEventSlim slim;

        /// <summary>
        /// Extra minutes on top of config.oddsAcquisitionRange. They decide both when
        /// TeleboatThread wakes before a race and when a session is closed because the next race is
        /// too far off.
        /// </summary>
        const int oddsAcquisitionRangeMargin = 5;

        /// <summary>
        /// Boxed DateTime of a pending deposit, or null when none is pending; TeleboatThread fills
        /// it from config.depositReservation.
        /// </summary>
        public object 入金予約;
        /// <summary>
        /// Null after a successful deposit; otherwise the text returned by teleboat.入金.
        /// </summary>
        public string 入金結果;

        /// <summary>
        /// Minutes after 締切予定時刻 used by 結果必要 and the ODDH path: payouts are awaited after 結果待ち1,
        /// and finishing order after 結果待ち2.
        /// </summary>
        public readonly int 結果待ち1 = 6;
        public readonly int 結果待ち2 = 16;

        /// <summary>
        /// 今日明日のレース stays null until BoatraceThread succeeds, so readers must treat null as "no
        /// schedule yet".
        /// </summary>
        public レース情報()
        {
            今日明日のレース = null;
            投票候補 = new Dictionary<int, 投票>();
            sync = new Object();

            InitializeTodo();
        }

        /// <summary>
        /// Returns the live inner dictionary for that date rather than a copy, so callers that
        /// enumerate it outside sync can race with the worker threads.
        /// </summary>
        public Dictionary<JyoCode, Dictionary<int, レース>> いつかのレース(DateTime dt)
        {
            dt = dt.Date;
            lock (sync)
            {
                return 今日明日のレース != null && 今日明日のレース.ContainsKey(dt) ? 今日明日のレース[dt] : null;
            }
        }

        public Dictionary<JyoCode, Dictionary<int, レース>> 今日のレース
        {
            // Uses the raw local clock, not the clockDelay-corrected time that the worker loops
            // use.
            get { return いつかのレース(DateTime.Now); }
        }

        /// <summary>
        /// Milliseconds added to DateTime.Now wherever corrected time is needed. Start sets it to
        /// 0, and BoatraceThread refreshes it about every 30 minutes from
        /// AppUtil.GetLocalClockOffset, keeping the old value when that call throws.
        /// </summary>
        public int clockDelay { get; private set; }

        /// <summary>
        /// With a name, the number is stored only if it is absent, and the given name is echoed.
        /// For example, 選手の名前(4444, "A") returns "A" even when 4444 is already stored under another
        /// name, and the stored name is kept. Without a name, it returns the stored name or null.
        /// </summary>
        public string 選手の名前(int toban, string name = null)
        {
            lock (sync)
            {
                if (name != null)
                {
                    if (!選手名鑑.ContainsKey(toban)) 選手名鑑.Add(toban, name);
                    return name;
                }
                return 選手名鑑.ContainsKey(toban) ? 選手名鑑[toban] : null;
            }
        }


        #region public method 

        /// <summary>
        /// Opens the race window through the main form; returns false when no main form exists.
        /// </summary>
        public bool BootForm_レース(レース race)
        {
            Form_メイン form = Form_メイン.Instance;
            if (form == null) return false;

            return form.BootForm_レース(race);
        }

        /// <summary>
        /// Shutdown order: stop the TELEBOAT session and the worker threads, drop the shared
        /// tables, stop scripts and the user handler, then wait for Program.ExitTime.
        /// </summary>
        public void Dispose()
        {
            // TELEBOAT is terminated before the threads are aborted, so a session in progress is
            // closed rather than cut off.
            TELEBOAT.GetInstance().Terminate();

            if (boatraceThread != null && boatraceThread.ThreadState != ThreadState.Stopped) boatraceThread.Abort();
            boatraceThread = null;
            if (teleboatThread != null && teleboatThread.ThreadState != ThreadState.Stopped) teleboatThread.Abort();
            teleboatThread = null;

            // Nulling the tables makes later readers such as いつかのレース and GetRaceInfo return null
            // instead of stale data.
            lock (sync)
            {
                if (今日明日のレース != null) 今日明日のレース = null;
                if (投票候補 != null) 投票候補 = null;
                if (選手名鑑 != null) 選手名鑑 = null;
            }

            Form_NoCodeScript formNoCodeScript = Form_NoCodeScript.GetInstance();
            if (formNoCodeScript.Visible) formNoCodeScript.SendMessage((int)Form_NoCodeScript.MSG.INITIALIZE_SCRIPT, 0, 0);

            // The handler gets a Do call with null arguments before it is disposed.
            if (userhandler != null) userhandler.Do(null, null);
            if (userhandler != null) userhandler.Dispose();
            userhandler = null;
            if (userhandlerThread != null && userhandlerThread.ThreadState != ThreadState.Stopped) userhandlerThread.Abort();
            userhandlerThread = null;

            formNoCodeScript.PostMessage((int)Form_NoCodeScript.MSG.TERMINATE_SCRIPT, 0, 0);
            Script.スクリプト削除(formNoCodeScript.localConfig.key);

            // preTime never advances, so the wait lasts at most about 3 seconds. If
            // Program.ExitTime is 10 s ahead, the loop breaks after roughly 3.1 s with
            // environmentExit true. If it is 1 s ahead, the loop ends on its own with
            // environmentExit false.
            DateTime exitTime = DateTime.Now;
            DateTime preTime = exitTime;
            bool environmentExit = false;
            while (exitTime < Program.ExitTime)
            {
                Thread.Sleep(100);
                exitTime = DateTime.Now;
                if (preTime.AddSeconds(3) < exitTime)
                {
                    environmentExit = true;
                    break;
                }
            }
            // Child processes of this process are killed whether or not the wait timed out.
            AppUtil.KillProcesses(System.Diagnostics.Process.GetCurrentProcess().Id, false);
            AppUtil.Put(AppUtil.information, String.Format("environmentExit : {0}", environmentExit));
            // A forced Environment.Exit happens only when the wait timed out, after a 500 ms
            // pause.
            if (environmentExit)
            {
                Thread.Sleep(500);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// All three threads are created here, but only boatraceThread starts now. The teleboat
        /// thread starts once the schedule is first stored, and the userhandler thread after the
        /// first schedule pass.
        /// </summary>
        public void Start()
        {
            boatraceThread = new Thread(new ThreadStart(BoatraceThread));
            teleboatThread = new Thread(new ThreadStart(TeleboatThread));
            userhandlerThread = new Thread(new ThreadStart(UserhandlerThread));
            // slim must exist before TeleboatThread or TerminateRequest touch it.
            slim = new ManualResetEventSlim();

            clockDelay = 0;
            boatraceThread.Start();
        }

        /// <summary>
        /// Broadcasts one window message to every race that has an open form. Errors from a single
        /// form are swallowed so that the rest still receive it, and sync is held throughout.
        /// </summary>
        public void Deploy(int msg, int wParam = 0, int lParam = 0)
        {
            lock (sync)
            {
                if (今日明日のレース != null)
                {
                    foreach (var dt in 今日明日のレース)
                    {
                        foreach (var jyoNo in dt.Value)
                        {
                            foreach (var raceNo in jyoNo.Value)
                            {
                                try
                                {
                                    if (raceNo.Value.form != null) raceNo.Value.form.PostMessage(msg, wParam, lParam);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
        }

        public void AddCandidate(List<投票> list)
        {
            // An empty or null list is a no-op, so nothing is written to the history.
            if (list == null || list.Count == 0) return;

            var outputMap = new Dictionary<DateTime, List<string>>();
            lock (sync)
            {
                foreach (var voting in list)
                {
                    // The vote time is recomputed before the candidate is stored. Dictionary.Add
                    // throws on a duplicate id, which leaves the lock and abandons the rest of the
                    // list.
                    voting.RecalcVoteTime();
                    投票候補.Add(voting.id, voting);
                    // IncreaseID runs only after the Add, so the key used is the id the candidate
                    // had on entry.
                    voting.IncreaseID();

                    // Lines are grouped by race date so that each one goes into that day's history
                    // file.
                    var dt = voting.race.締切予定時刻.Date;
                    if (!outputMap.ContainsKey(dt)) outputMap[dt] = new List<string>();
                    outputMap[dt].Add(voting.ToLine());

                    voting.Translate();
                }
            }
            // History is written after the lock is released, so file I/O does not block the other
            // threads.
            foreach (var dt in outputMap) 投票.AppendLines(dt.Value, dt.Key);
        }

        // 払戻確定の結果を取得する必要があるか
        public bool 結果必要(レース race, Object _dt = null)
        {
            // A cancelled race never needs results. Before deadline + 結果待ち1 it is too early;
            // between the two waits it needs 三連単払戻, and after 結果待ち2 it needs 着順. With a deadline
            // of 10:00: at 10:05 it returns false, at 10:10 it returns true until 三連単払戻 is set,
            // and at 10:20 it returns true until 着順 is set.
            if (race.中止) return false;

            // Without _dt the corrected current time is used and the candidate check below runs;
            // BoatraceThread passes its own time, which skips that check.
            DateTime dt = _dt == null ? DateTime.Now.AddMilliseconds(clockDelay) : (DateTime)_dt;
            if (dt <= race.締切予定時刻.AddMinutes(結果待ち1)) return false;

            string reportString;
            if (race.締切予定時刻.AddMinutes(結果待ち2) < dt)
            {
                if (race.着順 != null) return false;
                reportString = "着順 == null";
            }
            else
            {
                if (race.三連単払戻 != null) return false;
                reportString = "三連単払戻 == null";
            }

            // When called without a time, a race with any candidate in 確定 or 払戻確定 is reported as
            // not needing results; this is only logged.
            if (_dt == null)
            {
                lock (sync)
                {
                    foreach (var v in 投票候補.Values)
                    {
                        if (race == v.race && (v.status == 投票.Status.確定 || v.status == 投票.Status.払戻確定))
                        {
                            AppUtil.Put(AppUtil.information, String.Format("{0} : {1} 投票候補あり", race.レースコード, reportString));
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Re-translates only the candidates still waiting on this race, so that marks changed on
        /// the race reach them before they are placed.
        /// </summary>
        public void 印反映(レース race)
        {
            lock (sync)
            {
                foreach (var v in 投票候補.Values)
                {
                    if (v.race == race && v.status == 投票.Status.処理待ち) v.Translate();
                }
            }
        }

        // レースの払戻確定を契機に実施
        public bool 払戻確定(レース race)
        {
            // 払い戻し対象が存在しフラグを返す
            bool result = false;

            // The whole pass, including the three userhandler.Do calls, runs under sync. Monitor
            // is reentrant, so handler code calling back into this class on the same thread still
            // proceeds, while other threads wait; userhandler must already be set.
            lock (sync)
            {
                var list = new List<string>();
                userhandler.Do("RefundConfirmedPre", race);
                foreach (var v in 投票候補.Values)
                {
                    if (v.race != race) continue;

                    // A candidate still waiting at payout time was never placed, so it is closed
                    // as 不成立 with 締切超過.
                    if (v.status == 投票.Status.処理待ち)
                    {
                        // レース締め切り超過

                        v.status = 投票.Status.不成立;
                        v.comment = "締切超過";
                        list.Add(v.ToLine());
                    }
                    else if (v.着順 == null && v.status != 投票.Status.不成立 && v.status != 投票.Status.投票エラー)
                    {
                        // The result is true for every placed candidate that has no 着順 yet,
                        // including those on a cancelled race.
                        result = true;
                        if (v.race.中止)
                        {
                            v.status = 投票.Status.不成立;
                            list.Add(v.ToLine());
                        }
                        else
                        {
                            // The refund is rebuilt from scratch on every call. Two tickets judged
                            // at 0 and 1520 give v.refund 1520.
                            v.status = 投票.Status.払戻確定;
                            v.refund = 0;
                            foreach (var t in v.tickets)
                            {
                                t.Judge(v.race);
                                v.refund += t.refund;
                            }

                            // Until race.着順 arrives, the candidate stays 払戻確定 with a null 着順, so
                            // later calls judge it again. Its history line and the
                            // RefundConfirmedLoop call happen only once 着順 is known.
                            if (race.着順 != null)
                            {
                                v.着順 = race.着順;
                                list.Add(v.ToLine());
                                userhandler.Do("RefundConfirmedLoop", v);
                            }
                        }
                    }
                }
                // Lines are keyed by the race's deadline rather than the current date.
                if (0 < list.Count) 投票.AppendLines(list, race.締切予定時刻);

                userhandler.Do("RefundConfirmedPost", race);
            }
            return result;
        }

        /// <summary>
        /// Null when the date, the venue or the race number is missing; the date part of dt is all
        /// that is matched.
        /// </summary>
        public レース GetRaceInfo(DateTime dt, JyoCode jyoCode, int raceNo)
        {
            lock (sync)
            {
                if (今日明日のレース != null && 今日明日のレース.ContainsKey(dt.Date))
                {
                    var jyoInfos = 今日明日のレース[dt.Date];
                    if (jyoInfos.ContainsKey(jyoCode))
                    {
                        var raceInfos = jyoInfos[jyoCode];
                        if (raceInfos.ContainsKey(raceNo)) return raceInfos[raceNo];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Filters the candidates in 対象 that match the mode. Survivors for which v.Evaluate()
        /// returns true keep their status; every other candidate becomes 不成立 with a comment and a
        /// history line. Callers run it once with スクリプト投票 true and once with false so that every
        /// candidate is seen exactly once.
        /// </summary>
        private void Evaluate(Dictionary<int, 投票> 対象, bool スクリプト投票, bool 投資総額制限 = false, Object offset = null)
        {
            var config = Config.GetInstance();

            // Script candidates pick odds with config.evaluationOdds; plain candidates pass 0 to
            // オッズ選択.
            int 指定オッズ = スクリプト投票 ? config.evaluationOdds : 0;

            var voteLines = new Dictionary<DateTime, List<string>>();
            foreach (var v in 対象)
            {
                // XOR selects the mode. With スクリプト投票 true, a candidate with funcname "f" gives
                // true ^ false = true and is processed, while one with no funcname gives true ^
                // true = false and is skipped.
                if (スクリプト投票 ^ String.IsNullOrEmpty(v.Value.funcname))
                {
                    if (v.Value.race.中止)
                    {
                        v.Value.comment = "レース中止";
                    }
                    else if (offset != null && v.Value.race.締切予定時刻 < DateTime.Now.AddMilliseconds((int)offset + clockDelay))
                    {
                        // The offset, in milliseconds, makes a candidate count as late when its
                        // deadline falls before corrected now plus that offset.
                        v.Value.comment = "締切超過";
                    }
                    else
                    {
                        bool eliminating = false;
                        // On the "dr" network without SCEFF, script candidates are always
                        // filtered, and plain ones only while funcVoteDismissal is off. Everywhere
                        // else only plain candidates are filtered.
                        var needCondition = (config.network == "dr" && !BrivoNia.options.Contains("SCEFF")) ? (!config.funcVoteDismissal || !String.IsNullOrEmpty(v.Value.funcname)) : String.IsNullOrEmpty(v.Value.funcname);
                        var raceCondition = Config.GetInstance().raceCondition;
                        // The weather and entry filters run only when BrivoNia.isAuthOK; the
                        // total-amount limit takes precedence over all of them.
                        if (BrivoNia.isAuthOK)
                        {
                            if (投資総額制限)
                            {
                                v.Value.comment = "投資総額制限";
                                eliminating = true;
                            }
                            else if (needCondition && String.IsNullOrEmpty(raceCondition))
                            {
                                // A parse failure, such as a missing key or a non-numeric wind
                                // value, is logged and leaves eliminating as it was set so far.
                                try
                                {
                                    if (v.Value.race.事前気象情報 == null)
                                    {
                                        if (config.windDismissal || config.wavesDismissal)
                                        {
                                            v.Value.comment = "気象不明";
                                            eliminating = true;
                                        }
                                    }
                                    else
                                    {
                                        if (config.windDismissal)
                                        {
                                            // A value such as "5m" becomes 5. With windCondition 5
                                            // it is eliminated, because the limit applies with <=.
                                            string fStr = v.Value.race.事前気象情報["風速"];
                                            if (config.windCondition <= Int32.Parse(fStr.Replace("m", "")))
                                            {
                                                v.Value.comment = "風速超過";
                                                eliminating = true;
                                            }
                                        }
                                        if (!eliminating && config.wavesDismissal)
                                        {
                                            var hStr = v.Value.race.事前気象情報["波高"];
                                            // A value such as "10cm" becomes 10 and is compared to
                                            // wavesCondition the same way.
                                            if (config.wavesCondition <= Int32.Parse(hStr.Replace("cm", "")))
                                            {
                                                v.Value.comment = "波浪超過";
                                                eliminating = true;
                                            }
                                        }
                                    }
                                    // Entry is unchanged only when the start exhibition lists
                                    // boats 1..n in order. Keys [1,3,2,4,5,6] fail at index 1,
                                    // where 3 is not 2, and give 進入変化.
                                    if (!eliminating && config.withinLaneDismissal)
                                    {
                                        if (v.Value.race.スタート展示 == null)
                                        {
                                            v.Value.comment = "展示不明";
                                            eliminating = true;
                                        }
                                        else
                                        {
                                            bool change = false;
                                            for (int i = 0; i < v.Value.race.スタート展示.Count; i++)
                                            {
                                                if ((int)v.Value.race.スタート展示[i].Key != (i + 1))
                                                {
                                                    change = true;
                                                    break;
                                                }
                                            }
                                            if (change)
                                            {
                                                v.Value.comment = "進入変化";
                                                eliminating = true;
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    AppUtil.Put(AppUtil.information, e.Message);
                                };
                            }
                        }
                        // The player filter runs only when no raceCondition script is configured;
                        // otherwise Script.レース条件 decides, and a non-null summary becomes the
                        // elimination comment.
                        if (!eliminating && needCondition)
                        {
                            if (String.IsNullOrEmpty(raceCondition))
                            {
                                if (config.youngDismissal)
                                {
                                    if (v.Value.race.選手s == null)
                                    {
                                        v.Value.comment = "レーサー情報不明";
                                        eliminating = true;
                                    }
                                    else
                                    {
                                        bool failed = false;
                                        // The ranges point opposite ways by network. With min 4000
                                        // and max 5000, "dr" eliminates a race holding player
                                        // 4500. Elsewhere a race is eliminated by any player at or
                                        // below 4000 or at or above 5000, so 4500 passes.
                                        if (config.network == "dr")
                                        {
                                            foreach (var y in v.Value.race.選手s)
                                            {
                                                if (config.youngMinCondition <= y.登録番号 && y.登録番号 <= config.youngMaxCondition)
                                                {
                                                    failed = true;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            foreach (var y in v.Value.race.選手s)
                                            {
                                                if (y.登録番号 <= config.youngMinCondition || config.youngMaxCondition <= y.登録番号)
                                                {
                                                    failed = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (failed)
                                        {
                                            v.Value.comment = "除外選手含";
                                            eliminating = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                string summary = Script.レース条件(v.Value.race, raceCondition);
                                if (summary != null)
                                {
                                    v.Value.comment = summary;
                                    eliminating = true;
                                }
                            }
                        }
                        // When オッズ選択 fails, the comment is set and control drops to the 不成立 block.
                        // When Evaluate succeeds, continue skips that block and the candidate
                        // keeps its status.
                        if (!eliminating)
                        {
                            if (!v.Value.race.オッズ選択(指定オッズ))
                            {
                                v.Value.comment = "指定オッズ不得";
                            }
                            else if (v.Value.Evaluate()) continue;
                        }
                    }
                    // Reached for a cancelled race, a late candidate, any filter hit, missing
                    // odds, or Evaluate returning false.
                    v.Value.status = 投票.Status.不成立;
                    var dt = v.Value.race.締切予定時刻.Date;
                    if (!voteLines.ContainsKey(dt)) voteLines.Add(dt, new List<string>());
                    voteLines[dt].Add(v.Value.ToLine());
                }
            }

            // History is written once per race date after all candidates are processed.
            foreach (var v in voteLines)
            {
                投票.AppendLines(v.Value, v.Key);
            }
        }

        // これから始まるレース
        // needHead == true 最初に始まるレース, == false 次に始まるレース
        private レース GetNextRace(bool needHead = true)
        {
            // Races within accTiming seconds of their deadline already count as gone, because that
            // margin is added to corrected now. 今日明日のレース must be non-null; TeleboatThread, the
            // caller, is started only after it has been assigned.
            var condition = Config.GetInstance();
            DateTime now = DateTime.Now.AddMilliseconds(clockDelay + condition.accTiming * 1000);

            レース race1st = null;
            レース race2nd = null;
            lock (sync)
            {
                foreach (var jyoInfos in 今日明日のレース.Values)
                {
                    foreach (var jyoNo in jyoInfos.Values)
                    {
                        foreach (var race in jyoNo.Values)
                        {
                            // Keeps the earliest and the second-earliest open deadline across
                            // every date. For deadlines met in the order 10:30, 10:10, 10:20:
                            // race1st becomes 10:30, then 10:10 with race2nd at 10:30, then
                            // race2nd becomes 10:20. A deadline equal to race1st's goes to
                            // race2nd.
                            if (!race.中止 && now < race.締切予定時刻)
                            {
                                if (race1st == null)
                                {
                                    race1st = race;
                                }
                                else if (race.締切予定時刻 < race1st.締切予定時刻)
                                {
                                    if (race2nd == null || race1st.締切予定時刻 < race2nd.締切予定時刻) race2nd = race1st;
                                    race1st = race;
                                }
                                else if (race2nd == null || race.締切予定時刻 < race2nd.締切予定時刻)
                                {
                                    race2nd = race;
                                }
                            }
                        }
                    }
                }
            }

            return needHead ? race1st : race2nd;
        }

        /// <summary>
        /// The flag is set before Set so that a thread woken from slim.Wait already sees it.
        /// </summary>
        public void TerminateRequest()
        {
            terminateRequest = true;
            slim.Set();
        }

        /// <summary>
        /// Only when BrivoNia.options contains "ODDH": races within a minute of their deadline, or
        /// past it, are saved as JSON, uploaded and the local file is deleted. Later races are
        /// skipped and come up again on a later call.
        /// </summary>
        void interimUpload(List<レース> races)
        {
            if (BrivoNia.options.Contains("ODDH"))
            {
                foreach (var race in races)
                {
                    // オッズ履歴のアップロード
                    if (!(DateTime.Now < race.締切予定時刻.AddMinutes(-1)))
                    {
                        var path = AppUtil.SaveHiddenLog(BrivoNia.BDID, race.CacheName, JSON.Stringify(race.ToObject(), null), true);
                        if (path != null)
                        {
                            BrivoNia.UploadLog(path, false);
                            if (File.Exists(path)) File.Delete(path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The outer loop is one session per batch of races: sleep until the next race is close,
        /// log in, run the per-minute loop, and terminate. An exception is logged and the outer
        /// loop starts again from GetNextRace.
        /// </summary>
        void TeleboatThread()
        {
            var config = Config.GetInstance();
            var teleboat = TELEBOAT.GetInstance();
            var random = new Random();

            while (true)
            {
                try
                {
                    var race = GetNextRace();
                    if (race == null)
                    {
                        // With no upcoming race it sleeps 1,800,000 ms, which is 30 minutes,
                        // before looking again.
                        Thread.Sleep(1800000);
                        continue;
                    }

                    DateTime now = DateTime.Now.AddMilliseconds(clockDelay);
                    // It wakes oddsAcquisitionRange + 5 minutes before the deadline. With a
                    // deadline of 15:00 and a range of 10, it sleeps until 14:45; a negative value
                    // means that time has already passed, so there is no sleep.
                    double leftmsec = (race.締切予定時刻.AddMinutes(-config.oddsAcquisitionRange - oddsAcquisitionRangeMargin) - now).TotalMilliseconds;
                    AppUtil.Put(AppUtil.information, string.Format("{0} {1} ... {2}", race.レースコード, race.締切予定時刻, leftmsec));
                    if (0 < leftmsec)
                    {
                        // Before a long sleep, if the race is on another date or it is before
                        // 08:30 (Hour*100+Minute, so 08:29 gives 829), the limits are shown as -1,
                        // which displays as an empty string.
                        if (now.Date != race.締切予定時刻.Date || now.Hour * 100 + now.Minute < 830) ReflectLimitAmount(-1, -1);
                        Thread.Sleep((int)leftmsec + 1);
                    }

                    // Cleared here so that a terminate request from an earlier session does not
                    // end this one.
                    terminateRequest = false;
                    Form_メイン form = Form_メイン.Instance;

                    // Login needs auth, a selected account index of 0 or more, and a successful
                    // Initialize with that account's info.
                    bool ok = BrivoNia.isAuthOK && 0 <= config.authSelect && teleboat.Initialize(config.authInfos[config.authSelect]);
                    if (form != null) form.PostMessage((int)Form_メイン.MSG.TELEBOAT, 0, 0);
                    if (!ok)
                    {
                        // On a failed login the limits are set to -2, which displays as null. The
                        // thread then blocks on slim until TerminateRequest; Wait(-1) has no
                        // timeout, so both paths restart the outer loop.
                        ReflectLimitAmount(-2, -2);

                        slim.Reset();
                        if (terminateRequest || slim.Wait(-1)) continue;
                    }

                    // Any deposit reservation is re-read from config at the start of each session.
                    入金予約 = null;
                    while (true)
                    {
                        now = DateTime.Now.AddMilliseconds(clockDelay);

                        #region 入金
                        if (入金予約 == null)
                        {
                            // A parsable reservation in the future is armed. An unparsable one is
                            // cleared from config, and a parsable past one is left in config
                            // without being armed.
                            if (config.depositReservation != null)
                            {
                                AppUtil.Put(AppUtil.information, "DPST : " + Config.GetInstance().depositReservation);
                                DateTime depDt;
                                if (DateTime.TryParse(config.depositReservation, out depDt))
                                {
                                    if (now < depDt) 入金予約 = depDt;
                                }
                                else
                                {
                                    config.depositReservation = null;
                                }
                            }
                        }
                        if (入金予約 != null)
                        {
                            // The deposit fires in the first loop pass on the reserved date,
                            // whatever its time of day. Both the reservation and config are
                            // cleared before the call, so a failed deposit is not retried.
                            if (((DateTime)入金予約).Date == now.Date)
                            {
                                AppUtil.Put(AppUtil.information, "DPST ENTRY");
                                if (form != null) form.PostMessage((int)Form_メイン.MSG.INPUT_DEPOSITING_START, 0, 0);
                                入金予約 = null;
                                config.depositReservation = null;
                                string result = teleboat.入金(config.deltaTimeToTeleboat, config.depositAmount);

                                入金結果 = result == "入金完了" ? null : result;
                                if (form != null) form.PostMessage((int)Form_メイン.MSG.INPUT_DEPOSITING_END, 0, 0);
                                AppUtil.Put(AppUtil.information, "DPST EXIT " + result);
                            }
                        }
                        #endregion

                        now = DateTime.Now.AddMilliseconds(clockDelay);
                        // Target offset in milliseconds within the minute. With accTiming 10,
                        // fluctuationRange 3 and a draw of 1500: (50000 + 1500) % 60000 = 51500,
                        // so the target is second 51.5. With accTiming 0, 60000 % 60000 = 0, the
                        // top of the minute.
                        int msec = ((60 - config.accTiming) * 1000 + random.Next(0, config.fluctuationRange * 1000)) % 60000;
                        // If that point in the current minute has already passed, the target moves
                        // to the next minute.
                        if (msec <= now.Second * 1000 + now.Millisecond) now = now.AddMinutes(1);
                        // Adding 0.99999 before truncation rounds a positive fraction up, so the
                        // wait never ends short of the target.
                        int wait = (int)((new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, msec / 1000, msec % 1000) - DateTime.Now.AddMilliseconds(clockDelay)).TotalMilliseconds + 0.99999);
                        if (0 < wait)
                        {
                            // slim is reset before the flags are checked, so a Set arriving after
                            // the check still cuts the wait short.
                            slim.Reset();
                            if (teleboat.isTerminated || terminateRequest) break;
                            slim.Wait(wait);
                        }

                        if (teleboat.isTerminated || terminateRequest) break;

                        // When set, the standby list is refreshed and the failure sound plays at
                        // the end of the pass.
                        bool outputStandBy = false;

                        // 通常投票
                        var 投票候補List = new Dictionary<int, 投票>();
                        // テスト投票
                        var 投票候補TestList = new Dictionary<int, 投票>();

                        now = DateTime.Now.AddMilliseconds(clockDelay);
                        var recentRaces = new List<レース>();

                        var updateVotes = new Dictionary<DateTime, List<string>>();
                        lock (sync)
                        {
                            // オッズ取得範囲内のレース
                            foreach (var raceinfo in RecentRaces(config.oddsAcquisitionRange).Values)
                            {
                                recentRaces.Add(raceinfo);
                            }
                            // 投票候補
                            DateTime refeTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(1);
                            foreach (var voting in 投票候補)
                            {
                                if (voting.Value.status == 投票.Status.処理待ち)
                                {
                                    if (voting.Value.voteTime < refeTime)
                                    {
                                        if (voting.Value.race.中止)
                                        {
                                            voting.Value.status = 投票.Status.不成立;
                                            voting.Value.comment = "レース不成立";
                                            // These lines are keyed by the current timestamp, not
                                            // by the race date as elsewhere.
                                            if (!updateVotes.ContainsKey(now)) updateVotes.Add(now, new List<string>());
                                            updateVotes[now].Add(voting.Value.ToLine());
                                            outputStandBy = true;
                                        }
                                        else if (voting.Value.race.締切予定時刻 <= now)
                                        {
                                            voting.Value.status = 投票.Status.不成立;
                                            voting.Value.comment = "締切超過";
                                            if (!updateVotes.ContainsKey(now)) updateVotes.Add(now, new List<string>());
                                            updateVotes[now].Add(voting.Value.ToLine());
                                            outputStandBy = true;
                                        }
                                        else
                                        {
                                            // Due candidates are split into real and test sets,
                                            // and their races are added so their odds are
                                            // collected too.
                                            if (voting.Value.属性.isテスト)
                                            {
                                                投票候補TestList.Add(voting.Key, voting.Value);
                                            }
                                            else
                                            {
                                                投票候補List.Add(voting.Key, voting.Value);
                                            }
                                            if (voting.Value.funcname == null)
                                            {
                                                AppUtil.Put(AppUtil.information, string.Format("{0} {1} {2}件 {3} {4} エントリー", (voting.Value.属性.isテスト ? "テスト" : "実投票"), voting.Value.race.レースコード, voting.Value.tickets.Count, voting.Value.amount * 100, voting.Value.isSoon ? null : "配分予 "));
                                            }
                                            else
                                            {
                                                AppUtil.Put(AppUtil.information, string.Format("{0} {1} スクリプト:{2} エントリー", (voting.Value.属性.isテスト ? "テスト" : "実投票"), voting.Value.race.レースコード, voting.Value.funcname));
                                            }
                                            if (!recentRaces.Contains(voting.Value.race)) recentRaces.Add(voting.Value.race);
                                        }
                                    }
                                }
                            }
                        }
                        foreach (var reportTime in updateVotes) 投票.AppendLines(reportTime.Value, reportTime.Key);
                        if (teleboat.isTerminated || terminateRequest) break;

                        // For each venue running today, the first race in the dictionary's
                        // enumeration order whose deadline is still ahead.
                        var jyoRace = new Dictionary<JyoCode, レース>();
                        bool[] limitOdds;
                        lock (sync)
                        {
                            if (今日明日のレース != null && 今日明日のレース.ContainsKey(now.Date))
                            {
                                foreach (var jyoInfo in 今日明日のレース[now.Date])
                                {
                                    foreach (var raceInfo in jyoInfo.Value)
                                    {
                                        if (now < raceInfo.Value.締切予定時刻)
                                        {
                                            jyoRace.Add(jyoInfo.Key, raceInfo.Value);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Odds for the recent races are collected here, before any evaluation
                        // needs them.
                        limitOdds = teleboat.レース情報収集(config.deltaTimeToTeleboat, jyoRace, recentRaces);
                        // With the LTRY option, the next two option tokens give a chance divisor
                        // and a sleep in milliseconds. For [..., "LTRY", "50", "3000"] there is a
                        // 1-in-50 chance of sleeping 3 s. A lone "LTRY" gives 100 and 0, and 7000
                        // is used only when a third token exists but does not parse.
                        var lpos = Array.IndexOf(BrivoNia.options, "LTRY");
                        if (limitOdds != null && 0 <= lpos)
                        {
                            int lcount = 100;
                            if (lpos < BrivoNia.options.Length - 1 && !Int32.TryParse(BrivoNia.options[lpos + 1], out lcount)) lcount = 100;
                            int lsleep = 0;
                            if (lpos < BrivoNia.options.Length - 2 && !Int32.TryParse(BrivoNia.options[lpos + 2], out lsleep)) lsleep = 7000;
                            if (random.Next(0, lcount) == 0)
                            {
                                AppUtil.Put(AppUtil.information, "Lottery");
                                Thread.Sleep(lsleep);
                            }
                        }
                        if (teleboat.isTerminated || terminateRequest) break;

                        // 通常投票
                        if (0 < 投票候補List.Count)
                        {
                            bool totalRestriction = false;
                            // Net result of placed real votes: the refund minus amount*100. A
                            // candidate with refund 0 and amount 30 adds -3000; with
                            // totalAmountLimit 3000, -3000 <= -3000 sets the restriction.
                            if (config.totalAmountDismissal)
                            {
                                double totalRefund = 0;
                                foreach (var v in GetVotingCandidate(null))
                                {
                                    if (!v.Value.属性.isテスト && v.Value.status == 投票.Status.払戻確定)
                                    {
                                        totalRefund += v.Value.refund;
                                        totalRefund -= v.Value.amount * 100;
                                    }
                                }
                                if (totalRefund <= -config.totalAmountLimit) totalRestriction = true;
                            }
                            // All surviving tickets of all real candidates are gathered into one
                            // 買い目 and sent in a single teleboat.投票 call.
                            買い目 ticket = new 買い目(null);
                            Evaluate(投票候補List, false, totalRestriction);
                            Evaluate(投票候補List, true, totalRestriction);

                            foreach (var v in 投票候補List.Values)
                            {
                                if (v.status != 投票.Status.不成立)
                                {
                                    foreach (var t in v.tickets)
                                    {
                                        if (t.datum != null) ticket.データ.Add(new 買い目データ(null, v.race, t.kachishiki, t.datum.買い目, t.amount * 100));
                                    }
                                }
                            }
                            var template = new List<string>();
                            var resultString = teleboat.投票(config.deltaTimeToTeleboat, ticket);
                            // A reply starting with "\ " or "$ " fails the whole batch, and the
                            // text after those two characters becomes each candidate's comment.
                            if (resultString.StartsWith("\\ ") || resultString.StartsWith("$ "))
                            {
                                outputStandBy = true;
                                foreach (var v in 投票候補List.Values)
                                {
                                    if (v.status != 投票.Status.不成立)
                                    {
                                        v.status = 投票.Status.不成立;
                                        v.comment = resultString.Substring(2);
                                        template.Add(v.ToLine());
                                    }
                                }
                            }
                            else
                            {
                                // template is built as the CSV the site would return, and stands
                                // in as the reply when teleboat.投票 returns an empty string.
                                template.Add("場,レース,勝式,組番,購入金額,投票結果");
                                now = DateTime.Now.AddMilliseconds(clockDelay);
                                var dic = new Dictionary<string, List<舟券>>();
                                foreach (var v in 投票候補List.Values)
                                {
                                    if (v.status != 投票.Status.不成立)
                                    {
                                        string baseStr = string.Join(",", new string[] { v.race.開催場.ToString(), v.race.レース番号.ToString() + "R," });
                                        // A ticket is pre-marked ☓ with 締切 when its deadline has
                                        // already passed by the time the reply is handled.
                                        string comment = v.race.締切予定時刻 < now ? "円,☓,締切" : "円,○";

                                        foreach (var t in v.tickets)
                                        {
                                            if (t.datum != null)
                                            {
                                                // Match key of venue, race, kind, combination and
                                                // amount in yen. With race 5, combination 1-2-3 and
                                                // amount 10, the key is
                                                // "<venue>,5R,<kind>,1-2-3,1000".
                                                string _base = baseStr + string.Join(",", new string[] { t.kachishiki.ToString(), t.datum.買い目, (t.amount * 100).ToString() });
                                                template.Add(_base + comment);
                                                // Identical tickets share one key and are matched
                                                // one per returned row, in order.
                                                if (dic.ContainsKey(_base)) dic[_base].Add(t);
                                                else dic.Add(_base, new List<舟券> { t });
                                            }
                                        }
                                    }
                                }

                                // 投票締切超過したものはエラーとなるので、返戻結果からパースする
                                if (resultString == "") resultString = string.Join(Environment.NewLine, template);
                                else resultString = resultString.Replace("\t", Environment.NewLine);
                                // template is emptied so it can collect the history lines for this
                                // pass.
                                template.Clear();

                                using (var sr = new StringReader(resultString))
                                {
                                    var dicHeader = new Dictionary<string, int>();
                                    int pos = 0;
                                    // The first row is the header; column names are mapped to
                                    // their indexes.
                                    foreach (var key in CSV.ReadFields(sr, ','))
                                    {
                                        dicHeader[key] = pos++;
                                    }
                                    String[] fields;
                                    while ((fields = CSV.ReadFields(sr, ',')) != null)
                                    {
                                        // Rows with fewer fields than the index of 投票結果 are
                                        // skipped.
                                        if (fields.Length < dicHeader["投票結果"]) continue;
                                        // The returned row is normalised to the same key format:
                                        // 勝式 goes through ToKachishiki, and "1,000円" becomes
                                        // "1000".
                                        var _base = string.Join(",", new string[] { fields[dicHeader["場"]], fields[dicHeader["レース"]], BoatDef.ToKachishiki(fields[dicHeader["勝式"]]).ToString(), fields[dicHeader["組番"]], fields[dicHeader["購入金額"]].Replace(",", "").Replace("円", "") });
                                        // Any mark other than ○ takes the error text from the
                                        // column after 投票結果.
                                        var error = fields[dicHeader["投票結果"]] == "○" ? null : fields[dicHeader["投票結果"] + 1].Trim();
                                        if (dic.ContainsKey(_base))
                                        {
                                            var tlists = dic[_base];
                                            if (!String.IsNullOrEmpty(error))
                                            {
                                                // The error goes to the first pending ticket with
                                                // this key, and the ticket is then consumed whether
                                                // it failed or not.
                                                tlists[0].SetFailure(error);
                                                AppUtil.Put(AppUtil.information, string.Format("{0} ({1})", _base, error));
                                            }
                                            tlists.RemoveAt(0);
                                            if (tlists.Count == 0) dic.Remove(_base);
                                        }
                                        else
                                        {
                                            AppUtil.Put(AppUtil.caution, string.Format("{0} is not match", _base));
                                        }
                                    }
                                }
                                // エラーを検出できないケース
                                foreach (var tlists in dic)
                                {
                                    // Tickets that no returned row matched are marked 不明.
                                    foreach (var t in tlists.Value)
                                    {
                                        t.SetFailure("不明");
                                        AppUtil.Put(AppUtil.caution, string.Format("{0} 不明", tlists.Key));
                                    }
                                }
                                // Amount is rebuilt from tickets left with a null status. With
                                // tickets of 10, 20 and 30 where the second failed, amount becomes
                                // 40 and status 確定; if all failed, it stays 不成立 with the comment
                                // 投票エラー.
                                foreach (var v in 投票候補List.Values)
                                {
                                    if (v.status != 投票.Status.不成立)
                                    {
                                        v.status = 投票.Status.不成立;
                                        v.amount = 0;
                                        foreach (var t in v.tickets)
                                        {
                                            if (t.status == null)
                                            {
                                                v.amount += t.amount;
                                                v.status = 投票.Status.確定;
                                            }
                                        }
                                        if (v.status == 投票.Status.不成立) v.comment = 投票.Status.投票エラー.ToString();
                                        template.Add(v.ToLine());
                                    }
                                }
                            }
                            AppUtil.Put(AppUtil.information, string.Format("実投票結果 {0}", template.Count));
                            // The batch result is written under the current time, not the race
                            // date.
                            投票.AppendLines(template, DateTime.Now);
                        }
                        AppUtil.Put(AppUtil.information, string.Format("{0} {1}", outputStandBy, clockDelay));
                        if (form != null)
                        {
                            // A failure anywhere in the pass plays the failure sound; otherwise
                            // the success sound plays once if any real candidate became 確定.
                            if (outputStandBy)
                            {
                                form.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
                                form.投票失敗時_再生();
                            }
                            else if (0 < 投票候補List.Count)
                            {
                                form.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
                                foreach (var v in 投票候補List)
                                {
                                    if (v.Value.status == 投票.Status.確定)
                                    {
                                        form.投票成立時_再生();
                                        break;
                                    }
                                }
                            }
                        }

                        // テスト投票
                        if (0 < 投票候補TestList.Count)
                        {
                            // Test candidates go through the same filters but are never sent;
                            // every survivor is set to 確定.
                            var template = new List<string>();
                            Evaluate(投票候補TestList, true);
                            Evaluate(投票候補TestList, false);
                            foreach (var v in 投票候補TestList)
                            {
                                if (v.Value.status != 投票.Status.不成立)
                                {
                                    v.Value.status = 投票.Status.確定;
                                    template.Add(v.Value.ToLine());
                                }
                            }
                            AppUtil.Put(AppUtil.information, string.Format("テスト 確定 {0}", template.Count));
                            投票.AppendLines(template, DateTime.Now);
                            if (form != null) form.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
                        }
                        // Each processed race's odds selection is reset to 0 after the pass.
                        foreach (var v in 投票候補List) v.Value.race.オッズ選択(0);
                        foreach (var v in 投票候補TestList) v.Value.race.オッズ選択(0);
                        if (teleboat.isTerminated || terminateRequest)
                        {
                            interimUpload(recentRaces);
                            break;
                        }

                        // The venue information is refreshed every pass, and a null reply is only
                        // logged.
                        if (teleboat.開催場情報(config.deltaTimeToTeleboat) == null) AppUtil.Put(AppUtil.caution, "開催場情報 null");

                        var preRace = race;
                        race = GetNextRace();

                        now = DateTime.Now.AddMilliseconds(clockDelay);
                        // The session ends when nothing is upcoming or when the next deadline is
                        // beyond range + margin minutes, and the outer loop then sleeps until it
                        // is close.
                        if (race == null || (race.締切予定時刻 - now).TotalMinutes > (config.oddsAcquisitionRange + oddsAcquisitionRangeMargin))
                        {
                            interimUpload(recentRaces);
                            break;
                        }

                        if (teleboat.isTerminated || terminateRequest)
                        {
                            interimUpload(recentRaces);
                            break;
                        }
                        // The second-earliest race is the move target when it is on today's date;
                        // otherwise the earliest is used. The last argument is true when the
                        // target is the same venue and race as the previous pass's target.
                        var _race = GetNextRace(false);
                        race = _race != null && _race.締切予定時刻.Date == now.Date ? _race : race;
                        teleboat.移動(config.deltaTimeToTeleboat, race.開催場, race.開催場 == preRace.開催場 && race.レース番号 == preRace.レース番号);

                        interimUpload(recentRaces);
                    }
                    // Only reached by leaving the inner loop with break; an exception skips
                    // straight to the catch.
                    teleboat.Terminate();
                }
                catch (Exception e)
                {
                    AppUtil.Put(AppUtil.caution, String.Format("Exception {0} Trace {1}", e.Message, e.StackTrace));
                }
            }
        }

        #region レース一覧と投票履歴
        /// <summary>
        /// Downloads full race lists for one date, builds the venue-to-race table and stores it
        /// under dt, then loads that date's stored vote history into the candidates.
        /// </summary>
        void レース一覧と投票履歴(Dictionary<JyoCode, 本日のレース> jyoInfos, DateTime dt)
        {
            // jyoInfos is replaced by the result of the list download for dt.
            jyoInfos = 本日のレース.CreateDownloadThreadレース一覧(jyoInfos, dt.ToString("yyyyMMdd"));
            AppUtil.Put(AppUtil.information, string.Format("{0} Count - {1}", dt.ToString("yyyyMMdd"), jyoInfos.Count));
            var dic = new Dictionary<JyoCode, Dictionary<int, レース>>();

            // Every venue is inserted first and removed again at the end of the loop body unless
            // it kept a race table.
            foreach (var jyoInfo in jyoInfos) dic.Add(jyoInfo.Key, null);

            foreach (var jyoInfo in jyoInfos)
            {
                // A venue is kept when it is not cancelled, or when its レース番号 is above 1.
                if (!jyoInfo.Value.中止 || 1 < jyoInfo.Value.レース番号)
                {
                    var raceInfos = jyoInfo.Value.レース一覧;

                    if (raceInfos != null)
                    {
                        var dicRaces = dic[jyoInfo.Key] = new Dictionary<int, レース>();
                        // Each レース is given the dictionary it belongs to.
                        foreach (var raceInfo in raceInfos) dicRaces.Add(raceInfo.Key, new レース(jyoInfo.Value, raceInfo.Value, dicRaces));
                        // An empty table is still kept for the venue; only the name book update is
                        // skipped.
                        if (dicRaces.Count <= 0) continue;
                        lock (sync)
                        {
                            foreach (var _race in dicRaces)
                            {
                                // Every race in a downloaded list is expected to carry its 選手s.
                                foreach (var 選手 in _race.Value.選手s)
                                {
                                    選手名鑑[選手.登録番号] = 選手.氏名;
                                }
                            }
                        }
                        continue;
                    }
                }
                dic.Remove(jyoInfo.Key);
            }

            lock (sync)
            {
                // The first store also starts the teleboat thread; later calls only replace this
                // date's entry.
                if (今日明日のレース == null)
                {
                    今日明日のレース = new Dictionary<DateTime, Dictionary<JyoCode, Dictionary<int, レース>>>();
                    今日明日のレース[dt] = dic;
                    if (teleboatThread.ThreadState == ThreadState.Unstarted) teleboatThread.Start();
                }
                else
                {
                    今日明日のレース[dt] = dic;
                }
            }

            Form_メイン form = Form_メイン.Instance;
            // The race grid is asked to refresh before the history is merged.
            if (form != null) form.PostRescheduled();

            lock (sync)
            {
                // Stored history is merged into the candidates. Dictionary.Add throws on an id
                // that is already present, which ends the call in the caller's catch.
                foreach (var elem in 投票.ExpandLines(dt))
                {
                    投票候補.Add(elem.Key, elem.Value);
                    elem.Value.Translate();
                }
            }

            if (form != null) form.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
        }
        #endregion

        /// <summary>
        /// The first loop retries the initial schedule load every 60 s until one pass completes.
        /// The second loop runs forever, once a minute.
        /// </summary>
        void BoatraceThread()
        {
            // Date from which the tomorrow check runs; set after the first load.
            DateTime tomorrow = DateTime.MinValue;
            // Latest 本日のレース summary. It is kept across minutes so the tomorrow check can read each
            // venue's 開催時間帯.
            Dictionary<JyoCode, 本日のレース> す = null;
            Dictionary<JyoCode, 本日のレース> past = null;
            TELEBOAT.GetInstance();
            var random = new Random();

            while (true)
            {
                try
                {
                    var dt = DateTime.Now.AddMilliseconds(clockDelay);
                    int exist = 0;
                    す = 本日のレース.Download本日のレース(false, dt.ToString("yyyyMMdd"));
                    var dicJyoRace = new Dictionary<JyoCode, Dictionary<int, レース>>();
                    // Provisional table with one race per open venue, the venue's next race, so
                    // the teleboat thread can start before the full lists arrive.
                    foreach (var jyoInfo in す.Values)
                    {
                        if (!jyoInfo.中止)
                        {
                            var raceList = new Dictionary<int, レース>();
                            dicJyoRace.Add(jyoInfo.開催場, raceList);
                            // A venue whose next deadline has passed gets an empty table and is
                            // not counted as open.
                            if (jyoInfo.締切予定時刻 < dt) continue;
                            exist++;
                            // 開催中の場
                            raceList.Add(jyoInfo.レース番号, new レース(jyoInfo.締切予定時刻, jyoInfo.開催場, jyoInfo.レース番号));
                        }
                    }
                    // With nothing left today and the time at 18:00 or later, the load switches to
                    // tomorrow; past keeps today's summary for the history load below.
                    if (exist == 0 && 18 <= dt.Hour)
                    {
                        dt = dt.AddDays(1);
                        past = す;
                        す = 本日のレース.Download本日のレース(false, dt.ToString("yyyyMMdd"));
                        dicJyoRace = new Dictionary<JyoCode, Dictionary<int, レース>>();
                        foreach (var jyoInfo in す.Values)
                        {
                            if (!jyoInfo.中止)
                            {
                                var raceList = new Dictionary<int, レース>();
                                dicJyoRace.Add(jyoInfo.開催場, raceList);
                                if (jyoInfo.締切予定時刻 < dt) continue;
                                exist++;
                                // 開催中の場
                                raceList.Add(jyoInfo.レース番号, new レース(jyoInfo.締切予定時刻, jyoInfo.開催場, jyoInfo.レース番号));
                            }
                        }
                    }
                    dt = dt.Date;

                    // The provisional table replaces any earlier one and starts the teleboat
                    // thread on first use.
                    if (0 < exist)
                    {
                        lock (sync)
                        {
                            今日明日のレース = new Dictionary<DateTime, Dictionary<JyoCode, Dictionary<int, レース>>>();
                            今日明日のレース[dt] = dicJyoRace;
                            if (teleboatThread.ThreadState == ThreadState.Unstarted) teleboatThread.Start();
                        }
                    }
                    レース一覧と投票履歴(す, dt);

                    // Counts venues still missing a full list. If none are missing, tomorrow
                    // becomes the next day; otherwise it stays dt, so the tomorrow check runs in
                    // the very next minute.
                    exist = 0;
                    foreach (var jyoInfo in す)
                    {
                        if (!jyoInfo.Value.中止 || 1 < jyoInfo.Value.レース番号)
                        {
                            if (jyoInfo.Value.レース一覧 == null || jyoInfo.Value.レース一覧.Count == 0)
                            {
                                exist++;
                            }
                        }
                    }
                    tomorrow = exist == 0 ? dt.AddDays(1) : dt;

                    // 前日の投票履歴読み出し
                    var now = DateTime.Now.AddMilliseconds(clockDelay);
                    // Yesterday's history is loaded when it is before 08:00 and yesterday's cache
                    // exists, or when the load switched to tomorrow and today's cache exists.
                    if ((now.Date == dt && now.Hour < 8 && File.Exists(new Cache(now.AddDays(-1).ToString("yyyyMMdd")).cachepath))
                        || (now.Date != dt && File.Exists(new Cache(now.ToString("yyyyMMdd")).cachepath)))
                    {
                        レース一覧と投票履歴(past, dt.AddDays(-1));
                    }
                    now = DateTime.Now.AddMilliseconds(clockDelay);
                    // From 18:00, tomorrow's history is loaded too if its cache already exists.
                    if (now.Date == dt && 18 <= now.Hour)
                    {
                        if (File.Exists(new Cache(now.AddDays(1).ToString("yyyyMMdd")).cachepath))
                        {
                            レース一覧と投票履歴(null, dt.AddDays(1));
                        }
                    }
                }
                catch (Exception e)
                {
                    AppUtil.Put(AppUtil.caution, String.Format("Exception {0} Trace {1}", e.Message, e.StackTrace));
                    Thread.Sleep(60 * 1000);
                    continue;
                }
                break;
            }

            // The userhandler thread starts once, after the first schedule pass.
            if (userhandlerThread != null && userhandlerThread.ThreadState == ThreadState.Unstarted) userhandlerThread.Start();

            DateTime preDt = new DateTime(0);
            Config formConfig = Config.GetInstance();
            DateTime preClockUpdate = DateTime.MinValue;
            while (true)
            {
                try
                {
                    var dt = DateTime.Now.AddMilliseconds(clockDelay);
                    // preDt starts at year 1, so the first minute syncs the clock at once.
                    if (preDt.AddMinutes(30) < dt) // 約30分置きに実施
                    {
                        preDt = dt;
                        try
                        {
                            var span = AppUtil.GetLocalClockOffset("ntp.nict.jp", 3000);
                            AppUtil.Put(AppUtil.information, span.ToString());
                            clockDelay = (int)span.TotalMilliseconds;
                        }
                        catch (Exception e)
                        {
                            AppUtil.Put(AppUtil.information, e.Message);
                        }
                    }

                    // The argument is (60 - accTiming) % 60 * 1000: accTiming 10 gives 50000, and
                    // accTiming 0 gives 0.
                    AppUtil.WaitNextMinuteSS((60 - formConfig.accTiming) % 60 * 1000);

                    Form_メイン form = Form_メイン.Instance;
                    // When votes cannot be placed (no auth or no account), real candidates that
                    // come due fail with 投票不可, and test candidates are evaluated here instead of
                    // in TeleboatThread.
                    if (!BrivoNia.isAuthOK || formConfig.authSelect < 0)
                    {
                        bool outputStandBy = false;
                        var failedVotes = new Dictionary<int, 投票>();
                        var failedRaces = new List<レース>();
                        var voteLines = new Dictionary<DateTime, List<string>>();
                        dt = DateTime.Now.AddMilliseconds(clockDelay);

                        lock (sync)
                        {
                            // 投票対象レースを検索
                            foreach (var voting in 投票候補)
                            {
                                if (voting.Value.status == 投票.Status.処理待ち)
                                {
                                    // Due means voteTime is less than 30 s away, or already past.
                                    if (voting.Value.voteTime.AddSeconds(-30) < dt)
                                    {
                                        if (voting.Value.race.中止 || !voting.Value.属性.isテスト)
                                        {
                                            voting.Value.status = 投票.Status.不成立;
                                            voting.Value.comment = voting.Value.race.中止 ? "レース中止" : "投票不可";
                                            var reportTime = voting.Value.race.締切予定時刻.Date;
                                            if (!voteLines.ContainsKey(reportTime)) voteLines.Add(reportTime, new List<string>());
                                            voteLines[reportTime].Add(voting.Value.ToLine());
                                            outputStandBy = true;
                                        }
                                        else
                                        {
                                            failedVotes.Add(voting.Key, voting.Value);
                                            if (!failedRaces.Contains(voting.Value.race)) failedRaces.Add(voting.Value.race);
                                        }
                                    }
                                }
                            }
                        }
                        foreach (var lines in voteLines)
                        {
                            投票.AppendLines(lines.Value, lines.Key);
                        }

                        // Odds kinds that are not already downloading are started, unless they
                        // were last updated at or after two minutes before the deadline.
                        foreach (var race in failedRaces)
                        {
                            lock (race)
                            {
                                var dtThreshold = race.締切予定時刻.AddMinutes(-2); // 締切２分前以降はアクセスしない
                                if (race.thread３連単 == null && race.三連単更新時刻 < dtThreshold) race.thread３連単 = race.CreateDownloadThread３連単();
                                if (race.thread３連複 == null && race.三連複更新時刻 < dtThreshold) race.thread３連複 = race.CreateDownloadThread３連複();
                                if (race.thread２連単複 == null && race.二連単複更新時刻 < dtThreshold) race.thread２連単複 = race.CreateDownloadThread２連単複();
                                if (race.thread単連勝 == null && race.単複勝更新時刻 < dtThreshold) race.thread単連勝 = race.CreateDownloadThread単連勝();
                                if (race.thread拡連複 == null && race.拡連複更新時刻 < dtThreshold) race.thread拡連複 = race.CreateDownloadThread拡連複();
                            }
                        }
                        // 終了を待つ
                        while (true)
                        {
                            // Polls every 100 ms until every race has cleared all five thread
                            // fields; the download threads are expected to null their own field
                            // when they finish.
                            int i = 0;
                            while (i < failedRaces.Count)
                            {
                                var race = failedRaces[i];

                                lock (race)
                                {
                                    if (race.thread３連単 == null && race.thread３連複 == null && race.thread２連単複 == null && race.thread拡連複 == null && race.thread単連勝 == null) failedRaces.Remove(race);
                                    else i++;
                                }
                            }
                            if (failedRaces.Count == 0) break;
                            Thread.Sleep(100);
                        }

                        // 改めて選定
                        if (0 < failedVotes.Count)
                        {
                            int confirmedTest = 0;
                            voteLines.Clear();
                            // Script candidates are evaluated first, then plain ones; every
                            // survivor becomes 確定.
                            Evaluate(failedVotes, true);
                            Evaluate(failedVotes, false);
                            foreach (var v in failedVotes)
                            {
                                if (v.Value.status != 投票.Status.不成立)
                                {
                                    v.Value.status = 投票.Status.確定;
                                    ++confirmedTest;
                                    var reportTime = v.Value.race.締切予定時刻.Date;
                                    if (!voteLines.ContainsKey(reportTime)) voteLines.Add(reportTime, new List<string>());
                                    voteLines[reportTime].Add(v.Value.ToLine());
                                }
                            }
                            AppUtil.Put(AppUtil.information, string.Format("テスト 確定 {0}", confirmedTest));
                            foreach (var lines in voteLines)
                            {
                                投票.AppendLines(lines.Value, lines.Key);
                            }
                        }

                        if (form != null) if (outputStandBy || 0 < failedVotes.Count) form.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
                    }

                    // Snapshot of today's table, used by the tomorrow check to see when a venue's
                    // last race has run.
                    var todayRaces = 今日のレース;

                    // 直近レースに対して予想、直前情報を収集
                    foreach (var race in RecentRaces(14).Values)
                    {
                        // The venue's next race within 14 minutes gets its forecast and, when
                        // authenticated, its course results and pre-race data.
                        lock (race)
                        {
                            // 予想情報収集
                            if (race.thread予想 == null && race.予想フォーカス == null) race.thread予想 = race.CreateDownloadThread予想();

                            if (BrivoNia.isAuthOK)
                            {
                                race.CreateDownloadThreadコース別成績();
                                if (race.thread直前情報 == null && race.直前情報確定 == false)
                                {
                                    var span = race.締切予定時刻 - dt;
                                    int minute = (int)span.TotalMinutes;
                                    // Pre-race data is fetched when the whole minutes left are
                                    // under 2, or exactly 6 or 12. 12.7 minutes truncates to 12
                                    // and fetches; 11.9 truncates to 11 and does not.
                                    if (minute < 2 || minute == 6 || minute == 12)
                                        race.thread直前情報 = race.CreateDownloadThread直前情報();
                                }
                            }
                        }
                    }

                    dt = DateTime.Now.AddMilliseconds(clockDelay);
                    // With ODDH, every listed race that has a start exhibition is followed. After
                    // 結果待ち2 only the result is fetched while 着順 is missing; after 結果待ち1 the odds
                    // are refreshed and the result is fetched while 三連単払戻 is missing.
                    if (BrivoNia.options.Contains("ODDH")) // オッズ履歴書き込み時
                    {
                        foreach (var race in 掲載レース)
                        {
                            if (!race.中止 && race.スタート展示 != null && 0 < race.スタート展示.Count)
                            {
                                var abandoned = race.締切予定時刻.AddMinutes(結果待ち2);
                                if (abandoned < dt)
                                {
                                    lock (race)
                                    {
                                        if (race.thread結果 == null && race.着順 == null)
                                            race.thread結果 = race.CreateDownloadThread結果();
                                    }
                                    continue;
                                }

                                var starttime = race.締切予定時刻.AddMinutes(結果待ち1);
                                if (dt > starttime)
                                {
                                    lock (race)
                                    {
                                        if (race.thread３連単 == null && race.三連単更新時刻 < dt) race.thread３連単 = race.CreateDownloadThread３連単();
                                        if (race.thread３連複 == null && race.三連複更新時刻 < dt) race.thread３連複 = race.CreateDownloadThread３連複();
                                        if (race.thread２連単複 == null && race.二連単複更新時刻 < dt) race.thread２連単複 = race.CreateDownloadThread２連単複();
                                        if (race.thread単連勝 == null && race.単複勝更新時刻 < dt) race.thread単連勝 = race.CreateDownloadThread単連勝();
                                        if (race.thread拡連複 == null && race.拡連複更新時刻 < dt) race.thread拡連複 = race.CreateDownloadThread拡連複();
                                        if (race.thread結果 == null && race.三連単払戻 == null) race.thread結果 = race.CreateDownloadThread結果();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise results are fetched only for races that carry 確定 candidates,
                        // or 払戻確定 candidates without 着順. Passing dt to 結果必要 skips its candidate
                        // check.
                        var raceList = new List<レース>(); ;
                        lock (sync)
                        {
                            foreach (var b in 投票候補.Values)
                            {
                                switch (b.status)
                                {
                                    case 投票.Status.確定:
                                        if (!raceList.Contains(b.race)) raceList.Add(b.race);
                                        break;
                                    case 投票.Status.払戻確定:
                                        if (b.着順 == null && !raceList.Contains(b.race)) raceList.Add(b.race);
                                        break;
                                }
                            }
                        }
                        foreach (var race in raceList)
                        {
                            lock (race)
                            {
                                if (race.thread結果 == null && 結果必要(race, dt))
                                    race.thread結果 = race.CreateDownloadThread結果();
                            }
                        }
                    }
                    // レース一覧情報チェック 
                    dt = DateTime.Now.AddMilliseconds(clockDelay);
                    // Runs once tomorrow is within six hours. Starting from tomorrow at midnight,
                    // the block first runs at 18:00; after a full success tomorrow moves one more
                    // day, so the next run is at 18:00 the next day.
                    if (tomorrow <= dt.AddHours(6))
                    {
                        bool changed = false;
                        bool check = true;
                        var nextList = new Dictionary<JyoCode, Dictionary<int, レース>>();
                        tomorrow = dt.Date.AddDays(1);

                        bool registered;
                        lock (sync)
                        {
                            registered = 今日明日のレース.ContainsKey(tomorrow);
                        }

                        // Tomorrow is not in the table yet, so the full summary with lists is
                        // downloaded. A venue without a list clears check, so the block repeats
                        // next minute.
                        if (!registered)
                        {
                            try
                            {
                                す = 本日のレース.Download本日のレース(true, tomorrow.ToString("yyyyMMdd"));
                                if (す != null && 0 < す.Count)
                                {
                                    var list = new List<string>();
                                    var allList = new List<string>();
                                    foreach (var jyoInfo in す)
                                    {
                                        if (!jyoInfo.Value.中止)
                                        {
                                            list.Add(((int)jyoInfo.Key).ToString());
                                            var raceList = new Dictionary<int, レース>();
                                            nextList.Add(jyoInfo.Key, raceList);

                                            if (jyoInfo.Value.レース一覧 != null)
                                            {
                                                foreach (var raceInfo in jyoInfo.Value.レース一覧)
                                                {
                                                    raceList.Add(raceInfo.Key, new レース(jyoInfo.Value, raceInfo.Value, raceList));
                                                }
                                                lock (sync)
                                                {
                                                    foreach (var _race in raceList)
                                                    {
                                                        foreach (var 選手 in _race.Value.選手s)
                                                        {
                                                            選手名鑑[選手.登録番号] = 選手.氏名;
                                                        }
                                                    }
                                                }
                                                allList.Add(((int)jyoInfo.Key).ToString());
                                                changed = true;
                                                // The list is dropped from the summary once it has
                                                // been turned into レース objects.
                                                jyoInfo.Value.レース一覧 = null;
                                            }
                                            else
                                            {
                                                check = false;
                                            }
                                        }
                                    }
                                    AppUtil.Put(AppUtil.information, "= " + string.Join(" ", list));
                                    AppUtil.Put(AppUtil.information, "+ " + string.Join(" ", allList));
                                }
                            }
                            catch (Exception e)
                            {
                                AppUtil.Put(AppUtil.caution, string.Format("{0} Exception {1} Trace {2}", tomorrow, e.Message, e.StackTrace));
                            }

                        }
                        else
                        {
                            // Tomorrow is already in the table, so only venues whose table is
                            // still empty are fetched.
                            var _nextList = new List<JyoCode>();
                            lock (sync)
                            {
                                foreach (var jyoCode in 今日明日のレース[tomorrow])
                                {
                                    if (jyoCode.Value.Count == 0)
                                    {
                                        if (todayRaces != null && todayRaces.ContainsKey(jyoCode.Key) && 0 < todayRaces[jyoCode.Key].Count)
                                        {
                                            // A venue racing today waits until 10 minutes after
                                            // its last race in the dictionary before tomorrow's
                                            // list is fetched.
                                            if (dt < todayRaces[jyoCode.Key].Last().Value.締切予定時刻.AddMinutes(10))
                                            {
                                                check = false;
                                            }
                                            else
                                            {
                                                _nextList.Add(jyoCode.Key);
                                            }
                                        }
                                        else
                                        {
                                            // now is minutes of the day. At minutes divisible by
                                            // 5, the fetch is skipped before 1200 (20:00) for
                                            // ミッドナイト venues and before 1155 (19:15) for ナイター
                                            // venues.
                                            var now = dt.Hour * 60 + dt.Minute;
                                            if (す != null && す.ContainsKey(jyoCode.Key) && now % 5 == 0
                                                && (す[jyoCode.Key].開催時間帯 == TimeZone.ミッドナイト && now < 1200 || す[jyoCode.Key].開催時間帯 == TimeZone.ナイター && now < 1155))
                                            {
                                                check = false;
                                            }
                                            else
                                            {
                                                _nextList.Add(jyoCode.Key);
                                            }
                                        }
                                    }
                                    // Every registered venue is copied, so nextList starts as a
                                    // full copy of tomorrow's table.
                                    nextList.Add(jyoCode.Key, jyoCode.Value);
                                }
                            }
                            foreach (var jyoCode in _nextList)
                            {
                                try
                                {
                                    // A null list removes the venue from tomorrow; an empty list
                                    // keeps it and clears check.
                                    var raceInfos = レース概要.Downloadレース一覧(jyoCode, tomorrow.ToString("yyyyMMdd"), int.MaxValue);
                                    if (raceInfos == null)
                                    {
                                        nextList.Remove(jyoCode);
                                        changed = true;
                                        continue;
                                    }

                                    var raceList = new Dictionary<int, レース>();
                                    foreach (var raceInfo in raceInfos)
                                    {
                                        // す must hold this venue; otherwise the exception is
                                        // logged for this venue alone.
                                        raceList.Add(raceInfo.Key, new レース(す[jyoCode], raceInfo.Value, raceList));
                                    }

                                    if (0 < raceList.Count)
                                    {
                                        lock (sync)
                                        {
                                            foreach (var _race in raceList)
                                            {
                                                foreach (var 選手 in _race.Value.選手s)
                                                {
                                                    選手名鑑[選手.登録番号] = 選手.氏名;
                                                }
                                            }
                                        }
                                        AppUtil.Put(AppUtil.information, "+ " + ((int)jyoCode).ToString());
                                        nextList[jyoCode] = raceList;
                                        changed = true;
                                    }
                                    else
                                    {
                                        check = false;
                                    }
                                }
                                catch (Exception e)
                                {
                                    AppUtil.Put(AppUtil.caution, string.Format("{0} {1} {2}", ((int)jyoCode).ToString(), tomorrow, e.Message));
                                }
                            }
                        }
                        // The table is replaced only when something changed, followed by a grid
                        // refresh.
                        if (changed)
                        {
                            lock (sync)
                            {
                                今日明日のレース[tomorrow] = nextList;
                            }
                            if (form != null) form.PostRescheduled();
                        }
                        // A fresh summary is compared with the table. An open venue that is
                        // missing is added with an empty table and clears check, so it gets
                        // fetched in a later minute.
                        if (check)
                        {
                            す = 本日のレース.Download本日のレース(false, tomorrow.ToString("yyyyMMdd"));
                            if (す == null)
                            {
                                check = false;
                            }
                            else
                            {
                                foreach (var q in す)
                                {
                                    if (!nextList.ContainsKey(q.Key) && !q.Value.中止)
                                    {
                                        check = false;
                                        lock (sync)
                                        {
                                            nextList[q.Key] = new Dictionary<int, レース>();
                                            今日明日のレース[tomorrow] = nextList;
                                        }
                                        AppUtil.Put(AppUtil.information, "= " + ((int)q.Key).ToString());
                                    }
                                }
                            }
                        }
                        // Only a fully complete check pushes the next run out by a day.
                        if (check) tomorrow = tomorrow.AddDays(1);
                    }

                    dt = DateTime.Now.AddMilliseconds(clockDelay);
                    if (preClockUpdate < dt)
                    {
                        lock (sync)
                        {
                            // Backups run every 120 minutes plus -10..9 (Random.Next excludes the
                            // upper bound).
                            preClockUpdate = dt.AddMinutes(120 + random.Next(-10, 10));
                            if (BrivoNia.options.Contains("ODDH")) // オッズ履歴書き込み時
                            {
                                // Binary search finds where now falls in the deadline-sorted
                                // 掲載レース; the comparer truncates the gap to whole minutes, so
                                // deadlines under a minute apart compare equal.
                                var index = 掲載レース.BinarySearch(new レース(DateTime.Now, JyoCode.トップページ, 0),
                                    Comparer<レース>.Create((a, b) => (int)((a.締切予定時刻 - b.締切予定時刻).TotalMinutes)));
                                if (index < 0) index = ~index;
                                if (index < 掲載レース.Count && 0 < index)
                                {
                                    preClockUpdate = dt.AddMinutes(60 + random.Next(-10, 10));
                                    var t1 = 掲載レース[index].締切予定時刻;
                                    var レース = 掲載レース[index - 1];
                                    var t = レース.締切予定時刻;
                                    // When the previous race is the last one of its day and has no
                                    // 着順, a backup less than 結果待ち2 + 5 minutes after it is
                                    // rescheduled to 結果待ち2 + 2..6 minutes after its deadline.
                                    if (t.Date < t1.Date && レース.着順 == null)
                                    {
                                        var span = dt - t;
                                        if (span.TotalMinutes < (結果待ち2 + 5))
                                        {
                                            preClockUpdate = t.AddMinutes(結果待ち2 + random.Next(2, 7));
                                        }
                                    }
                                }
                            }
                        }
                        // The backup and its uploads run outside the lock.
                        AppUtil.Put(AppUtil.information, "BU " + preClockUpdate.ToString("yyyy/MM/dd HH:mm:ss"));
                        BackupAndUploadLog();

                        lock (sync)
                        {
                            // 認証状態を再評価
                            dt = DateTime.Now.AddMilliseconds(clockDelay);
                            // Auth is renewed only when more than 5 hours have passed since
                            // confirmation and it is before 08:00. On success the options and
                            // add-ons are reloaded; on failure the BDID is recalculated for today.
                            if (5 < (dt - BrivoNia.confirmedTime).TotalHours && dt.Hour < 8)
                            {
                                bool preAuthOK = BrivoNia.isAuthOK;
                                if (BrivoNia.AuthBDID())
                                {
                                    Config.GetInstance().SetupOption();
                                    userhandler.AuthAddon();
                                }
                                else
                                {
                                    BrivoNia.recalcBDID(new DateTime(dt.Year, dt.Month, dt.Day));
                                }
                                if (form != null)
                                {
                                    if (BrivoNia.isAuthOK != preAuthOK)
                                    {
                                        form.PostMessage((int)Form_メイン.MSG.MODE_CHANGED, 0, 0);
                                    }
                                    form.PostMessage((int)Form_メイン.MSG.UPDATE_BET_TABBING, 0, 0);
                                }
                            }
                        }
                    }

                    // 定期クリア
                    dt = DateTime.Now.AddMilliseconds(clockDelay);
                    // (Hour*60 + Minute)/5 == 96 holds from 08:00 to 08:04, so the clear can run
                    // in up to five consecutive minutes.
                    if ((dt.Hour * 60 + dt.Minute) / 5 == 96)
                    {
                        bool deleted = false;
                        var deletes = new List<int>();
                        lock (sync)
                        {
                            var ts = new List<DateTime>(今日明日のレース.Keys);
                            // 現在日付のデータは保持する
                            if (ts.Contains(dt.Date))
                            {
                                ts.Remove(dt.Date);
                                foreach (var t in ts)
                                {
                                    foreach (var jyoInfo in 今日明日のレース[t])
                                    {
                                        foreach (var race in jyoInfo.Value)
                                        {
                                            if (race.Value != null && race.Value.選手s != null)
                                            {
                                                // Player entries and race tables of old dates are
                                                // emptied before the date is removed.
                                                for (int i = 0; i < race.Value.選手s.Length; i++)
                                                {
                                                    race.Value.選手s[i] = null;
                                                }
                                            }
                                        }
                                        jyoInfo.Value.Clear();
                                    }
                                    今日明日のレース.Remove(t);
                                    deleted = true;
                                    AppUtil.Put(AppUtil.information, string.Format("{0} was deleted", t.ToString("yyyyMMdd")));
                                }
                                if (deleted)
                                {
                                    foreach (var v in 投票候補)
                                    {
                                        // Once a date is dropped, every candidate whose deadline
                                        // has passed is removed along with its tickets.
                                        if (v.Value.race.締切予定時刻 < dt) deletes.Add(v.Key);
                                    }
                                    foreach (var n in deletes)
                                    {
                                        投票候補[n].tickets.Clear();
                                        投票候補.Remove(n);
                                    }
                                }
                            }
                        }
                        if (form != null)
                        {
                            if (deleted) form.PostRescheduled();
                            if (0 < deletes.Count) form.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
                        }
                        // ID numbering is reset only after a date was actually removed.
                        if (deleted) 投票.ClearID();
                    }
                }
                catch (Exception e)
                {
                    AppUtil.Put(AppUtil.caution, string.Format("{2} Exception {0} Trace {1}", e.Message, e.StackTrace, tomorrow));
                }
            }
        }

        /// <summary>
        /// Creates and loads the handler, wires up the no-code script window, compiles and
        /// registers the configured script, and calls Listen last.
        /// </summary>
        void UserhandlerThread()
        {
            userhandler = new Userhandler();
            userhandler.Load(".br", null);
            Form_メイン form = Form_メイン.Instance;
            if (form != null)
            {
                form.PostMessage((int)Form_メイン.MSG.UPDATE_BET_TABBING, 0, 0);

                Form_NoCodeScript nocode = Form_NoCodeScript.GetInstance();
                if (nocode != null)
                {
                    form.SendMessage((int)Form_メイン.MSG.NOCODE_SCRIPT_START, 0, 0);
                    Script.スクリプト追加(nocode.localConfig.key, nocode.noCodeScript);
                    nocode.PostMessage(nocode.noMenu ? (int)Form_NoCodeScript.MSG.INITIALIZE_SCRIPT : (int)Form_NoCodeScript.MSG.INITIALIZE_UIMAP, 0, 0);
                }
                nocode.isRunning = true;
            }

            // スクリプトの起動
            var config = Config.GetInstance();
            // On the "dr" network the configured value goes through Script.ConvertContainsKey
            // first.
            var scriptaddress = config.network == "dr" ? Script.ConvertContainsKey(config.script) : config.script;
            if (!String.IsNullOrEmpty(scriptaddress))
            {
                Assembly asm;
                // A null return from Script.コンパイル is treated as success.
                if (Script.コンパイル(out asm, scriptaddress, true) == null)
                {
                    Script.登録(asm);
                    Form_メイン.Instance.PostMessage((int)Form_メイン.MSG.UPDATE_SCRIPT_DETAIL, 0, 0);
                    // A copy of the script is saved when the options contain Form_メイン.SCRIPT.
                    if (BrivoNia.options.Contains(Form_メイン.SCRIPT))
                    {
                        AppUtil.SaveHiddenLog(BrivoNia.BDID, DateTime.Now.ToString("yyyyMMddHHmmss") + " " + Form_メイン.SCRIPT + ".txt", Config.GetInstance().script, true);
                    }
                }
            }
            userhandler.Listen();
        }

        #endregion

        #region Field

        /// <summary>
        /// Races shown in the grid, sorted by deadline. レースリスト republishes it under sync; it is
        /// null until that first runs.
        /// </summary>
        public List<レース> 掲載レース { get; private set; }

        /// <summary>
        /// Sentinels: -2 shows as null and -1 as an empty string; any other value shows as its
        /// number.
        /// </summary>
        public int _currentBetLimitAmount = -2;
        public int _purchasableBetCount = -2;

        public string currentBetLimitAmount
        {
            get
            {
                if (_currentBetLimitAmount < -1) return null;
                if (_currentBetLimitAmount == -1) return "";
                return _currentBetLimitAmount.ToString();
            }
        }
        public string purchasableBetCount
        {
            get
            {
                if (_purchasableBetCount < -1) return null;
                if (_purchasableBetCount == -1) return "";
                return _purchasableBetCount.ToString();
            }
        }

        /// <summary>
        /// Stores both values, then asks the main form, if any, to redraw them.
        /// </summary>
        public void ReflectLimitAmount(int currentBetLimitAmount, int purchasableBetCount)
        {
            _currentBetLimitAmount = currentBetLimitAmount;
            _purchasableBetCount = purchasableBetCount;
            AppUtil.Put(AppUtil.information, string.Format("ReflectLimitAmount {0} {1}", currentBetLimitAmount, purchasableBetCount));
            Form_メイン form = Form_メイン.Instance;
            if (form != null) form.PostLimitAmount();
        }

        // 開催場情報から中止場と締切変更を反映する
        public void ReflectJyoInfo(string response)
        {
            // An empty response, or the absence of today's table, is logged as "---" and ignored.
            if (string.IsNullOrEmpty(response))
            {
                AppUtil.Put(AppUtil.caution, "---");
                return;
            }

            var nowRaces = 今日のレース;
            if (nowRaces == null)
            {
                AppUtil.Put(AppUtil.caution, "---");
                return;
            }

            bool sended = false;
            // The response is expected to be a JSON object whose jyoInfoList array holds one entry
            // per venue.
            var resultObject = (List<object>)((Dictionary<string, object>)new JSON().Parse(response))["jyoInfoList"];
            for (int i = 0; i < resultObject.Count; i++)
            {
                var jyoInfo = new JyoInfo((Dictionary<string, object>)resultObject[i]);

                if (nowRaces.ContainsKey((JyoCode)jyoInfo.jyoCode))
                {
                    var raceController = nowRaces[(JyoCode)jyoInfo.jyoCode];
                    // A fully cancelled venue cancels all its races; a partly cancelled one
                    // cancels only races whose deadline has not passed; otherwise the next race's
                    // deadline is synced. CacheWrite sits in finally, so the race is saved even if
                    // logging throws.
                    if (jyoInfo.isKaisaiChushi)
                    {
                        foreach (var race in raceController.Values)
                        {
                            if (!race.中止)
                            {
                                try
                                {
                                    AppUtil.Put(AppUtil.information, string.Format("@ {0}", race.レースコード));
                                    race.中止 = true;
                                    sended = true;
                                }
                                finally
                                {
                                    race.CacheWrite();
                                }
                            }
                        }
                    }
                    else if (jyoInfo.isIkouChushi)
                    {
                        var judgableTime = DateTime.Now.AddMilliseconds(clockDelay);
                        foreach (var race in raceController.Values)
                        {
                            if (judgableTime <= race.締切予定時刻 && !race.中止)
                            {
                                try
                                {
                                    AppUtil.Put(AppUtil.information, string.Format("@ {0}", race.レースコード));
                                    race.中止 = true;
                                    sended = true;
                                }
                                finally
                                {
                                    race.CacheWrite();
                                }
                            }
                        }
                    }
                    else if (raceController.ContainsKey(jyoInfo.nextRaceNo))
                    {
                        var validController = raceController[jyoInfo.nextRaceNo];
                        if (validController.締切予定時刻 != jyoInfo.deadlineTimeNextRace)
                        {
                            try
                            {
                                AppUtil.Put(AppUtil.information, string.Format("{0} {1} => {2}", validController.レースコード, validController.締切予定時刻.ToString("HH:mm"), jyoInfo.deadlineTimeNextRace.ToString("HH:mm")));
                                validController.締切予定時刻 = jyoInfo.deadlineTimeNextRace;
                                sended = true;
                            }
                            finally
                            {
                                validController.CacheWrite();
                            }
                        }
                    }
                    else
                    {
                        AppUtil.Put(AppUtil.caution, string.Format("! {0} {1}", jyoInfo.jyoCode, jyoInfo.nextRaceNo));
                    }
                }
                else
                {
                    // A venue not raced today is reported unless it is marked bet-unable or
                    // cancelled.
                    if (!jyoInfo.isBetUnabled && !jyoInfo.isKaisaiChushi)
                        AppUtil.Put(AppUtil.caution, string.Format("! {0}", jyoInfo.jyoCode.ToString()));
                }
            }

            var form = Form_メイン.Instance;
            if (form != null & sended) form.PostRescheduled();
        }

        /// <summary>
        /// For each venue, the open race with the nearest deadline that is more than 0 and at most
        /// max minutes away; max is a boxed int, and null means no limit. With max 14 and races at
        /// +3 and +20, +3 is chosen. Every date is scanned, so tomorrow's races can appear.
        /// </summary>
        public Dictionary<JyoCode, レース> RecentRaces(object max = null)
        {
            var list = new Dictionary<JyoCode, レース>();

            if (今日明日のレース != null)
            {
                var interval = new Dictionary<JyoCode, double>();

                DateTime now = DateTime.Now.AddMilliseconds(clockDelay);
                lock (sync)
                {
                    foreach (var racing in 今日明日のレース.Values)
                    {
                        foreach (var jyoInfo in racing.Values)
                        {
                            foreach (var raceInfo in jyoInfo.Values)
                            {
                                if (!raceInfo.中止)
                                {
                                    double min = (raceInfo.締切予定時刻 - now).TotalMinutes;
                                    if (0 < min)
                                    {
                                        if (max == null || min <= (int)max)
                                        {
                                            if (!interval.ContainsKey(raceInfo.開催場) || min < interval[raceInfo.開催場])
                                            {
                                                list[raceInfo.開催場] = raceInfo;
                                                interval[raceInfo.開催場] = min;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

        public void RecalcVoteTime()
        {
            lock (sync)
            {
                // Only waiting candidates are recomputed. A changed time is logged with the id in
                // hex, and a changed status is written to history.
                if (投票候補 != null)
                {
                    Config.GetInstance();
                    var outputMap = new Dictionary<DateTime, List<string>>();
                    foreach (var voting in 投票候補)
                    {
                        if (voting.Value.status == 投票.Status.処理待ち)
                        {
                            var voteTime = voting.Value.voteTime;
                            var prevStatus = voting.Value.status;
                            voting.Value.RecalcVoteTime();
                            if (voting.Value.voteTime != voteTime) AppUtil.Put(AppUtil.information, string.Format("{0:x} {1} {2} => {3}", voting.Value.id, voting.Value.race.レースコード, voteTime, voting.Value.voteTime));
                            if (voting.Value.status != prevStatus)
                            {
                                var reportTime = voting.Value.race.締切予定時刻.Date;
                                if (!outputMap.ContainsKey(reportTime)) outputMap.Add(reportTime, new List<string>());
                                outputMap[reportTime].Add(voting.Value.ToLine());
                            }
                        }
                        else if (voting.Value.voteTime == DateTime.MinValue)
                        {
                            // Candidates that are no longer waiting but have no vote time get the
                            // race deadline.
                            voting.Value.voteTime = voting.Value.race.締切予定時刻;
                        }
                    }
                    foreach (var lines in outputMap)
                    {
                        投票.AppendLines(lines.Value, lines.Key);
                    }
                }
            }
        }

        /// <summary>
        /// A new dictionary holding the same candidate objects, so changes to a candidate are
        /// visible to every holder. A null race returns all candidates.
        /// </summary>
        public Dictionary<int, 投票> GetVotingCandidate(レース race)
        {
            var clone = new Dictionary<int, 投票>();

            lock (sync)
            {
                if (投票候補 != null)
                {
                    foreach (var v in 投票候補)
                    {
                        if (race == null || v.Value.race == race) clone.Add(v.Key, v.Value);
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// Marks the first matching candidate as 削除, writes it and removes it. The return just
        /// after Remove ends the enumeration, so the changed dictionary is never advanced.
        /// </summary>
        public bool DeleteVotingCandidate(int id)
        {
            lock (sync)
            {
                foreach (var v in 投票候補)
                {
                    if (v.Value.id == id && v.Value.status != 投票.Status.削除)
                    {
                        v.Value.status = 投票.Status.削除;
                        投票.AppendLines(new List<string>(new string[] { v.Value.ToLine() }), v.Value.race.締切予定時刻);
                        投票候補.Remove(v.Key);
                        v.Value.DecreaseID();
                        return true;
                    }
                }
            }
            return false;
        }

        public bool DeleteVotingCandidate(投票.Status status)
        {
            bool idRewind = false;
            // Passing 削除 itself does nothing and returns false.
            if (status != 投票.Status.削除)
            {
                var outputMap = new Dictionary<DateTime, List<string>>();
                lock (sync)
                {
                    var deletes = new List<int>();
                    foreach (var v in 投票候補)
                    {
                        if (v.Value.status == status)
                        {
                            v.Value.status = 投票.Status.削除;
                            // Keys are collected first and removed after the loop, because a
                            // Dictionary cannot be changed while it is being enumerated.
                            deletes.Add(v.Key);
                            var reportTime = v.Value.race.締切予定時刻.Date;
                            if (!outputMap.ContainsKey(reportTime)) outputMap.Add(reportTime, new List<string>());
                            outputMap[reportTime].Add(v.Value.ToLine());
                        }
                    }
                    foreach (var n in deletes)
                    {
                        var value = 投票候補[n];
                        投票候補.Remove(n);
                        value.DecreaseID();
                        idRewind = true;
                    }
                }

                foreach (var lines in outputMap)
                {
                    投票.AppendLines(lines.Value, lines.Key);
                }
            }
            return idRewind;
        }
        /// <summary>
        /// Deletes every candidate not already marked 削除, and returns true when at least one was
        /// removed.
        /// </summary>
        public bool DeleteVotingCandidate()
        {
            bool idRewind = false;
            var outputMap = new Dictionary<DateTime, List<string>>();
            lock (sync)
            {
                var deletes = new List<int>();
                foreach (var v in 投票候補)
                {
                    if (v.Value.status != 投票.Status.削除)
                    {
                        v.Value.status = 投票.Status.削除;
                        deletes.Add(v.Key);
                        var reportTime = v.Value.race.締切予定時刻.Date;
                        if (!outputMap.ContainsKey(reportTime)) outputMap.Add(reportTime, new List<string>());
                        outputMap[reportTime].Add(v.Value.ToLine());
                    }
                }
                foreach (var n in deletes)
                {
                    var value = 投票候補[n];
                    投票候補.Remove(n);
                    value.DecreaseID();
                    idRewind = true;
                }
            }

            foreach (var lines in outputMap)
            {
                投票.AppendLines(lines.Value, lines.Key);
            }
            return idRewind;
        }

        /// <summary>
        /// Earliest first-race deadline per date, rebuilt by レースリスト.
        /// </summary>
        Dictionary<DateTime, DateTime> __初レース締切時刻 = new Dictionary<DateTime, DateTime>();
        public DateTime 初レース締切時刻(DateTime 締切予定時刻)
        {
            var dt = 締切予定時刻.Date;
            lock (sync)
            {
                // DateTime.MaxValue stands for a date not seen by レースリスト yet.
                return __初レース締切時刻.ContainsKey(dt) ? __初レース締切時刻[dt] : DateTime.MaxValue;
            }
        }

        #region レースリスト
        // 内部は race.締切予定時刻 で評価
        public bool レースリスト(DataGridViewRowCollection rows)
        {
            // 締切変更
            List<レース> updated = new List<レース>();
            // 削除されたレース情報
            List<レース> deleted = new List<レース>();
            // 新しく追加されたレース情報
            List<レース> added = new List<レース>();
            #region BODY
            // Edits the grid rows while holding sync, so it runs on the thread that owns the grid.
            // It returns false until a schedule exists.
            lock (sync)
            {
                if (今日明日のレース == null) return false;

                List<レース> recentRaces = new List<レース>();

                // 更新
                for (int y = rows.Count - 1; 0 <= y; y--)
                {
                    // Walking backward keeps Remove from shifting rows that have not been visited
                    // yet.
                    var row = rows[y];
                    var race = (レース)row.Cells[(int)USR_VAR.RACES].Value;
                    // A row stays only while its date is still in the table and its race is not
                    // cancelled; otherwise it is dropped and reported as deleted.
                    if (今日明日のレース.ContainsKey(race.締切予定時刻.Date) && !race.中止)
                    {
                        recentRaces.Add(race);
                        var str = race.締切予定時刻.ToString("MM/dd HH:mm");
                        // The shown "MM/dd HH:mm" text detects a changed deadline, and the hidden
                        // column gets a full sortable timestamp.
                        if ((string)(row.Cells[(int)USR_VAR.時刻].Value) != str)
                        {
                            updated.Add(race);
                            row.Cells[(int)USR_VAR.時刻].Value = str;
                            row.Cells[(int)USR_VAR.抜かれかた].Value = race.締切予定時刻.ToString("yyyy/MM/dd HH:mm");
                        }
                        row.Cells[(int)USR_VAR.STATUS].Value = race.注目;
                    }
                    else
                    {
                        deleted.Add(race);
                        rows.Remove(row);
                    }
                }
                __初レース締切時刻.Clear();
                foreach (var dt in 今日明日のレース)
                {
                    DateTime min = DateTime.MaxValue;
                    foreach (var races in dt.Value.Values)
                    {
                        if (0 < races.Count)
                        {
                            // The first race in each venue's dictionary supplies that venue's
                            // first deadline.
                            DateTime value = races.First().Value.締切予定時刻;
                            if (value < min) min = value;
                            foreach (var race in races.Values)
                            {
                                // Races not already listed, not cancelled and with players get a
                                // new row; six 選手s are expected.
                                if (!recentRaces.Contains(race) && !race.中止 && race.選手s != null)
                                {
                                    recentRaces.Add(race);
                                    added.Add(race);
                                    rows.Add(null, race.締切予定時刻.ToString("MM/dd HH:mm"), race.開催場, race.レース番号, race.選手s[0].氏名, race.選手s[1].氏名, race.選手s[2].氏名, race.選手s[3].氏名, race.選手s[4].氏名, race.選手s[5].氏名, race.注目, race, race.締切予定時刻.ToString("yyyy/MM/dd HH:mm"));
                                }
                            }
                        }
                    }
                    if (min != DateTime.MaxValue) __初レース締切時刻[dt.Key] = min;
                }
                recentRaces.Sort((race1, race2) => race1.締切予定時刻.CompareTo(race2.締切予定時刻));
                掲載レース = recentRaces;
            }
            #endregion

            // The handler is told about updated, deleted and added races outside the lock.
            if (0 < updated.Count || 0 < deleted.Count || 0 < added.Count)
            {
                try
                {
                }
                finally
                {
                    if (userhandler != null) userhandler.Do("Rescheduled", updated, deleted, added);
                }
            }
            // True only when rows were added.
            return (0 < added.Count);
        }
        #endregion
        #endregion

        #region リモート投票
        private レース これからのレース(JyoCode jyoCode, int raceNo, out string message)
        {
            // Finds the race for a remote vote, preferring today's race while it is open. dt
            // starts as tomorrow at midnight on the local clock.
            message = null;
            DateTime dt;
            dt = DateTime.Now;
            dt = dt.AddDays(1);
            dt = dt.Date;
            lock (sync)
            {
                // Today's race goes first while it is still open.
                bool todayOpen = 今日明日のレース.TryGetValue(dt.AddDays(-1), out var 今日) && 今日.TryGetValue(jyoCode, out var 今日table)
                    && 今日table.TryGetValue(raceNo, out var 今日race) && DateTime.Now <= 今日race.締切予定時刻;
                // If today's race is missing or already closed, tomorrow's race of the same venue
                // and number is returned; a cancelled one yields its message instead.
                if (!todayOpen && 今日明日のレース.ContainsKey(dt))
                {
                    var レース一覧 = 今日明日のレース[dt];
                    if (レース一覧.ContainsKey(jyoCode))
                    {
                        var table = レース一覧[jyoCode];
                        if (table.ContainsKey(raceNo))
                        {
                            var race = table[raceNo];

                            if (race.中止)
                            {
                                message = "指定されたレースは中止されました。";
                                return null;
                            }
                            return race;
                        }
                    }
                }
                // Otherwise today's race is reported as closed, cancelled or returned, and a race
                // found nowhere gets the not-found message.
                dt = dt.AddDays(-1);
                if (今日明日のレース.ContainsKey(dt))
                {
                    var レース一覧 = 今日明日のレース[dt];
                    if (レース一覧.ContainsKey(jyoCode))
                    {
                        var table = レース一覧[jyoCode];
                        if (table.ContainsKey(raceNo))
                        {
                            var race = table[raceNo];

                            if (race.締切予定時刻 < DateTime.Now)
                            {
                                message = "指定されたレースは締め切られました。";
                                return null;
                            }
                            if (race.中止)
                            {
                                message = "指定されたレースは中止されました。";
                                return null;
                            }
                            return race;
                        }
                    }
                }
            }
            message = "指定されたレースはみつけられません。";
            return null;
        }

        private bool 投票候補Add(List<投票> 投票候補, レース 対象レース, List<レース> これからの全レース, 投票属性 属性, List<舟券> tickets)
        {
            // A first ticket with amount 0 means no funds were given, and nothing is added.
            if (tickets.First().amount == 0) return false;

            if (対象レース == null)
            {
                // In all-races mode one 投票 is created per race, and every one of them holds the
                // same tickets list.
                foreach (var race in これからの全レース)
                {
                    投票候補.Add(new 投票(race, 属性, tickets, 0, null, 0, 0, -1));
                }
            }
            else
            {
                投票候補.Add(new 投票(対象レース, 属性, tickets, 0, null, 0, 0, -1));
            }
            return true;
        }

        /// <summary>
        /// Grammar: テスト/実投票 switch the mode; a venue plus a race number, or すべて, choose the target;
        /// then an optional kind, a combination, an amount ending in 円 or starting with ¥ or \, and
        /// optional 下限値/上限値 values. Returns -1 on success, or the lexer position of the error with
        /// the message set.
        /// </summary>
        public int ParseVote(bool isTest, string source, out List<投票> 投票候補, out int lineNo, out int fieldNo, out int columnNo, out string message)
        {
            var lexer = new FieldLexer(source, '\0');
            List<レース> raceAll = null;
            投票候補 = new List<投票>();
            double upper, lower;

            lineNo = fieldNo = columnNo = 0;
            message = null;
            var formConfig = Config.GetInstance();
            upper = formConfig.upperLimit;
            lower = formConfig.lowerLimit;
            var tickets = new List<舟券>();
            レース _race = null;
            string token = null;
            // 直前に読んだトークンをもう一度処理する
            bool reuseToken = false;

            while (true)
            {
                // At the end of input, pending tickets are flushed; they must already carry an
                // amount.
                if (!reuseToken && (token = lexer.NextToken()) == null)
                {
                    if (0 < tickets.Count)
                    {
                        if (!投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets))
                        {
                            message = "配分資金が指定されていません";
                            return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                        }
                    }
                    break;
                }
                reuseToken = false;
                switch (token)
                {
                    case "テスト":
                        if (0 < tickets.Count)
                        {
                            if (!投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets))
                            {
                                message = "配分資金が指定されていません";
                                return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                            }
                            tickets = new List<舟券>();
                        }
                        isTest = true;
                        continue;
                    case "実投票":
                        if (0 < tickets.Count)
                        {
                            if (!投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets))
                            {
                                message = "配分資金が指定されていません";
                                return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                            }
                            tickets = new List<舟券>();
                        }
                        isTest = false;
                        continue;
                }
                // すべて also maps to JyoCode.不明, so the token itself is compared to tell it apart
                // from an unknown word.
                JyoCode jyoCode = BoatDef.ToJyoCode(token);
                if (jyoCode != JyoCode.不明 || token == "すべて")
                {
                    if (0 < tickets.Count)
                    {
                        if (!投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets))
                        {
                            message = "配分資金が指定されていません";
                            return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                        }
                        tickets = new List<舟券>();
                    }
                    if (jyoCode == JyoCode.不明)
                    {
                        _race = null;
                        // The list for すべて is built once from non-cancelled races on the date of
                        // now minus one minute and on the following date. At 00:00:30 this scans
                        // yesterday and today, and keeps races closing after 23:59:30.
                        if (raceAll == null)
                        {
                            // 締め切らない前提で取れるだけ
                            raceAll = new List<レース>();
                            DateTime ct = DateTime.Now;
                            ct = ct.AddMilliseconds(clockDelay);
                            DateTime dtYesterDay = ct.AddMinutes(-1);
                            lock (sync)
                            {
                                for (int i = 0; i < 2; ++i)
                                {
                                    ct = dtYesterDay.Date;
                                    var dt = ct.AddDays(i);
                                    if (今日明日のレース.ContainsKey(dt))
                                    {
                                        var レース一覧 = 今日明日のレース[dt];

                                        foreach (var レース開催場情報 in レース一覧)
                                        {
                                            foreach (var race in レース開催場情報.Value)
                                            {
                                                if (!race.Value.中止)
                                                {
                                                    if (dtYesterDay < race.Value.締切予定時刻)
                                                    {
                                                        raceAll.Add(race.Value);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        continue;
                    }
                    token = lexer.NextToken();
                    if (token == null)
                    {
                        message = "レース番号が指定されていません";
                        return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                    }
                    int raceNo;
                    // "5R" parses as 5; only 1 to 12 is accepted.
                    if (!Int32.TryParse(token.Replace("R", ""), out raceNo) || raceNo <= 0 || 12 < raceNo)
                    {
                        message = "レース番号の指定が不正です";
                        return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                    }
                    _race = これからのレース(jyoCode, raceNo, out message);
                    if (_race == null)
                    {
                        // The message from これからのレース is replaced by a generic one.
                        message = string.Format("指定されたレース {0} {1}R はみつけられません", jyoCode, raceNo);
                        return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                    }
                    continue;
                }
                Kachishiki kachishiki;
                int amount;
                List<string> tickets1or2;
                bool scriptVote = false;
                while (true)
                {
                    // The kind is optional; without it the token is taken as the combination
                    // itself.
                    kachishiki = BoatDef.ToKachishiki(token);
                    if (kachishiki != Kachishiki.不明)
                    {
                        if ((token = lexer.NextToken()) == null)
                        {
                            message = "買い目が指定されていません";
                            return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                        }
                    }

                    if (_race == null && raceAll == null)
                    {
                        message = "レースが適正に指定されていません";
                        return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                    }

                    Boolean combination = false;
                    // Tokens with - or = are expanded as combinations; otherwise the kind's box
                    // expansion applies, and an unknown kind falls back to 組合せ and is flagged.
                    if (token.Contains('-') || token.Contains('='))
                    {
                        tickets1or2 = 買い目.組合せ(token);
                    }
                    else
                    {
                        switch (kachishiki)
                        {
                            case Kachishiki.三連単:
                                tickets1or2 = 買い目.三連単ボックス(token);
                                break;
                            case Kachishiki.三連複:
                                tickets1or2 = 買い目.三連複ボックス(token);
                                break;
                            case Kachishiki.二連単:
                                tickets1or2 = 買い目.二連単ボックス(token);
                                break;
                            case Kachishiki.二連複:
                                tickets1or2 = 買い目.二連複ボックス(token);
                                break;
                            default:
                                tickets1or2 = 買い目.組合せ(token);
                                combination = true;
                                break;
                        }
                    }
                    // Only entries found in 舟券.広義買い目集合 are kept, and any kept entry clears the
                    // flag. A token with no valid ticket under an unknown kind is therefore taken
                    // as a script name.
                    for (int i = tickets1or2.Count - 1; 0 <= i; --i)
                    {
                        if (舟券.広義買い目集合.Contains(tickets1or2[i]))
                        {
                            combination = false;
                            continue;
                        }

                        tickets1or2.RemoveAt(i);
                    }

                    if (combination)
                    {
                        // 買い目でなければスクリプト名として扱う
                        if (0 < tickets.Count)
                        {
                            if (!投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets))
                            {
                                message = "配分資金が指定されていません";
                                return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                            }
                        }
                        if (!Script.スクリプト一覧().Contains(token))
                        {
                            message = string.Format("指定されたスクリプト「{0}」は登録されていません", token);
                            return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                        }

                        var voteProp = new 投票属性(isTest, true, false);
                        if (_race == null)
                        {
                            foreach (var race in raceAll)
                            {
                                投票候補.Add(new 投票(race, voteProp, token, -1));
                            }
                        }
                        else
                        {
                            投票候補.Add(new 投票(_race, voteProp, token, -1));
                        }
                        tickets = new List<舟券>();
                        scriptVote = true;
                        break;
                    }
                    if (tickets1or2.Count == 0)
                    {
                        message = string.Format("買い目の指定が不正です ({0})", token);
                        return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                    }
                    // The kind is taken from the first ticket's form and overrides any explicit
                    // kind: "1-2" gives 二連単, "1=2" 二連複, five characters a three-boat kind, and
                    // anything else 単勝.
                    if (tickets1or2.First().Length == 3)
                    {
                        kachishiki = tickets1or2.First().Contains('-') ? Kachishiki.二連単 : Kachishiki.二連複;
                    }
                    else if (tickets1or2.First().Length == 5)
                    {
                        kachishiki = tickets1or2.First().Contains('-') ? Kachishiki.三連単 : Kachishiki.三連複;
                    }
                    else
                    {
                        kachishiki = Kachishiki.単勝;
                    }

                    if ((token = lexer.NextToken()) == null)
                    {
                        message = "最後の投票候補に資金が指定されていません";
                        return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                    }
                    // An amount token ends the inner loop; anything else starts another
                    // combination.
                    if (token.StartsWith("¥") || token.StartsWith("\\") || token.EndsWith("円")) break;

                    // 資金の指定がない買い目は次の資金指定までまとめる
                    if (0 < tickets.Count && 投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets))
                    {
                        tickets = new List<舟券>();
                    }
                    foreach (var ticket in tickets1or2)
                    {
                        tickets.Add(new 舟券(kachishiki, ticket, 0, 0, null, null));
                    }
                }
                if (scriptVote) continue;
                // "¥1,000" becomes 1000 and then 10. Amounts under 100 are rejected, and integer
                // division turns 250 into 2.
                token = token.Replace(",", "").Replace("¥", "").Replace("\\", "").Replace("円", "");

                if (!Int32.TryParse(token, out amount) || amount < 100)
                {
                    message = string.Format("配分資金の指定が不正です ({0})", token);
                    return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                }
                amount /= 100;
                if (tickets.Count == 0)
                {
                    // A single ticket with its own amount is kept apart, so further tickets with
                    // amounts can follow.
                    if (tickets1or2.Count == 1)
                    {
                        tickets.Add(new 舟券(kachishiki, tickets1or2.First(), amount, 0, null, null));
                        continue;
                    }
                }
                else
                {
                    if (tickets.First().amount > 0)
                    {
                        if (tickets1or2.Count == 1)
                        {
                            tickets.Add(new 舟券(kachishiki, tickets1or2.First(), amount, 0, null, null));
                            continue;
                        }
                        else
                        {
                            // Several tickets after tickets with their own amounts first flush
                            // those tickets as a separate candidate.
                            投票候補Add(投票候補, _race, raceAll, new 投票属性(isTest, true, false), tickets);
                            tickets = new List<舟券>();
                        }
                    }
                }
                // Pooled tickets share the candidate's amount. For "1-2-3 1-3-2 ¥1000", 1-2-3
                // waits with amount 0, then 1-3-2 joins it, and one candidate with amount 10 holds
                // both.
                foreach (var ticket in tickets1or2)
                {
                    tickets.Add(new 舟券(kachishiki, ticket, 0, 0, null, null));
                }
                double customLower = lower, customUpper = upper;
                bool limitToken = true;
                // Limit keywords are read until another token appears; that token is kept and
                // handled at the top of the outer loop.
                while (limitToken && (token = lexer.NextToken()) != null)
                {
                    switch (token)
                    {
                        case "下限値":
                            if ((token = lexer.NextToken()) == null)
                            {
                                message = "下限値が指定されていません";
                                return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                            }
                            if (!Double.TryParse(token, out customLower) || customLower < 0)
                            {
                                message = string.Format("下限値の指定が不正です ({0})", token);
                                return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                            }
                            break;
                        case "上限値":
                            if ((token = lexer.NextToken()) == null)
                            {
                                message = "上限値が指定されていません";
                                return lexer.LastField(out lineNo, out fieldNo, out columnNo);
                            }
                            if (!Double.TryParse(token, out customUpper) || customUpper < 0)
                            {
                                message = string.Format("上限値の指定が不正です ({0})", token);
                                return lexer.CurrentField(out lineNo, out fieldNo, out columnNo);
                            }
                            break;
                        default:
                            limitToken = false;
                            break;
                    }
                }
                var voteProp1 = new 投票属性(isTest, true, false);
                if (_race == null)
                {
                    foreach (var race in raceAll)
                    {
                        投票候補.Add(new 投票(race, voteProp1, tickets, amount, null, customLower, customUpper, -1));
                    }
                }
                else
                {
                    投票候補.Add(new 投票(_race, voteProp1, tickets, amount, null, customLower, customUpper, -1));
                }
                tickets = new List<舟券>();
                if (token == null) break;
                reuseToken = true;
            }
            return -1;
        }
        #endregion

        #region TODO
        void InitializeTodo()
        {
            todoCache = new Cache("TODO");
            todoList = new List<string>();
            lock (todoList)
            {
                string txt = todoCache.Read();
                if (string.IsNullOrEmpty(txt)) return;

                using (var sr = new StringReader(txt))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        todoList.Add(line);
                    }
                }
            }
        }

        const string uploadPrefix = "Upload,";
        Cache todoCache;
        List<string> todoList;
        /// <summary>
        /// Optionally writes the content to the named cache, adds the entry once, and saves the
        /// whole list.
        /// </summary>
        public void TodoUpload(string filename, string content = null)
        {
            if (content != null)
            {
                var cache = new Cache(filename);
                cache.Write(content);
            }
            string line = uploadPrefix + filename;
            lock (todoList)
            {
                if (!todoList.Contains(line))
                {
                    todoList.Add(line);
                }
                todoCache.Write(string.Join(Environment.NewLine, todoList));
            }
        }

        public void BackupAndUploadLog()
        {
            // 前日までのキャッシュ
            DateTime yesterday = DateTime.Now.AddDays(-1).Date;

            List<Cache> caches = new List<Cache>();
            lock (todoList)
            {
                foreach (var line in todoList)
                {
                    if (line.StartsWith(uploadPrefix))
                    {
                        caches.Add(new Cache(line.Split(',')[1].Trim()));
                    }
                }
            }

            int challenge;
            // The loop stops at the first entry that was saved and uploaded and whose temporary
            // file was deleted; challenge holds that index, or Count when none was.
            for (challenge = 0; challenge < caches.Count; challenge++)
            {
                var cache = caches[challenge];
                if (File.Exists(cache.cachepath))
                {
                    var outFile = AppUtil.SaveHiddenLog(BrivoNia.BDID, cache.origin, cache.Read(), true);
                    BrivoNia.UploadLog(outFile, false);
                    if (outFile != null && File.Exists(outFile))
                    {
                        File.Delete(outFile);
                        break;
                    }
                }
            }

            // 処理済みの分を todo リストから削除
            var heads = new List<string>();
            // Only entries before index challenge are removed from the list.
            for (int i = 0; i < challenge; i++)
            {
                heads.Add(uploadPrefix + caches[i].origin);
            }
            lock (todoList)
            {
                int i = 0;
                while (i < todoList.Count)
                {
                    // Empty lines are removed as well.
                    if (string.IsNullOrEmpty(todoList[i]) || heads.Contains(todoList[i]))
                    {
                        todoList.RemoveAt(i);
                    }
                    else i++;
                }
                todoCache.Write(string.Join(Environment.NewLine, todoList));
            }

            // 削除対象のファイル
            var removes = new List<string>();

            // キャッシュの日付
            var yearmonths = new List<DateTime>();

            string dir = @".\Cache";

            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*"))
                {
                    var fName = Path.GetFileName(file);
                    // Cache files with _ in their name are deleted seven months after their last
                    // write. Others older than yesterday are queued for deletion, and their dates
                    // are collected.
                    if (fName.Contains("_"))
                    {
                        // _ 付きキャッシュは 7 か月で消す
                        DateTime dtFile = File.GetLastWriteTime(file);
                        if (dtFile.AddMonths(7) < DateTime.Now)
                        {
                            File.Delete(file);
                        }
                    }
                    else
                    {
                        DateTime dtFile = File.GetLastWriteTime(file);
                        if (dtFile < yesterday)
                        {
                            removes.Add(file);
                        }
                        DateTime dtYm = dtFile.Date;
                        if (!yearmonths.Contains(dtYm) && dtYm < yesterday) yearmonths.Add(dtYm);
                    }
                }
            }

            // cache に対応するログの保存
            foreach (var yearmonth in yearmonths)
            {
                // Each collected date's cache is decrypted and saved as a hidden log before the
                // file is removed; a cache that fails to read is deleted right away.
                var cache = new Cache(yearmonth.ToString("yyyyMMdd"));
                if (File.Exists(cache.cachepath))
                {
                    try
                    {
                        string str;
                        using (var sr = new StreamReader(cache.cachepath))
                        {
                            str = sr.ReadToEnd();
                        }
                        using (var crypto = new CryptoReader(str))
                        {
                            var lines = crypto.ReadToEnd();
                            AppUtil.SaveHiddenLog(BrivoNia.BDID, yearmonth.ToString("yyyyMMdd") + ".txt", string.Join(Environment.NewLine, lines), true);
                        }
                    }
                    catch (Exception e)
                    {
                        File.Delete(cache.cachepath);
                        AppUtil.Put(AppUtil.caution, String.Format("Exception {0} Trace {1}", e.Message, e.StackTrace));
                    }
                }
            }
            yearmonths.Sort();

            // ローカルキャッシュの削除
            foreach (var file in removes)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    ;
                }
            }

            // 投票履歴のアップロード
            AppUtil.BackupLog(BrivoNia.BDID);
            BrivoNia.UploadLog();

            // Quick スクリプトの読み込み
            var bds = BrivoNia.BDID2Array(BrivoNia.BDID);

            // Each quick script not yet registered is fetched using the BDID array with its first
            // element replaced by the script name, and then added. The list is cleared afterwards.
            foreach (var script in BrivoNia.quickScript)
            {
                if (!userhandler.roslyn.isRegistered(script))
                {
                    bds[0] = script;
                    var str = BrivoNia.HttpGet(false, "quick/" + BrivoNia.Array2BDID(bds));
                    userhandler.roslyn.AddScript(str);
                }
            }
            BrivoNia.quickScript = new string[] { };
        }
        #endregion
    }
}
