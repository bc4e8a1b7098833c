/*
 * Tests user scripts and add-ons. A C# source holding two named scripts is compiled and registered
 * once, then run against a race, run from the race window's script page, and named in a text vote;
 * a broken source must give compile errors. The last test encrypts add-on sources with Roslyn and
 * loads them through Userhandler. It adds one more add-on while the folder is watched, then checks
 * that queued Prediction requests run and that the closing request disposes the add-ons. The
 * add-on code reports back to the test only through marker files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Custom;
using Xunit;

namespace boatrace.Tests
{
    [Collection("stand-ins")]
    public class ScriptTests
    {
        /// <summary>
        /// テスト本命 adds two trifecta bets and copies its argument to ss.comment. テスト例外 always throws
        /// with a fixed message. RaceCondition refuses races numbered 6 and above, giving a reason.
        /// </summary>
        const string Source = @"
using System;
using System.Collections.Generic;
using boatrace;
public class テスト本命 : ImitationScript
{
    public override List<string> GetNames() { return new List<string> { ""テスト本命"", ""テスト例外"" }; }
    public override string ExecScript(string name, レースビュー race, 買い目 list, ScriptSystem ss, string arg)
    {
        if (name == ""テスト例外"") throw new InvalidOperationException(""壊れた"");
        list.追加(""1-2-3"", 200);
        list.追加(""1-3-2"", 100);
        ss.comment = arg;
        return null;
    }
    public override string RaceCondition(string name, レースビュー race)
    {
        return race.レース番号 < 6 ? null : ""後半は対象外"";
    }
}";

        /// <summary>
        /// Lazy makes compiling and registering run once across this class's tests, whichever test
        /// comes first. A compile error fails the Assert inside it.
        /// </summary>
        static readonly Lazy<bool> registered = new Lazy<bool>(() =>
        {
            var path = Path.Combine(Path.GetTempPath(), "boatrace-script-" + Guid.NewGuid() + ".cs");
            File.WriteAllText(path, Source);
            // コンパイル returns null on success and hands back the assembly through out; the temporary
            // file is deleted once it is compiled.
            Assert.Null(Script.コンパイル(out Assembly asm, path, true));
            File.Delete(path);
            Script.登録(asm);
            return true;
        });

        [Fact]
        public void CompiledScriptRunsOnARace()
        {
            Assert.True(registered.Value);
            Assert.Contains("テスト本命", Script.スクリプト一覧());
            var race = RaceDataTests.ClosedRace(DateTime.Now.AddDays(-5).ToString("yyyyMMdd"));
            race.Download３連単();
            var ss = new ScriptSystem();
            var bets = Script.試行(race, "テスト本命", "arg", ss, out string reason);
            Assert.Null(reason);
            // The amounts 200 and 100 read back as 2 and 1, so 金額 counts in hundreds of yen. The
            // bets are 三連単 and carry the race's downloaded odds.
            Assert.Equal(new[] { "1-2-3", "1-3-2" }, bets.データ.Select(d => d.買い目));
            Assert.Equal(Kachishiki.三連単, bets.データ[0].kachishiki);
            Assert.Equal(new[] { 2, 1 }, bets.データ.Select(d => d.金額));
            Assert.Equal(race.三連単買い目s["1-2-3"].オッズ, bets.データ[0].oddsValue);
            Assert.Equal("arg", ss.comment);
        }

        [Fact]
        public void ScriptPageAllowsVotingAfterARunWithBetsOnly()
        {
            Assert.True(registered.Value);
            var race = RaceDataTests.ClosedRace(DateTime.Now.AddDays(-5).ToString("yyyyMMdd"));
            race.Download３連単();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                window.Do(f => f.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == "スクリプト").PerformClick());
                var page = window.Field<Page>("page");
                var combo = (ComboBox)typeof(Page_スクリプト).GetField("comboBox_スクリプト", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
                var run = typeof(Page_スクリプト).GetMethod("Button_スクリプト実行_Click", BindingFlags.NonPublic | BindingFlags.Instance);
                // テスト本命 leaves bets, so 候補 must become enabled; テスト例外 throws, so 候補 must stay
                // disabled.
                foreach (var (name, allowed) in new[] { ("テスト本命", true), ("テスト例外", false) })
                {
                    window.Do(f => combo.Text = name);
                    // The handler is queued with BeginInvoke so the test thread stays free to find
                    // and close the message box the handler opens.
                    window.Form.BeginInvoke(new Action(() => run.Invoke(page, new object[] { null, EventArgs.Empty })));
                    // Each run ends with a message box, closed as the user closes it.
                    Form box = null;
                    // Polls for a modal form up to 100 times, 100 ms apart.
                    for (int i = 0; i < 100 && (box = window.Do(f => Application.OpenForms.Cast<Form>().FirstOrDefault(b => b.Modal))) == null; i++) Thread.Sleep(100);
                    // Close runs on the box's own thread through Invoke.
                    box.Invoke(new Action(box.Close));
                    Assert.Equal(allowed, window.Do(f => window.Field<Button>("button_候補").Enabled));
                }
            }
        }

        [Fact]
        public void TextVoteNamesAScript()
        {
            Assert.True(registered.Value);
            var race = MainWindowTests.TomorrowsRaces().First(r => r.レース番号 == 7);
            var kernel = レース情報.GetInstance();
            // ParseVote returns -1 when the text parses. The text names a venue, race 7 and a
            // script, and the vote must point at the same race object the kernel holds.
            Assert.Equal(-1, kernel.ParseVote(true, $"{race.開催場} 7R テスト本命", out var votes, out _, out _, out _, out string message));
            Assert.Equal("テスト本命", votes.Single().funcname);
            Assert.Same(race, votes.Single().race);
            // An unknown script name gives a result other than -1 and a message that repeats the
            // name.
            Assert.NotEqual(-1, kernel.ParseVote(true, $"{race.開催場} 7R 知らない", out votes, out _, out _, out _, out message));
            Assert.Contains("知らない", message);
        }

        [Fact]
        public void ThrowingScriptGivesItsMessage()
        {
            Assert.True(registered.Value);
            // A race built only from time, venue and number is enough here, because テスト例外 throws
            // before it reads the race.
            var race = new レース(new DateTime(2031, 3, 4, 12, 0, 0), JyoCode.戸田, 3);
            Assert.Null(Script.試行(race, "テスト例外", null, new ScriptSystem(), out string reason));
            // The exception's message becomes reason, and the result is null.
            Assert.Equal("壊れた", reason);
            Assert.Null(Script.試行(race, "存在しない", null, new ScriptSystem(), out reason));
            Assert.NotNull(reason);
        }

        [Fact]
        public void BrokenScriptGivesCompileErrors()
        {
            var path = Path.Combine(Path.GetTempPath(), "boatrace-broken-" + Guid.NewGuid() + ".cs");
            // The class derives from ImitationScript but overrides nothing, and compiling it must
            // fail; after the failure, the out assembly is null.
            File.WriteAllText(path, "public class X : boatrace.ImitationScript { }");
            Assert.NotNull(Script.コンパイル(out Assembly asm, path, false));
            File.Delete(path);
            Assert.Null(asm);
        }

        /// <summary>
        /// Builds add-on source headed by key:value comment lines: a fresh ID, the referenced
        /// assemblies including the program's own, the language and the class name. Prediction
        /// writes the race's レースコード to the marker file, and Dispose writes marker.disposed, so the
        /// test can see from outside which calls ran.
        /// </summary>
        static string AddOn(string className, string constructorParameters, string marker) => $@"// ID:{Guid.NewGuid()}
// Date:2026/12/01 10:00:00
// Assembly:System.dll
// Assembly:{typeof(Script).Assembly.Location}
// Type:CSharp
// Source:{className}
using System;
public class {className}
{{
    public {className}({constructorParameters}) {{ }}
    public void Prediction(object[] args)
    {{
        System.IO.File.WriteAllText(@""{marker}"", ((boatrace.レース)args[0]).レースコード);
    }}
    public void Dispose() {{ System.IO.File.WriteAllText(@""{marker}.disposed"", """"); }}
}}";

        [Fact]
        public void AddOnHookReceivesTheKernelsArguments()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "boatrace-addons-" + Guid.NewGuid())).FullName;
            var marker = Path.Combine(folder, "marker.txt");
            var expiredMarker = Path.Combine(folder, "expired.txt");
            var roslyn = new Roslyn();
            // This add-on is encrypted into the folder before Load, so it is there from the start.
            roslyn.Encrypt(AddOn("AddOn3", "string guid, DateTime dt, string option", expiredMarker), Path.Combine(folder, "three.br"));

            var userhandler = new Userhandler();
            userhandler.Load(".br", folder);
            // Put beside the running program, an add-on is loaded by the watcher.
            var four = Path.Combine(folder, "four.br");
            roslyn.Encrypt(AddOn("AddOn4", "string guid, DateTime dt, string option, DateTime expiry", marker), four);
            // The class name must not appear in the file, which shows the source is stored
            // encrypted.
            Assert.DoesNotContain("AddOn4", File.ReadAllText(four));
            // Polls for up to ten seconds until the watcher has registered four.br in roslyn's
            // container.
            for (int i = 0; i < 100 && userhandler.roslyn.GetContainerFile(four) == null; i++) Thread.Sleep(100);
            // Listen runs on its own thread, so the Do calls below queue work for it.
            var listener = new Thread(userhandler.Listen);
            listener.Start();
            var race = new レース(new DateTime(2031, 3, 4, 12, 0, 0), JyoCode.多摩川, 4);
            var later = new レース(new DateTime(2031, 3, 4, 12, 30, 0), JyoCode.多摩川, 5);
            userhandler.Do("Prediction", race);
            // The requests queued before the closing one still run, and it disposes the add-ons.
            userhandler.Do("Prediction", later);
            userhandler.Do(null, null);
            // Join waits up to five seconds, and Dispose follows whether or not the listener has
            // finished.
            listener.Join(5000);
            userhandler.Dispose();
            // Results are read before the folder is deleted and are asserted afterwards, so the
            // folder is removed even when a check fails.
            var hooked = File.Exists(marker) ? File.ReadAllText(marker) : null;
            bool disposed = File.Exists(marker + ".disposed");
            bool expiredRan = File.Exists(expiredMarker);
            Directory.Delete(folder, true);

            // The marker holds the later race's code because the last Prediction overwrote it,
            // which shows that both queued requests ran in order.
            Assert.Equal(later.レースコード, hooked);
            Assert.True(disposed);
            // Its licence refused, the add-on that takes three parameters stays unconstructed.
            Assert.False(expiredRan);
        }
    }
}
