using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace boatrace.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, and they all share the
    /// StandInFixture passed to the constructor.
    /// </summary>
    [Collection("stand-ins")]
    public class MainWindowTests
    {
        readonly StandInFixture standIns;
        public MainWindowTests(StandInFixture standIns) { this.standIns = standIns; }

        /// <summary>Tomorrow's races from the stand-in, in the kernel's table as its download thread puts them.</summary>
        internal static List<レース> TomorrowsRaces()
        {
            var day = DateTime.Now.AddDays(1).ToString("yyyyMMdd");
            var races = new List<レース>();
            foreach (var meeting in 本日のレース.Download本日のレース(true, day).Values)
            {
                // All races of one meeting get this same table, keyed by 概要.Key, and it keeps
                // filling as the later races of the meeting are made.
                var table = new Dictionary<int, レース>();
                foreach (var 概要 in meeting.レース一覧)
                {
                    var race = table[概要.Key] = new レース(meeting, 概要.Value, table);
                    races.Add(TestRaces.Add(race));
                }
            }
            return races;
        }

        [Fact]
        public void RaceListShowsTheKernelsRaces()
        {
            var races = TomorrowsRaces();
            using (var window = new WindowHost<Form_メイン>(() => new Form_メイン()))
            {
                window.Do(f => f.PostRescheduled());
                window.Settle();
                var grid = window.Field<DataGridView>("dataGridView_レース");
                var shown = window.Do(f => grid.Rows.Cast<DataGridViewRow>().Select(r => (レース)r.Cells[(int)USR_VAR.RACES].Value).ToList());
                // The expected set comes first, so every race in the grid must be one of
                // tomorrow's, but the grid may leave some of them out.
                Assert.Superset(new HashSet<レース>(races), new HashSet<レース>(shown));
                var first = races.First();
                // Value is typed object, so == here compares references and finds the row that
                // holds this very race object.
                var row = window.Do(f => grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells[(int)USR_VAR.RACES].Value == first));
                Assert.Equal(first.選手s[0].氏名, window.Do(f => row.Cells[4].Value));
                Assert.Equal(first.締切予定時刻.ToString("MM/dd HH:mm"), window.Do(f => row.Cells[(int)USR_VAR.時刻].Value));
            }
        }

        [Fact]
        public void TextVoteIsAddedToTheVoteList()
        {
            var race = TomorrowsRaces().First(r => r.レース番号 == 3);
            var kernel = レース情報.GetInstance();
            kernel.DeleteVotingCandidate();
            using (var window = new WindowHost<Form_メイン>(() => new Form_メイン()))
            {
                // The text names the venue, race 3, the trifecta 1-2-3 and a stake of ¥200. The
                // kernel is read straight after the click, with no Settle in between.
                window.Do(f => window.Field<TextBox>("textBox_投票").Text = $"{race.開催場} 3R 1-2-3 ¥200");
                window.Do(f => window.Field<Button>("button_投票登録").PerformClick());
                var vote = kernel.GetVotingCandidate(race).Values.Single();
                Assert.Equal(投票.Status.処理待ち, vote.status);
                Assert.True(vote.属性.isテスト);
                Assert.Equal("1-2-3", vote.tickets.Single().kumiban);
                var grid = window.Field<DataGridView>("dataGridView_投票");
                Assert.Equal(投票.Status.処理待ち, window.Do(f => grid.Rows[0].Cells[0].Value));
                Assert.Equal(200, window.Do(f => grid.Rows[0].Cells[3].Value));
            }
            kernel.DeleteVotingCandidate();
        }

        [Fact]
        public void VotesReadBackGetTheirVoteTime()
        {
            var race = TomorrowsRaces().First(r => r.レース番号 == 5);
            var kernel = レース情報.GetInstance();
            kernel.DeleteVotingCandidate();
            var vote = new 投票(race, new 投票属性(true), new List<舟券> { new 舟券(Kachishiki.三連単, "1-2-3", 1) }, 0, null, 0, 10000);
            kernel.AddCandidate(new List<投票> { vote });
            // As a vote read back from the day's file stands before the window takes it.
            vote.voteTime = DateTime.MinValue;
            using (var window = new WindowHost<Form_メイン>(() => new Form_メイン()))
            {
                // The message is posted and settled before the window is disposed; voteTime is
                // checked only after the using block ends.
                window.Do(f => f.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0));
                window.Settle();
            }
            Assert.NotEqual(DateTime.MinValue, vote.voteTime);
            kernel.DeleteVotingCandidate();
        }

        [Fact]
        public void TextVoteTakesTodaysRaceWhileItIsOpen()
        {
            var tomorrow = TomorrowsRaces().First(r => r.レース番号 == 12);
            // This race is today's, with its deadline one second before midnight, so it is still
            // open. Tomorrow's 12R at the same venue also exists, and the parse has to pick this
            // one.
            var today = TestRaces.Add(DateTime.Today.AddDays(1).AddSeconds(-1), tomorrow.開催場, 12);
            // The race is removed in finally so that later tests never see it, even when an
            // assertion fails.
            try
            {
                Assert.Equal(-1, レース情報.GetInstance().ParseVote(true, $"{today.開催場} 12R 1-2-3 ¥100", out var votes, out _, out _, out _, out _));
                Assert.Same(today, votes.Single().race);
            }
            finally { TestRaces.Remove(today); }
        }

        [Fact]
        public void BadRaceNumberIsShownWhereItStands()
        {
            var race = TomorrowsRaces().First();
            using (var window = new WindowHost<Form_メイン>(() => new Form_メイン()))
            {
                var text = window.Field<TextBox>("textBox_投票");
                // The text has a first line and two spaces of indent, so the offset checked below
                // counts from the start of the whole text, not of the line. 13R is outside 1 to
                // 12, and its three characters are selected.
                string source = $"テスト\r\n  {race.開催場} 13R 1-2-3 ¥200";
                window.Do(f => text.Text = source);
                window.Do(f => window.Field<Button>("button_投票登録").PerformClick());
                Assert.Equal("レース番号の指定が不正です", window.Do(f => window.Field<Label>("label_メッセージ").Text));
                Assert.Equal(source.IndexOf("13R"), window.Do(f => text.SelectionStart));
                Assert.Equal(3, window.Do(f => text.SelectionLength));
            }
        }
    }
}
