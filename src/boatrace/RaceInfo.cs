/*
 * Turns the parsed map for one race into typed data: odds per bet type, sale status per race at
 * the first venue listed, and racer details per boat. Race and boat numbers arrive as one-based
 * string keys and are stored in arrays at index number minus one, each array sized to the largest
 * number seen, so gaps stay null. The selected venue and race come from the first items of two
 * selection lists, and the race's deadline is then looked up in the race array built earlier, so
 * that array must be filled first.
 */
using System;
using System.Collections.Generic;

namespace boatrace
{
    /// <summary>
    /// Absence flags for one boat, read from its entry under absentBoatDetailMap.
    /// </summary>
    public class BoatMap
    {
        public bool isAbsent { get; private set; }
        public bool isNoEntry { get; private set; }

        public BoatMap(Dictionary<string, object> source)
        {
            isAbsent = (bool) source["isAbsent"];
            isNoEntry = (bool) source["isNoEntry"];
        }
    }

    public class RaceMap
    {
        public string deadlineTime { get; private set; }
        public bool isNoRace { get; private set; }
        public BoatMap[] boatMap { get; private set; }
        public bool isAfterDeadline { get; private set; }
        public bool isCanceled { get; private set; }
        public bool isAvailable { get; private set; }

        /// <summary>
        /// Formats the deadline and copies the flags, then gathers boat entries whose keys parse as
        /// integers; an entry whose key or value fails to convert is skipped by the empty catch.
        /// </summary>
        public RaceMap(Dictionary<string,object> source)
        {
            string strTime = (string) source["deadlineTime"];
            // "1530" becomes "15:30"; a string shorter than two characters makes Substring throw.
            deadlineTime = strTime.Substring(0, 2) + ":" + strTime.Substring(2);
            isNoRace = (bool) source["isNoRace"];
            isAfterDeadline = (bool) source["isAfterDeadline"];
            isCanceled = (bool) source["isCanceled"];
            isAvailable = (bool) source["isAvailable"];
            int maxBoatNo = 0;
            Dictionary<int, BoatMap> bmap = new Dictionary<int, BoatMap>();
            Dictionary<string, object> boatMapList = (Dictionary<string, object>) source["absentBoatDetailMap"];
            foreach (var item in boatMapList)
            {
                try
                {
                    int boatNo = int.Parse(item.Key);

                    // The maximum is raised before the entry is built, so a boat whose value fails
                    // to convert still widens the array but leaves its slot null: keys "1" and "3"
                    // give a length-3 array with index 1 empty.
                    if (maxBoatNo < boatNo)
                        maxBoatNo = boatNo;
                    bmap[boatNo - 1] = new BoatMap((Dictionary<string, object>) item.Value);
                }
                catch
                {
                }
            }
            // With no usable keys boatMap stays null rather than an empty array, so readers must
            // check for null.
            if (0 < maxBoatNo)
            {
                boatMap = new BoatMap[maxBoatNo];
                foreach (var item in bmap)
                    boatMap[item.Key] = item.Value;
            }
        }
    }

    public class RacerMap
    {
        public string name { get; private set; }
        public int age { get; private set; }
        public string period { get; private set; }
        public string classification { get; private set; }
        public string affiliate { get; private set; }
        public string hometown { get; private set; }
        public bool isWoman { get; private set; }

        /// <summary>
        /// age must be a boxed long; period, affiliate and hometown are trimmed of surrounding
        /// spaces, while name and classification are kept as given.
        /// </summary>
        public RacerMap(Dictionary<string,object> source)
        {
            name = (string) source["name"];
            age = (int) (long) source["age"];
            period = ((string) source["period"]).Trim();
            classification = (string) source["classification"];
            affiliate = ((string) source["affiliate"]).Trim();
            hometown = ((string) source["hometown"]).Trim();
            isWoman = (bool) source["isWoman"];
        }
    }

    public class RaceInfo
    {
        public JyoCode jyoCode { get; private set; }
        public int raceNo { get; private set; }
        public string deadlineTime { get; private set; }
        public int totalRaceDays { get; private set; }
        public bool isLastDate { get; private set; }
        /// <summary>
        /// Odds for single-value bet types, keyed by the Kachishiki integer value and then by
        /// kumiban.
        /// </summary>
        public Dictionary<int, Dictionary<string,string>> oddsDetail { get; private set; }
        /// <summary>
        /// Odds for 複勝 and 拡連複, where each kumiban maps to a two-item array of minimum then maximum
        /// odds.
        /// </summary>
        public Dictionary<int,Dictionary<string,string[]>> oddsDetail2 { get; private set; }
        public RaceMap[] raceMap { get; private set; }
        public RacerMap[] racerMap { get; private set; }
        public string oddsCalculatedTime { get; private set; }
        public string oddsUpdateTime { get; private set; }

