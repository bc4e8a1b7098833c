/*
 * Checks on-disk storage. Cache files are encrypted and read back, and a damaged file is dropped
 * when read. Vote lines are appended to a day's cache and expanded again, with later lines
 * updating a vote's status. A BDID splits back into its parts. Each plain cache test uses a fresh
 * GUID name so runs do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Custom;
using Xunit;

namespace boatrace.Tests
{
    public class StorageTests
    {
        [Fact]
        public void CacheIsEncryptedOnDiskAndReadsBack()
        {
            var cache = new Cache("storage-test " + Guid.NewGuid());
            cache.Write("{\"レース\":\"三連単\"}");
            // The plain word must not appear when the file is read as UTF-8.
            Assert.DoesNotContain("三連単", File.ReadAllText(cache.cachepath, Encoding.UTF8));
            Assert.Equal("{\"レース\":\"三連単\"}", cache.Read());
        }

        [Fact]
        public void DamagedCacheIsDroppedOnRead()
        {
            var cache = new Cache("storage-test " + Guid.NewGuid());
            cache.Write("text");
            // Forty zero bytes replace the encrypted content. Read must then return null and
            // delete the file rather than throw.
            File.WriteAllBytes(cache.cachepath, new byte[40]);
            Assert.Null(cache.Read());
            Assert.False(File.Exists(cache.cachepath));
        }

        [Fact]
        public void VoteLinesAppendAndExpand()
        {
            // TestRaces.Add puts the race in the kernel's day table; Assert.Same later checks that
            // ExpandLines hands back this very object.
            var race = TestRaces.Add(new DateTime(2031, 3, 4, 15, 30, 0), JyoCode.桐生, 7);
            var vote = new 投票(race, new 投票属性(true), new List<舟券> { new 舟券(Kachishiki.三連単, "1-2-3", 3) }, 0, null, 1.5, 200, -1);
            // The day's cache, named yyyyMMdd from the closing time, is reset so only this test's
            // lines are read.
            new Cache(race.締切予定時刻.ToString("yyyyMMdd")).Reset();

            投票.AppendLines(new List<string> { vote.ToLine() }, race.締切予定時刻);
            var read = 投票.ExpandLines(race.締切予定時刻);

            Assert.True(read.ContainsKey(vote.id));
            Assert.Equal(投票.Status.処理待ち, read[vote.id].status);
            Assert.Same(race, read[vote.id].race);
            Assert.Equal(vote.tickets[0].ToString(), read[vote.id].tickets[0].ToString());
            Assert.DoesNotContain("三連単", File.ReadAllText(new Cache(race.締切予定時刻.ToString("yyyyMMdd")).cachepath));

            // A later line changes the vote's status.
            vote.status = 投票.Status.投票エラー;
            投票.AppendLines(new List<string> { vote.ToLine() }, race.締切予定時刻);
            read = 投票.ExpandLines(race.締切予定時刻);
            // A second line for the same id overrides the first, so the last line read for an id
            // wins.
            Assert.Equal(投票.Status.投票エラー, read[vote.id].status);
            Assert.Null(read[vote.id].argument);
        }

        [Fact]
        public void BDIDSplitsBackIntoItsParts()
        {
            var parts = new[] { "0123abcd-4567-89ef-0123-456789abcdef", "0001", "user@DOMAIN" };
            // Array2BDID and BDID2Array must invert each other for parts that hold hyphens and an
            // @.
            Assert.Equal(parts, BrivoNia.BDID2Array(BrivoNia.Array2BDID(parts)));
        }
    }
}
