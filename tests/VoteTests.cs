using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Custom;
using Xunit;

namespace boatrace.Tests
{
    [Collection("stand-ins")]
    public class VoteTests
    {
        readonly StandInFixture standIns;
        public VoteTests(StandInFixture standIns) { this.standIns = standIns; }

        static 投票 Vote(レース race, bool test, string kumiban) =>
            new 投票(race, new 投票属性(test), new List<舟券> { new 舟券(Kachishiki.三連単, kumiban, 2) }, 0, null, 0, 10000);

        [Fact]
        public void ConfirmedTestVotesAreSettledByTheResult()
        {
            var day = DateTime.Now.AddDays(-6);
            var race = RaceDataTests.ClosedRace(day.ToString("yyyyMMdd"), number: 8);
            var order = standIns.site.Order(standIns.site.GetRace(day.Date, (int)race.開催場, race.レース番号));
            var votes = new List<投票> { Vote(race, true, $"{order[0]}-{order[1]}-{order[2]}"), Vote(race, true, $"{order[2]}-{order[1]}-{order[0]}") };
            var kernel = レース情報.GetInstance();
            kernel.AddCandidate(votes);
            // As the kernel's vote step leaves test votes that pass.
            votes.ForEach(v => v.status = 投票.Status.確定);
            Assert.NotNull(race.Download結果());
            // The add-on hooks of the refund step go to the userhandler that the running kernel has.
            kernel.userhandler = new Userhandler();
            try
            {
                Assert.True(kernel.払戻確定(race));
                Assert.All(votes, v => Assert.Equal(投票.Status.払戻確定, v.status));
                Assert.Equal(race.三連単払戻.Single().払戻金 * 2, votes[0].refund);
                Assert.Equal(0, votes[1].refund);
            }
            finally
            {
                kernel.userhandler = null;
                votes.ForEach(v => kernel.DeleteVotingCandidate(v.id));
            }
        }

        [Fact]
        public void RealVoteWithoutALicenceIsRefused()
        {
            BrivoNia.AuthBDID();
            Assert.False(BrivoNia.isAuthOK);
            var config = Config.GetInstance();
            int accTiming = config.accTiming;
            // A kernel of its own, so that the day's races it downloads leave the other tests' alone.
            var kernel = new レース情報();
            // Two days ahead: a day whose votes the kernel does not read back at its start.
            var vote = Vote(RaceWindowTests.LaterRace(), false, "1-2-3");
            kernel.AddCandidate(new List<投票> { vote });
            vote.voteTime = DateTime.Now;
            try
            {
                // The kernel acts at (60 - accTiming) seconds into a minute: a few seconds from now.
                config.Set("accTiming", (60 - (DateTime.Now.Second + 5) % 60) % 60);
                kernel.Start();
                for (int i = 0; i < 750 && vote.status == 投票.Status.処理待ち; i++) Thread.Sleep(100);
            }
            finally
            {
                config.Set("accTiming", accTiming);
                foreach (var name in new[] { "boatraceThread", "teleboatThread", "userhandlerThread" })
                {
                    (typeof(レース情報).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kernel) as Thread)?.Abort();
                }
                kernel.userhandler?.Dispose();
            }
            Assert.Equal(投票.Status.不成立, vote.status);
            Assert.Equal("投票不可", vote.comment);
            Assert.Equal(0, TELEBOAT.GetInstance().manager.Count);
        }
    }
}