        public RaceInfo(Dictionary<string,object> source)
        {
            object obj = source["oddsDetailListByKachishiki"];
            oddsDetail = new Dictionary<int, Dictionary<string, string>>();
            oddsDetail[(int) Kachishiki.単勝] = new Dictionary<string, string>();
            oddsDetail[(int) Kachishiki.二連単] = new Dictionary<string, string>();
            oddsDetail[(int) Kachishiki.二連複] = new Dictionary<string, string>();
            oddsDetail[(int) Kachishiki.三連単] = new Dictionary<string, string>();
            oddsDetail[(int) Kachishiki.三連複] = new Dictionary<string, string>();
            oddsDetail2 = new Dictionary<int, Dictionary<string, string[]>>();
            oddsDetail2[(int) Kachishiki.複勝] = new Dictionary<string, string[]>();
            oddsDetail2[(int) Kachishiki.拡連複] = new Dictionary<string, string[]>();
            // Each bet type's list is read from the odds map under its integer value as a string,
            // for example "3" for a type whose value is 3. Every listed type must be present or
            // the lookup throws, and a repeated kumiban keeps the last odds.
            foreach (var val in new Kachishiki[] {Kachishiki.単勝, Kachishiki.二連単, Kachishiki.二連複, Kachishiki.三連単, Kachishiki.三連複})
            {
                Dictionary<string, string> record = oddsDetail[int.Parse(((int) val).ToString())];
                foreach (var item in (List<object>) ((Dictionary<string, object>) obj)[((int) val).ToString()])
                {
                    string key = (string) ((Dictionary<string, object>) item)["kumiban"];
                    string value = (string) ((Dictionary<string, object>) item)["oddsValue"];
                    record[key] = value;
                }
            }
            // These two types give a range instead of one figure, so both bounds are kept in the
            // order min, max.
            foreach (var val in new Kachishiki[] {Kachishiki.複勝, Kachishiki.拡連複})
            {
                Dictionary<string, string[]> record = oddsDetail2[int.Parse(((int) val).ToString())];
                foreach (var item in (List<object>) ((Dictionary<string, object>) obj)[((int) val).ToString()])
                {
                    string key = (string) ((Dictionary<string, object>) item)["kumiban"];
                    string valMin = (string) ((Dictionary<string, object>) item)["minOddsValue"];
                    string valMax = (string) ((Dictionary<string, object>) item)["maxOddsValue"];
                    record[key] = new string[] { valMin, valMax};
                }
            }

            raceMap = null;
            {
                int maxRaceNo = 0;
                Dictionary<int, RaceMap> rmap = new Dictionary<int, RaceMap>();
                obj = source["jyoRaceHatsubaiMap"];
                // Only the first venue in jyoRaceHatsubaiMap is read, because the loop ends with
                // break; totalRaceDays and isLastDate come from that venue, and an empty map
                // leaves them at their defaults with raceMap null.
                foreach (var item in (Dictionary<string, object>) obj)
                {
                    totalRaceDays = int.Parse((string) ((Dictionary<string, object>) item.Value)["totalRaceDays"]);
                    isLastDate = (bool) ((Dictionary<string, object>) item.Value)["isLastDate"];
                    Dictionary<string, object> raceMapList =
                        (Dictionary<string, object>) ((Dictionary<string, object>) item.Value)["hatsubaiDetailMapByRace"];
                    foreach (var item2 in raceMapList)
                    {
                        try
                        {
                            int raceNo = int.Parse(item2.Key);

                            if (maxRaceNo < raceNo)
                                maxRaceNo = raceNo;
                            // Race entries follow the same one-based to zero-based rule as boats,
                            // with failing entries skipped.
                            rmap[raceNo - 1] = new RaceMap((Dictionary<string, object>) item2.Value);
                        }
                        catch
                        {
                        }
                    }
                    break;
                }
                if (0 < maxRaceNo)
                {
                    raceMap = new RaceMap[maxRaceNo];
                    foreach (var item in rmap)
                        raceMap[item.Key] = item.Value;
                }
            }

            racerMap = null;
            {
                int maxBoatNo = 0;
                Dictionary<int, RacerMap> rmap = new Dictionary<int, RacerMap>();
                obj = source["racerMap"];
                // Racers are keyed by boat number and placed the same way, so racerMap[0] is boat
                // 1.
                foreach (var item2 in (Dictionary<string, object>) obj)
                {
                    try
                    {
                        int boatNo = int.Parse(item2.Key);

                        if (maxBoatNo < boatNo)
                            maxBoatNo = boatNo;
                        rmap[boatNo - 1] = new RacerMap((Dictionary<string, object>) item2.Value);
                    }
                    catch
                    {
                    }
                }
                if (0 < maxBoatNo)
                {
                    racerMap = new RacerMap[maxBoatNo];
                    foreach (var item in rmap)
                        racerMap[item.Key] = item.Value;
                }
            }

            string str = (string) source["oddsCalculatedTime"];
            // Odds times arrive as four-digit strings and gain a colon, "0945" giving "09:45".
            oddsCalculatedTime = str.Substring(0, 2) + ":" + str.Substring(2);
            str = (string) source["oddsUpdateTime"];
            oddsUpdateTime = str.Substring(0, 2) + ":" + str.Substring(2);
            obj = source["selectionResultJyoList"];
            // Only the first item of each selection list is used; an empty list throws
            // ArgumentOutOfRangeException.
            jyoCode = (JyoCode) int.Parse((string) ((List<object>) obj)[0]);
            obj = source["selectionResultRaceNoList"];
            raceNo = int.Parse((string) ((List<object>) obj)[0]);

            // Needs raceMap to be non-null with a filled slot for raceNo, otherwise this line
            // throws, so the selected race must appear in the first venue's sale map.
            deadlineTime = raceMap[raceNo - 1].deadlineTime;
        }
    }
}
