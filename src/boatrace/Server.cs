/*
 * Runs as a worker that drives one Selenium browser session through login, race pages, bet,
 * discard and deposit screens on commands from a parent process over anonymous pipes. Initialize
 * wraps three pipe ends and starts Receiver on its own thread; Receiver reads command lines from
 * the input pipe, runs each one under the sync lock against the browser, and writes replies back
 * on the output pipe. WaitForExit runs on the calling thread and blocks on a separate control pipe
 * until TERMINATE. It then exchanges PROCTREE with the parent, disposes the browser, hands a
 * process-tree snapshot to KillProcesses and closes the pipes, keeping the output pipe open
 * longest. Put sends log records through that same output pipe once it exists, so logs and replies
 * share one stream that every writer locks.
 */
using System;
using ProcTree = Custom.AppUtil.ProcTree;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using Custom;
using System.Runtime.CompilerServices;
using OpenQA.Selenium;

namespace boatrace
{
    public class Server
    {
        /// <summary>
        /// Single shared instance returned by GetInstance. The static Put logs through this
        /// instance's writer, so records reach the pipe only when this is the instance that was
        /// initialized.
        /// </summary>
        static Server _server = new Server();
        /// <summary>
        /// Counter behind automatic IDs: when Initialize gets no argument, the pre-increment gives
        /// 1 to the first such call, 2 to the next, and so on.
        /// </summary>
        static int _ID = 0;
        /// <summary>
        /// Tags log lines and reply exceptions, seeds Receiver's Random, and is passed to each new
        /// Selenium session.
        /// </summary>
        int ID;
        /// <summary>
        /// Null until a LOGIN builds a session, and null again after WaitForExit disposes it. Every
        /// command from UPDATED on ends Receiver without a reply when it finds this null.
        /// </summary>
        Selenium selenium;
        Thread receiveThread;
        /// <summary>
        /// Command pipe, wrapped by sr and read line by line in Receiver.
        /// </summary>
        AnonymousPipeClientStream pi;
        /// <summary>
        /// Control pipe, wrapped by sx; WaitForExit waits on it for TERMINATE.
        /// </summary>
        AnonymousPipeClientStream px;
        /// <summary>
        /// Output pipe, wrapped by sw. It carries replies, status lines and log blocks to the
        /// parent and is closed last in WaitForExit.
        /// </summary>
        AnonymousPipeClientStream po;
        StreamReader sr;
        StreamReader sx;
        /// <summary>
        /// Written from both the Receiver thread and the thread running WaitForExit. Every write
        /// locks on the writer itself, so a multi-line block such as LOG, record, /LOG stays
        /// contiguous.
        /// </summary>
        StreamWriter sw;
        /// <summary>
        /// Taken while a command runs in Receiver and while the browser session is disposed and
        /// cleared in WaitForExit.
        /// </summary>
        object sync;
        /// <summary>
        /// Set from the LOGIN fields; its BetPassword is typed into the bet and deposit forms.
        /// </summary>
        AuthInfo authinfo = null;

        /// <summary>
        /// Leaves everything unset; only Initialize fills in the pipes, ID and thread.
        /// </summary>
        public Server()
        {
            this.selenium = null;
            this.receiveThread = null;
            this.pi = this.px = this.po = null;
            this.sr = sx = null;
            this.sw = null;
            this.authinfo = null;
            this.sync = new object();
        }

        /// <summary>
        /// Builds one tab-separated record: timestamp with milliseconds, level, caller file name
        /// with caller line in parentheses, managed thread id right-aligned to width 2, and the
        /// message. The compiler supplies the caller details through the attributes, so a caller on
        /// thread 7 gets a fourth field of "[ 7]".
        /// </summary>
        public static void Put(string level, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = null)
        {
            string log = string.Format("{0}\t{1}\t{2}({3})\t[{4,2}]\t{5}",

                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                level,
                Path.GetFileName(filePath),
                lineNumber,
                System.Threading.Thread.CurrentThread.ManagedThreadId,
                message);

            // Reads the singleton's writer, not this instance's. Before Initialize sets it, and
            // after WaitForExit clears it, records go to AppUtil.Put instead of the pipe.
            if (Server._server.sw != null)
            {
                // Locks the same writer the Send methods lock, so the three lines of a log block
                // cannot interleave with a reply written by the other thread.
                lock (Server._server.sw)
                {
                    // The LOG and /LOG lines frame the record so the reader on the pipe can tell
                    // it apart from command replies.
                    Server._server.sw.WriteLine("LOG");
                    Server._server.sw.WriteLine(log);
                    Server._server.sw.WriteLine("/LOG");
                }
            }
            else
            {
                AppUtil.Put(log);
            }
        }

        /// <summary>
        /// Gives callers the same instance that Put logs through.
        /// </summary>
        public static Server GetInstance()
        {
            return Server._server;
        }

