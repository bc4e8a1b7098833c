/*
 * Builds a no-code script through Form_NoCodeScript's private methods, saves it, reloads the
 * configuration and runs the script with Script against two closed races at different venues. Only
 * the race at the venue named in the venue condition gets bets.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace boatrace.Tests
{
    [Collection("stand-ins")]
    public class NoCodeScriptTests
    {
        readonly StandInFixture standIns;
        public NoCodeScriptTests(StandInFixture standIns) { this.standIns = standIns; }

        /// <summary>
        /// GetMethod looks the method up by name alone, so a name with overloads would throw
        /// AmbiguousMatchException.
        /// </summary>
        static object Call(Form_NoCodeScript form, string name, params object[] args) =>
            typeof(Form_NoCodeScript).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        [Fact]
        public void SavedScriptRunsItsConditions()
        {
            var day = DateTime.Now.AddDays(-6).ToString("yyyyMMdd");
            var venues = 本日のレース.Download本日のレース(false, day).Keys.ToList();
            var named = RaceDataTests.ClosedRace(day, venues[0]);
            var other = RaceDataTests.ClosedRace(day, venues[1]);
            named.Download３連単();
            other.Download３連単();

            var form = Form_NoCodeScript.GetInstance();
            form.Prepare();
            Assert.False(form.noMenu);
            var venue = (ConditionTab)Call(form, "条件追加", Form_NoCodeScript.Category.レース条件, TabPage_会場条件.KEY);
            venue.FromText(new[] { ConditionTab.INCLUDED, venues[0].ToString() });
            var add = (ConditionTab)Call(form, "条件追加", Form_NoCodeScript.Category.買い目条件, TabPage_組番条件.KEY);
            // 1-23-234 expands to 1-2-3, 1-2-4, 1-3-2 and 1-3-4. After the removal below drops
            // 1-3-2, three bets remain, and the stake of 200 reads back as 金額 2.
            add.FromText(new[] { ConditionTab.ADD, "200", "1-23-234" });
            var remove = (ConditionTab)Call(form, "条件追加", Form_NoCodeScript.Category.買い目条件, TabPage_組番条件.KEY);
            remove.FromText(new[] { ConditionTab.REMOVE, "100", "1-3-2" });
            ((TextBox)typeof(Form_NoCodeScript).GetField("textBox_名前", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = "会場テスト";
            Call(form, "保存");

            // A fresh NoCodeScriptConfig reads back what 保存 stored, so the checks that follow
            // cover the saved copy, not the form's own state.
            form.localConfig = new NoCodeScriptConfig(Config.GetInstance(), "NoCodeScript");
            Assert.True(form.localConfig.userScripts.ContainsKey("会場テスト"));
            form.isRunning = true;
            Script.スクリプト追加(form.localConfig.key, form.noCodeScript);
            Assert.Contains("会場テスト", Script.スクリプト一覧());

            var bets = Script.試行(named, "会場テスト", null, new ScriptSystem(), out string reason);
            Assert.Null(reason);
            Assert.Equal(new[] { "1-2-3", "1-2-4", "1-3-4" }, bets.データ.Select(d => d.買い目).OrderBy(x => x));
            Assert.All(bets.データ, d => Assert.Equal(2, d.金額));

            // The race at the other venue gets null and a reason naming its venue, the same text
            // that レース条件 returns.
            Assert.Null(Script.試行(other, "会場テスト", null, new ScriptSystem(), out reason));
            Assert.Contains(other.開催場.ToString(), reason);
            Assert.Equal(reason, Script.レース条件(other, "会場テスト"));
        }
    }
}