        /// <summary>
        /// Takes ownership of the three pipe ends. With all three present it loads the driver, sets
        /// the ID, wraps the pipes in two readers and a writer, and starts Receiver. If any is
        /// missing it disposes the ones it got and starts nothing, leaving sw null so later Send
        /// calls write nothing.
        /// </summary>
        public void Initialize(AnonymousPipeClientStream pi, AnonymousPipeClientStream px, AnonymousPipeClientStream po, string arg = null)
        {
            if (pi == null || px == null || po == null)
            {
                // Dispose failures are swallowed so one faulty pipe does not stop the others from
                // being released.
                if (px != null) { try { px.Dispose(); } catch { } } px = null;
                if (po != null) { try { po.Dispose(); } catch { } } po = null;
                if (pi != null) { try { pi.Dispose(); } catch { } } pi = null;
            }
            else
            {
                // Seleniumドライバー読み込み
                Selenium.SetUpDriver();

                // A given argument must parse as an integer, or int.Parse throws before any stream
                // or thread is set up. For example, arg "3" gives ID 3 and leaves _ID untouched.
                ID = (arg != null) ? int.Parse(arg) : ++_ID;

                this.sr = new StreamReader(this.pi = pi); // 標準入力
                this.sx = new StreamReader(this.px = px); // 標準入力
                this.sw = new StreamWriter(this.po = po); // 標準出力

                // AutoFlush pushes every WriteLine straight onto the pipe, so the parent sees each
                // reply line without waiting for a buffer to fill.
                this.sw.AutoFlush = true;

                // パイプからの受信開始
                this.receiveThread = new Thread(this.Receiver);
                // Started only after sr, sx and sw are assigned, because Receiver reads sr at once
                // and may write to sw.
                this.receiveThread.Start();
            }
        }

        /// <summary>
        /// Shutdown sequence for the caller's thread, to be run after Initialize. It waits for
        /// TERMINATE on the control pipe, exchanges PROCTREE with the parent, closes the browser,
        /// kills child processes and announces TERMINATE. It then closes the input side, gives
        /// Receiver about a second to stop, and closes the output pipe last.
        /// </summary>
        public void WaitForExit()
        {
            // TELEHUNTERから終了要求があるまで待機
            try
            {
                // Lines other than TERMINATE on the control pipe are ignored, and end of stream
                // also ends the wait. An exception from the read is logged and shutdown continues.
                for (string data; (data = this.sx.ReadLine()) != null;)
                {
                    if (data == "TERMINATE") break;
                }
            }
            catch (Exception ex) { Put(AppUtil.caution, ex.Message); }

            // プロセスツリー情報をTELEHUNTERへ送信
            this.SendProcTree();

            // TELEHUNTERから応答があるまで待機
            try
            {
                // The parent's answer is discarded; this read only blocks until the parent has
                // handled PROCTREE.
                this.sx.ReadLine();
            }
            catch (Exception ex) { Put(AppUtil.caution, ex.Message); }

            // プロセスツリー取得
            ProcTree PT = AppUtil.GetProcTree(Process.GetCurrentProcess().Id);

            // The tree snapshot is taken before the session is disposed, so it lists the processes
            // as they were while the browser was alive. Taking sync waits for any command Receiver
            // is running to finish before the session is torn down.
            lock (this.sync)
            {
                // Seleniumを終了
                if (this.selenium != null)
                {
                    this.selenium.Dispose();
                    this.selenium = null;
                }
            }

            // When no tree was obtained, the kill step is skipped.
            if (PT != null)
            {
                // 子プロセスをすべて終了(プロセスID小さい方から順に)
                PT.KillProcesses(false, 0);
            }

            // TELEHUNTERへ終了を通知
            this.SendTerminate();

            // Sx
            if (this.sx != null) { try { this.sx.Dispose(); } catch { } } this.sx = null;
            // The control pipe and its reader are closed before the wait below, together with the
            // command pipe. The writer stays open because Receiver may still log through it.
            if (this.px != null) { try { this.px.Dispose(); } catch { } } this.px = null;

            // Si
            if (this.sr != null) { try { this.sr.Dispose(); } catch { } } this.sr = null;
            if (this.pi != null) { try { this.pi.Dispose(); } catch { } } this.pi = null;

            // Polls ten times at 100 ms, about one second in all, and jumps to EXIT as soon as the
            // thread is missing or stopped.
            for (int count = 0; count < 10; count++)
            {
                Thread.Sleep(100);

                if (receiveThread == null || receiveThread.ThreadState == System.Threading.ThreadState.Stopped) goto EXIT;
            }

            // Thread.Abort is available on .NET Framework. Newer runtimes throw
            // PlatformNotSupportedException instead. Receiver logs the abort through sw, so sw is
            // closed only once it has ended.
            this.receiveThread.Abort();
            this.receiveThread.Join(1000);

        // Both paths meet here. Only now is the output pipe closed, after SendTerminate and any
        // final logs from Receiver.
        EXIT:

            this.receiveThread = null;

            // So
            if (this.sw != null) { try { this.sw.Dispose(); } catch { } } this.sw = null;
            if (this.po != null) { try { this.po.Dispose(); } catch { } } this.po = null;
        }

        // 要素を検索(エラーは登場しない)
        IWebElement FindElementNoEx(IWebDriver driver, By by)
        {
            // Turns any exception from the lookup, not only a missing element, into null. The
            // vote, discard and deposit steps use it as a presence test.
            try
            {
                return driver.FindElement(by);
            }
            catch
            {
                return null;
            }
        }

        // 要素を検索(エラーは登場しない)
        IWebElement FindElementNoEx(IWebElement element, By by)
        {
            // Same null-on-exception lookup, scoped to the children of an element; used to look
            // inside the error popup.
            try
            {
                return element.FindElement(by);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Command loop for the Receiver thread. Each line read names a command, and some commands
        /// take exactly one more line as their argument. Unknown lines match no case and are
        /// ignored. The end of input, a goto EXIT and the outer catch (an exception escaping a
        /// command is logged) all end the loop at EXIT.
        /// </summary>
        public void Receiver()
        {
            // Seeding with ID plus TickCount gives workers started at the same tick different
            // sequences; the values only size the pauses after clicks.
            Random random = new Random(this.ID + System.Environment.TickCount);
            // The vote totals persist across commands. GETREADYTOVOTE sets them, CARRYOUTTOVOTE
            // zeroes them on completion or on a back-to-top error, and DISCARDVOTING acts only
            // when voteCount is positive.
            int voteAmount = 0, voteCount = 0;

            try
            {
                // 標準入力
                for (string data, temp; (data = this.sr.ReadLine()) != null;)
                {
                    // The whole command runs inside the sync lock, so WaitForExit cannot dispose
                    // the session halfway through a command. goto, continue and break all leave
                    // through the lock's implicit release.
                    lock (this.sync)
                    switch (data)
                    {
                        case "TERMINATE":
                            // TERMINATE on the command pipe ends Receiver without sending any
                            // reply.
                            goto EXIT;

                        case "ECHO":
                            // ECHO reads one text line and returns it between ECHO and /ECHO; end
                            // of input instead ends Receiver.
                            if ((temp = this.sr.ReadLine()) == null) goto EXIT; // text

                            // 応答
                            this.SendResponse(data, temp);

                            break;

                        case "LOGIN":
                            // LOGIN takes one line of fields separated by vertical tabs. Fewer
                            // than four fields, or an exception while building or initializing the
                            // session, ends in FAILED.
                            if ((temp = this.sr.ReadLine()) != null) // text
                            {
                                string[] fields = temp.Split('\v');

                                if (3 < fields.Length)
                                {
                                    // The flag is the last field compared with "true", and
                                    // fields[3] goes into AuthInfo only when there are five or
                                    // more fields. For example, a\vb\vc\vtrue gives AuthInfo(a, b,
                                    // c, null) with flag true, while a\vb\vc\vd\vfalse gives
                                    // AuthInfo(a, b, c, d) with flag false.
                                    this.authinfo = (4 < fields.Length) ? new AuthInfo(fields[0], fields[1], fields[2], fields[3]) : new AuthInfo(fields[0], fields[1], fields[2], null);
                                    // Any earlier session is disposed before being replaced by the
                                    // new one.
                                    if (this.selenium != null) this.selenium.Dispose();
                                    this.selenium = new Selenium(ID, this.authinfo, fields[fields.Length - 1] == "true");

                                    try
                                    {
                                        // A non-null result from Initialize is forwarded in a
                                        // LOGIN_COMPLETE reply. A null result is reported as
                                        // ACCOUNT_DISABLED, a bare line with no close marker.
                                        if ((temp = this.selenium.Initialize()) != null)
                                        {
                                            // 応答
                                            this.SendResponse("LOGIN_COMPLETE", temp);
                                        }
                                        else
                                        {
                                            Put(AppUtil.caution, string.Format("アカウントが無効でした [{0}]", this.ID));
                                            lock (this.sw) this.sw.WriteLine("ACCOUNT_DISABLED");
                                        }

                                        // continue skips the SendFailed below for both the success
                                        // and the disabled-account outcome; only an exception
                                        // falls through to it.
                                        continue;
                                    }
                                    catch (Exception ex) { Put(AppUtil.caution, string.Format("{0} [{1}]\r\n{2}", ex.Message, this.ID, ex.StackTrace)); }
                                }
                            }

                            // エラー
                            this.SendFailed();

                            break;

                        case "UPDATED":
                            // This and every later command end Receiver silently when no session
                            // exists, so the parent must send LOGIN first.
                            if (this.selenium == null) goto EXIT;

                            // 応答
                            this.SendResponse(data, this.selenium.Updated());

                            break;

                        case "JYOINFO":
                            if (this.selenium == null) goto EXIT;

                            try
                            {
                                // 応答
                                this.SendResponse(data, this.selenium.DownloadJyoinfo());
                            }
                            catch (Exception ex)
                            {
                                Put(AppUtil.caution, ex.Message);

                                // エラー
                                this.SendFailed();
                            }

                            break;

                        case "RACEINFOS":
                            // The argument is a comma list of code, race-number pairs. Race 0 asks
                            // for the next race under that code, any other number for that race's
                            // update page. For example, "X,0,Y,5" sends one RACEINFO for each
                            // pair, then a closing RACEINFOS.
                            if ((temp = this.sr.ReadLine()) == null || this.selenium == null) goto EXIT; // text

                            string[] temps = temp.Split(',');
                            // Stays null unless a download throws; it then holds the exception
                            // message, the loop stops, and the message goes in the closing
                            // RACEINFOS reply.
                            string text = null;

                            // i steps by 2, taking temps[i] as the code and temps[i + 1] as the
                            // race number.
                            for (int i = 0; i < temps.Length; i += 2)
                            {
                                JyoCode jyoCode = BoatDef.ToJyoCode(temps[i]);
                                // The code conversion and int.Parse run outside the per-race try,
                                // so a malformed pair is handled by Receiver's outer catch rather
                                // than by the break below.
                                int raceNo = int.Parse(temps[i + 1]);

                                try
                                {
                                    string page;

                                    // A page beginning with '@' counts as an error screen. The
                                    // popup's nextScreen button is pressed, the browser returns to
                                    // Selenium.home and the stored home is updated, and continue
                                    // skips the RACEINFO reply for that pair.
                                    if (((page = (raceNo == 0) ? this.selenium.DownloadNextrace(jyoCode) : this.selenium.DownloadRegUpdate(jyoCode, raceNo)).IndexOf('@') == 0))
                                    {
                                        // リトライ
                                        AppUtil.Retry(3, () =>
                                        {
                                            this.selenium.driver.FindElement(By.Id("errorPop")).FindElement(By.Id("nextScreen")).Click();
                                            Selenium.home = this.selenium.MoveTo(Selenium.home); // RTH(RETURN TO HOME)
                                            return;
                                        }); continue;
                                    }

                                    // 応答
                                    this.SendResponse("RACEINFO", page);
                                }
                                catch (Exception ex) { Put(AppUtil.caution, string.Format("Exception {0} Trace {1}", text = ex.Message, ex.StackTrace)); break; }
                            }

                            // 応答
                            this.SendResponse(data, text);

                            break;

                        case "GETREADYTOVOTE":
                            if ((temp = this.sr.ReadLine()) == null || this.selenium == null) goto EXIT; // text

                            try
                            {
                                // Totals are reset before parsing, so a failed request never keeps
                                // counts from an earlier one.
                                voteAmount = 0;
                                voteCount = 0;

                                try
                                {
                                    // The expected shape is an object whose values are arrays of
                                    // arrays, each inner array holding at index 1 an integer the
                                    // parser returns as long. Example: {"k":[["a",3],["b",2]]}
                                    // gives voteCount 2 and voteAmount (3 + 2) × 100 = 500. Any
                                    // other shape fails a cast or a null dereference and is
                                    // answered with INVALIDARGUMENT.
                                    Dictionary<string, object> obj = JSON.Parse(new StringReader(temp)) as Dictionary<string, object>;

                                    foreach (KeyValuePair<string, object> pair in obj)
                                    {
                                        foreach (List<object> list in (pair.Value as List<object>))
                                        {
                                            voteAmount += (int)(long)list[1];
                                            voteCount++;
                                        }
                                    }

                                    // The summed figures are multiplied by 100 to get the amount
                                    // typed into the form.
                                    voteAmount *= 100;
                                }
                                catch
                                {
                                    voteAmount = voteCount = 0;

                                    Put(AppUtil.caution, string.Format("can't solve JSON string {0}", temp));

                                    // エラー
                                    this.SendInvalidArgument();

                                    // This break leaves the switch, so nothing is typed into the
                                    // page.
                                    break;
                                }

                                // The counters record how many attempts each stage took; they
                                // appear in the RTV log lines and in the wrapped exception.
                                int count1 = 0, count2 = 0, count3 = 0;

                                try
                                {
                                    // Bet receives the raw JSON. The stages below then act on the
                                    // page it leaves: press submit once it is enabled, read the
                                    // total and type the amount, then enter the bet password.
                                    selenium.Bet(temp);

                                    AppUtil.Retry(10, () =>
                                    {
                                        count1++;

                                        IWebElement element = this.selenium.driver.FindElement(By.ClassName("btnSubmit"));

                                        // While the button's class still contains "off", the
                                        // lambda throws instead of clicking, leaving the wait to
                                        // AppUtil.Retry and its count of 10.
                                        if (element.GetDomAttribute("class").Contains("off")) throw new Exception("disable yet");

                                        element.Click();
                                    });
                                    // Fifty attempts are allowed for the amount stage, the most of
                                    // the three.
                                    AppUtil.Retry(50, () =>
                                    {
                                        count2++;

                                        Put(AppUtil.information, string.Format("RTV {1} [{3}]", count1, count2, count3, this.selenium.ID));

                                        // temp is reused here and now holds the page's total with
                                        // commas removed, so "1,200" becomes "1200"; READYTOVOTE
                                        // returns this value.
                                        temp = this.selenium.driver.FindElement(By.Id("betconfTotalBetAmount")).Text.Replace(",", "");
                                        // Ten backspaces clear the field before the amount is
                                        // typed, so a repeated attempt does not append to earlier
                                        // input.
                                        this.selenium.driver.FindElement(By.Name("betAmount")).SendKeys(string.Concat(Enumerable.Repeat(Keys.Backspace, 10)) + voteAmount.ToString());
                                    });
                                    AppUtil.Retry(30, () =>
                                    {
                                        count3++;

                                        IWebElement element = this.selenium.driver.FindElement(By.Name("betPassword"));

                                        // The password field is cleared the same way and is left
                                        // empty when no bet password is set.
                                        element.SendKeys(string.Concat(Enumerable.Repeat(Keys.Backspace, 10)));

                                        if (!string.IsNullOrEmpty(authinfo.BetPassword)) element.SendKeys(authinfo.BetPassword);
                                    });

                                    Put(AppUtil.information, string.Format("RTV {0} {1} {2} [{3}]", count1, count2, count3, this.selenium.ID));
                                }
                                catch (Exception ex)
                                {
                                    // The stage counts and the inner exception text are folded
                                    // into one message, so the outer catch logs where it stopped
                                    // before sending FAILED.
                                    throw new Exception(string.Format("RTV {0} {1} {2} [{3}]\r\n{4}\r\n{5}", count1, count2, count3, this.selenium.ID, ex.Message, ex.StackTrace));
                                }

                                // 応答
                                this.SendResponse("READYTOVOTE", temp);
                            }
                            catch (Exception ex)
                            {
                                Put(AppUtil.caution, ex.Message);

                                // エラー
                                this.SendFailed();
                            }

                            break;

                        case "BALANCERELOAD":
                            if (this.selenium == null) goto EXIT;

                            try
                            {
                                // 応答
                                this.SendResponse(data, this.selenium.BalanceReload());
                            }
                            catch (Exception ex) { Put(AppUtil.caution, string.Format("Exception {0} Trace {1}", ex.Message, ex.StackTrace)); this.SendFailed(); }

                            break;

                        case "BALANCEDISPLAY":
                            if (this.selenium == null) goto EXIT;

                            try
                            {
                                // 応答
                                this.SendResponse(data, this.selenium.driver.FindElement(By.Id("currentBetLimitAmount")).Text.Replace(",", "") + "," + this.selenium.driver.FindElement(By.Id("purchasableBetCount")).Text.Replace(",", ""));
                            }
                            catch (Exception ex) { Put(AppUtil.caution, string.Format("Exception {0} Trace {1}", ex.Message, ex.StackTrace)); this.SendFailed(); }

                            break;

                        case "CARRYOUTTOVOTE":
                            if (this.selenium == null) goto EXIT;

                            // CARRYOUTTOVOTE submits the prepared bet and replies DONETOVOTE with
                            // either a result table or a prefixed error text. A "$ " prefix marks
                            // an error after which the page can continue; a "\ " prefix marks one
                            // that sent the page back to the top. Any exception gives FAILED.
                            try
                            {
                                int count1 = 0, count2 = 0, count3 = 0;

                                temp = null;

                                try
                                {
                                    AppUtil.Retry(30, () =>
                                    {
                                        count1++;

                                        IWebElement element = this.selenium.driver.FindElement(By.ClassName("btnSubmit"));

                                        // After each click the thread sleeps 500 × (1 + r) + 200
                                        // ms with r in [0, 1), so from 700 up to just under 1200
                                        // ms, before the next stage looks at the page.
                                        element.Click(); Thread.Sleep((int)(500 * (1 + random.NextDouble())) + 200); return;
                                    });
                                    AppUtil.Retry(30, () =>
                                    {
                                        count2++;

                                        // Cleared on each attempt so text from a failed try is not
                                        // reported.
                                        temp = null;

                                        // Without the OK/Cancel dialog the site showed an error
                                        // instead. Its text is kept with a "$ " prefix, the dialog
                                        // is closed, and count3 = -1 skips the result stage.
                                        if (this.FindElementNoEx(this.selenium.driver, By.ClassName("okcancel")) == null)
                                        {
                                            temp = string.Concat("$ ", this.selenium.driver.FindElement(By.ClassName("errorTxt")).Text);
                                            this.selenium.driver.FindElement(By.Id("close")).Click();
                                            Put(AppUtil.information, string.Format("DTV {0} {1} [{2}]\r\n{3}", count1, count2, this.selenium.ID, temp));
                                            count3 = -1;
                                        }
                                        else
                                        {
                                            this.selenium.driver.FindElement(By.Id("ok")).Click();
                                        }
                                    });
                                    if (0 <= count3)
                                    {
                                        AppUtil.Retry(30, () =>
                                        {
                                            count3++;

                                            // errorForm on the result page: if a link to the vote
                                            // confirmation exists it is followed and the text gets
                                            // "$ "; otherwise the top-page link is followed.
                                            if (this.FindElementNoEx(this.selenium.driver, By.Id("errorForm")) != null)
                                            {
                                                temp = this.selenium.driver.FindElement(By.ClassName("errorTxt")).Text;

                                                IWebElement element = this.FindElementNoEx(this.selenium.driver, By.PartialLinkText("投票確認へ"));

                                                if (element != null)
                                                {
                                                    element.Click(); temp = string.Concat("$ ", temp);
                                                }
                                                else
                                                {
                                                    element = this.selenium.driver.FindElement(By.PartialLinkText("トップへ"));
                                                    // Going back to the top discards the prepared bet,
                                                    // so the totals are zeroed and a later DISCARDVOTING
                                                    // does nothing.
                                                    element.Click(); temp = string.Concat("\\ ", temp); voteCount = voteAmount = 0;
                                                }

                                                Put(AppUtil.information, string.Format("DTV {0} {1} {2} [{3}]\r\n{4}", count1, count2, count3, this.selenium.ID, temp));
                                            }
                                            else
                                            if (this.FindElementNoEx(this.selenium.driver, By.Id("thanksArea")) != null)
                                            {
                                                // thanksArea marks a completed vote. The page source
                                                // is handed to CheatHtml, whose methods take and
                                                // return element positions, and each scan starts
                                                // from position -1.
                                                CheatHtml html = new CheatHtml(this.selenium.driver.PageSource);

                                                List<string> content = new List<string>();
                                                int elem1 = -1;

                                                // First scan: steps through section elements until
                                                // one whose space-split id contains voteListArea.
                                                // Its th cells up to the next closing table tag
                                                // become the first CSV line; if no section matches,
                                                // no such line is added.
                                                for (; ; )
                                                {
                                                    string cls = html.getAttrib(elem1, "id");

                                                    if (cls != null && cls.Split(' ').Contains("voteListArea"))
                                                    {
                                                        // elem2 is the position of the next closing table
                                                        // tag and bounds the cells read.
                                                        int elem2 = html.nextElementByTagName(elem1, "/table");
                                                        List<string> cont = new List<string>();

                                                        // elem1 += 1 moves past the current element so each
                                                        // search finds the next one. The loop stops at the
                                                        // end of the document or at the first th beyond the
                                                        // table's end.
                                                        while (0 <= (elem1 = html.nextElementByTagName(elem1 += 1, "th")) && elem1 < elem2)
                                                        {
                                                            cont.Add(html.getContents(elem1).Trim());
                                                        }

                                                        content.Add(CSV.WriteFields(cont.ToArray(), ','));
                                                        break;
                                                    }

                                                    if ((elem1 = html.nextElementByTagName(elem1 += 1, "section")) < 0) break;
                                                }

                                                // Second scan: the same walk over div elements looks
                                                // for voteListAreaInner, collects the positions of
                                                // every tr before the closing table tag, and makes
                                                // one CSV line per row.
                                                elem1 = -1;

                                                for (; ; )
                                                {
                                                    string cls = html.getAttrib(elem1, "id");

                                                    if (cls != null && cls.Split(' ').Contains("voteListAreaInner"))
                                                    {
                                                        int elem2 = html.nextElementByTagName(elem1, "/table");
                                                        List<int> cord = new List<int>();

                                                        while (0 <= (elem1 = html.nextElementByTagName(elem1 += 1, "tr")) && elem1 < elem2)
                                                        {
                                                            cord.Add(elem1);
                                                        }

                                                        // Each row's line starts with the trimmed contents
                                                        // of the tr itself, then adds each following td
                                                        // until the search passes the next row's position,
                                                        // or the table's end for the last row. Example: rows
                                                        // at 40 and 60 with table end 80 give row one the
                                                        // cells found up to 60 and row two those up to 80.
                                                        for (int count = 0; count < cord.Count; count++)
                                                        {
                                                            List<string> cont = new List<string>();
                                                            elem1 = cord[count];

                                                            for (; ; )
                                                            {
                                                                if (count == cord.Count - 1)
                                                                {
                                                                    if (elem2 < elem1) break;
                                                                }
                                                                else
                                                                {
                                                                    if (cord[count + 1] < elem1) break;
                                                                }

                                                                cont.Add(html.getContents(elem1).Trim());

                                                                if ((elem1 = html.nextElementByTagName(elem1 += 1, "td")) < 0) break;
                                                            }

                                                            content.Add(CSV.WriteFields(cont.ToArray(), ','));
                                                        }

                                                        break;
                                                    }

                                                    if ((elem1 = html.nextElementByTagName(elem1 += 1, "div")) < 0) break;
                                                }

                                                // The lines are joined with Environment.NewLine, but
                                                // SendResponse turns those breaks into tabs, so the
                                                // parent receives one tab-separated line of CSV
                                                // records.
                                                voteCount = voteAmount = 0; temp = string.Join(Environment.NewLine, content.ToArray());
                                                Put(AppUtil.information, string.Format("DTV {0} {1} {2} [{3}]", count1, count2, count3, this.selenium.ID));

                                                // After a completed vote the browser moves to the
                                                // top page, which becomes the stored home.
                                                Selenium.home = this.selenium.MoveTo(JyoCode.トップページ);
                                            }
                                            else
                                            {
                                                // Neither errorForm nor thanksArea is there yet, so
                                                // throwing marks this attempt as failed under
                                                // AppUtil.Retry's count of 30.
                                                throw new Exception();
                                            }
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Same wrapping as the RTV stages, tagged DTV, so the failing
                                    // stage shows in the logged message.
                                    throw new Exception(string.Format("DTV {0} {1} {2} [{3}]\r\n{4}\r\n{5}", count1, count2, count3, this.selenium.ID, ex.Message, ex.StackTrace));
                                }

                                // 応答
                                this.SendResponse("DONETOVOTE", temp);
                            }
                            catch (Exception ex)
                            {
                                Put(AppUtil.caution, ex.Message);

                                // エラー
                                this.SendFailed();
                            }

                            break;

                        case "DISCARDVOTING":
                            if (this.selenium == null) goto EXIT;

                            try
                            {
                                // Acts only when GETREADYTOVOTE left entries; otherwise
                                // DISCARDVOTING is answered straight away. voteCount is zeroed
                                // before the steps run, so a repeat request after a failure does
                                // nothing.
                                if (0 < voteCount)
                                {
                                    voteCount = 0;

                                    int count1 = 0, count2 = 0, count3 = 0;

                                    try
                                    {
                                        AppUtil.Retry(10, () =>
                                        {
                                            count1++;

                                            IWebElement element = this.selenium.driver.FindElement(By.Id("modifyBet"));

                                            element.Click();
                                        });
                                        AppUtil.Retry(10, () =>
                                        {
                                            count2++;

                                            IWebElement element;

                                            // When the remove-all button is present, any error
                                            // popup is acknowledged first. The loop then polls
                                            // every 100 ms until the popup's style contains "
                                            // display: none;" (with the leading space) before
                                            // clicking remove-all.
                                            if ((element = this.FindElementNoEx(this.selenium.driver, By.ClassName("allremove"))) != null)
                                            {
                                                if ((element = this.FindElementNoEx(this.selenium.driver, By.Id("errorPop"))) != null)
                                                {
                                                    element.FindElement(By.Id("ok")).Click();

                                                    while (!this.selenium.driver.FindElement(By.Id("popup")).GetDomAttribute("style").Contains(" display: none;")) Thread.Sleep(100);
                                                }

                                                this.selenium.driver.FindElement(By.ClassName("allremove")).Click();
                                            }
                                            else
                                            if ((element = this.FindElementNoEx(this.selenium.driver, By.Id("errorPop"))) != null)
                                            {
                                                // With no remove-all button but an error popup,
                                                // nextScreen is pressed if present; otherwise the
                                                // popup must offer errorLogout, or the attempt
                                                // throws. Either way count3 = -1 skips the
                                                // confirmation stage.
                                                IWebElement value = this.FindElementNoEx(element, By.Id("nextScreen"));

                                                if (value != null)
                                                {
                                                    value.Click();
                                                }
                                                else
                                                if (this.FindElementNoEx(element, By.Id("errorLogout")) == null)
                                                {
                                                    throw new Exception();
                                                }

                                                Put(AppUtil.information, string.Format("DV {0} {1} [{2}]", count1, count2, this.selenium.ID));

                                                count3 = -1;
                                            }
                                            else
                                            {
                                                // Neither element was found, so the attempt fails.
                                                throw new Exception();
                                            }
                                        });
                                        // count3 still 0 means the remove-all path was taken, so
                                        // the popup that follows it is acknowledged here.
                                        if (0 <= count3)
                                        {
                                            AppUtil.Retry(10, () =>
                                            {
                                                count3++;

                                                this.selenium.driver.FindElement(By.Id("errorPop")).FindElement(By.Id("ok")).Click();
                                                Put(AppUtil.information, string.Format("DV {0} {1} {2} [{3}]", count1, count2, count3, this.selenium.ID));
                                            });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception(string.Format("DV {0} {1} {2} [{3}]\r\n{4}\r\n{5}", count1, count2, count3, this.selenium.ID, ex.Message, ex.StackTrace));
                                    }
                                }

                                // 応答
                                this.SendResponse("DISCARDVOTING", null);
                            }
                            catch (Exception ex)
                            {
                                Put(AppUtil.caution, ex.Message);

                                // エラー
                                this.SendFailed();
                            }

                            break;

                        case "GOTOHOME":
                            if ((temp = this.sr.ReadLine()) == null || this.selenium == null) goto EXIT; // text

                            try
                            {
                                int count1 = 0, count2 = 0;

                                // The argument is converted to a code and the browser is moved
                                // there. MoveTo's result becomes Selenium.home, which RACEINFOS
                                // also returns to when it leaves an error page.
                                JyoCode step1 = BoatDef.ToJyoCode(temp);

                                Selenium.home = this.selenium.MoveTo(step1);

                                try
                                {
                                    AppUtil.Retry(10, () =>
                                    {
                                        count1++;

                                        IWebElement element;

                                        if ((element = this.FindElementNoEx(this.selenium.driver, By.ClassName("allremove"))) != null)
                                        {
                                            // Remove-all is clicked only when its class lacks
                                            // "off"; an "off" button sets count2 = -1 to skip the
                                            // confirmation. If the button is missing altogether,
                                            // count2 stays 0 and the confirmation stage still
                                            // runs.
                                            if (!element.GetDomAttribute("class").Contains("off"))
                                            {
                                                if ((element = this.FindElementNoEx(this.selenium.driver, By.Id("errorPop"))) != null)
                                                {
                                                    element.FindElement(By.Id("ok")).Click();

                                                    while (!this.selenium.driver.FindElement(By.Id("popup")).GetDomAttribute("style").Contains(" display: none;")) Thread.Sleep(100);
                                                }

                                                this.selenium.driver.FindElement(By.ClassName("allremove")).Click();
                                            }
                                            else
                                            {
                                                count2 = -1;
                                            }
                                        }
                                    });

                                    if (0 <= count2)
                                    {
                                        AppUtil.Retry(10, () =>
                                        {
                                            count2++;

                                            this.selenium.driver.FindElement(By.Id("errorPop")).FindElement(By.Id("ok")).Click();
                                        });
                                    }

                                    // The stored home is cast to int so the log shows its numeric
                                    // code.
                                    Put(AppUtil.information, string.Format("RTH {0} {1} {2} [{3}]", count1, count2, (int)Selenium.home, this.selenium.ID));
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception(string.Format("RTH {0} {1} {2} [{3}]\r\n{4}\r\n{5}", count1, count2, (int)Selenium.home, this.selenium.ID, ex.Message, ex.StackTrace));
                                }

                                // 応答
                                this.SendResponse("RETURNTOHOME", null);
                            }
                            catch (Exception ex)
                            {
                                Put(AppUtil.caution, ex.Message);

                                // エラー
                                this.SendFailed();
                            }

                            break;

                        case "DEPOSIT":
                            if ((temp = this.sr.ReadLine()) == null || this.selenium == null) goto EXIT; // text

                            try
                            {
                                int count1 = 0, count2 = 0, count3 = 0;

                                bool success = false;

                                IWebElement payment, element;

                                payment = null;

                                // The argument is the amount to deposit. The menu is opened, the
                                // code sleeps 500 ms per check until list01's style contains "
                                // display: block;", and then the charge entry opens the payment
                                // dialog.
                                if ((element = this.selenium.driver.FindElement(By.Id("gnavi01"))) != null)
                                {
                                    element.Click();

                                    do { Thread.Sleep(500); } while (!this.selenium.driver.FindElement(By.Id("list01")).GetDomAttribute("style").Contains(" display: block;"));

                                    this.selenium.driver.FindElement(By.Id("charge")).Click();

                                    string errMessage = null;

                                    AppUtil.Retry(50, () =>
                                    {
                                        count1++;

                                        // payment is kept outside the lambda because the third
                                        // stage looks up closeCharge inside it.
                                        payment = this.selenium.driver.FindElement(By.Id("payment"));

                                        element = payment.FindElement(By.Id("chargeInstructAmt"));

                                        // Four backspaces clear the amount field before the
                                        // argument is typed; the password field below gets ten.
                                        element.SendKeys(string.Concat(Enumerable.Repeat(Keys.Backspace, 4)) + temp);

                                        element = payment.FindElement(By.Id("chargeBetPassword"));
                                        element.SendKeys(string.Concat(Enumerable.Repeat(Keys.Backspace, 10)));

                                        if (!string.IsNullOrEmpty(this.authinfo.BetPassword))
                                        {
                                            element.SendKeys(authinfo.BetPassword);
                                            element = payment.FindElement(By.Id("executeCharge"));
                                        }
                                        else
                                        {
                                            // With no bet password, the dialog is closed instead
                                            // of executed. Nothing is deposited, so the reply says
                                            // why, and count2/count3 = -1 skip both later stages.
                                            errMessage = "投票パスワード未設定";
                                            count2 = count3 = -1;
                                            element = payment.FindElement(By.Id("closeCharge"));
                                        }

                                        // The same 700 to just under 1200 ms pause as in
                                        // CARRYOUTTOVOTE comes before the chosen button is
                                        // clicked.
                                        Thread.Sleep((int)(500 * (1 + random.NextDouble())) + 200);

                                        element.Click();
                                    });

                                    // Second stage: an OK/Cancel dialog is accepted. Without it,
                                    // the error text is kept, the dialog is closed, and count3 =
                                    // -1 skips the completion stage.
                                    if (0 <= count2)
                                    {
                                        AppUtil.Retry(30, () =>
                                        {
                                            count2++;

                                            if (this.FindElementNoEx(this.selenium.driver, By.ClassName("okcancel")) == null)
                                            {
                                                errMessage = this.selenium.driver.FindElement(By.ClassName("errorTxt")).Text;
                                                this.selenium.driver.FindElement(By.Id("close")).Click();
                                                Put(AppUtil.caution, string.Format("DPG {0} {1} [{2}]\r\n{3}", count1, count2, ID, errMessage));
                                                count3 = -1;
                                            }
                                            else
                                            {
                                                this.selenium.driver.FindElement(By.Id("ok")).Click();
                                            }
                                        });
                                    }

                                    // Third stage: closeChargecomp marks a finished deposit and
                                    // sets success. Otherwise the error popup's text is kept, the
                                    // popup is closed, and the dialog's closeCharge button is
                                    // found and clicked in place of the completion button.
                                    if (0 <= count3)
                                    {
                                        AppUtil.Retry(30, () =>
                                        {
                                            count3++;

                                            if ((element = this.FindElementNoEx(this.selenium.driver, By.Id("closeChargecomp"))) == null)
                                            {
                                                element = this.FindElementNoEx(this.selenium.driver, By.Id("errorPop"));

                                                errMessage = element.FindElement(By.ClassName("errorTxt")).Text;
                                                element.FindElement(By.Id("close")).Click();
                                                Put(AppUtil.caution, string.Format("DPG {0} {1} {2} [{3}]\r\n{4}", count1, count2, count3, this.ID, errMessage));

                                                while ((element = payment.FindElement(By.Id("closeCharge"))) == null) Thread.Sleep(500);
                                            }
                                            else
                                            {
                                                success = true;
                                                Put(AppUtil.information, string.Format("DPG {0} {1} {2} [{3}]", count1, count2, count3, this.ID));
                                            }

                                            element.Click();
                                        });
                                    }

                                    AppUtil.Retry(30, () =>
                                    {
                                        // The reply has three fields, each with commas removed:
                                        // status, limit and purchasable count. For example,
                                        // success with "10,000" and "5" on the page gives
                                        // 入金完了,10000,5; stripping commas from the status keeps the
                                        // field count at three.
                                        temp = ((success == true) ? "入金完了" : errMessage).Replace(",", "") + "," + this.selenium.driver.FindElement(By.Id("currentBetLimitAmount")).Text.Replace(",", "") + "," + this.selenium.driver.FindElement(By.Id("purchasableBetCount")).Text.Replace(",", "");
                                    });

                                    // 応答
                                    this.SendResponse(data, temp);
                                }
                                else
                                {
                                    // When the menu lookup yields null, no reply of any kind is
                                    // sent for this DEPOSIT.
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                Put(AppUtil.caution, ex.Message);

                                // エラー
                                this.SendFailed();
                            }

                            break;
                    }
                }
            }
            catch (Exception ex) { Put(AppUtil.caution, string.Format("Exception {0} Trace {1}", ex.Message, ex.StackTrace)); }

        // Every exit from Receiver disposes the control-pipe reader. WaitForExit catches and logs
        // any exception from its own reads of it.
        EXIT:

            // Sx
            if (this.sx != null) { try { this.sx.Dispose(); } catch { } } this.sx = null;

            return;
        }

        // プロセスツリー情報をTELEHUNTERへ送信
        public void SendProcTree()
        {
            // Each Send method writes nothing while sw is null, that is before Initialize or after
            // WaitForExit closes the output pipe, and locks sw as Put does.
            if (this.sw != null)
            {
                lock (this.sw) this.sw.WriteLine("PROCTREE");
            }
        }

        public void SendTerminate()
        {
            // WaitForExit sends this after the child processes have been handled and before the
            // pipes close.
            if (this.sw != null) { lock (this.sw) this.sw.WriteLine("TERMINATE"); }
        }

        public void SendFailed()
        {
            if (this.sw != null)
            {
                // A single status line with no close marker, unlike SendResponse.
                lock (this.sw) this.sw.WriteLine("FAILED");
            }
        }

        public void SendInvalidArgument()
        {
            if (this.sw != null)
            {
                // Sent only by GETREADYTOVOTE when its JSON argument cannot be read.
                lock (this.sw) this.sw.WriteLine("INVALIDARGUMENT");
            }
        }

        // 応答を送信
        public void SendResponse(string command, string text = null)
        {
            // Frames a reply as the command line, the text line, and the command prefixed with
            // '/'. With null text only the two markers are written, as DISCARDVOTING and
            // RETURNTOHOME do.
            if (this.sw != null)
            {
                lock (this.sw)
                {
                    this.sw.WriteLine(command);

                    if (text != null)
                    {
                        // Line breaks become tabs so the text stays on one line: "a\r\nb\nc" is
                        // sent as "a\tb\tc". CRLF is replaced first so it yields one tab, not two.
                        this.sw.WriteLine(text.Replace("\r\n", "\t").Replace('\r', '\t').Replace('\n', '\t'));
                    }

                    this.sw.WriteLine("/" + command);
                }
            }
        }
    }
}
