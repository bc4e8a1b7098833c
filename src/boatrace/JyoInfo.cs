/*
 * Builds a read-only snapshot of one venue's status from a parsed key-value map, filling every
 * property in the constructor. Each key looked up must be present, since the dictionary indexer
 * throws KeyNotFoundException on a missing key. Numeric fields arrive as strings and are parsed,
 * with null read as 0. Flags arrive as boxed booleans, and each Zenjitsu-prefixed property is read
 * from its own key alongside the matching plain one.
 */
using System;
using System.Collections.Generic;

namespace boatrace
{
    public class JyoInfo
    {
        public int jyoCode { get; private set; }
        public int nextRaceNo { get; private set; }
        public DateTime deadlineTimeNextRace { get; private set; }
        public bool isMikaisai { get; private set; }
        public bool isIkouChushi { get; private set; }
        public string grade { get; private set; }
        public string zenjitsuGrade { get; private set; }
        public int totalRaceDays { get; private set; }
        public int zenjitsuTotalRaceDays { get; private set; }
        public bool isFinalDay { get; private set; }
        public bool isZenjitsuFinalDay { get; private set; }
        public bool isDayGame { get; private set; }
        public bool isZenjitsuDayGame { get; private set; }
        public string nightGame { get; private set; }
        public string zenjitsuNightGame { get; private set; }
        public bool isBetUnabled { get; private set; }
        public bool isZenjitsuBetUnabled { get; private set; }
        public bool isHatubaiMae { get; private set; }
        public bool isZenjitsuHatubaiMae { get; private set; }
        public bool isHatubaiChu { get; private set; }
        public bool isZenjitsuHatubaiChu { get; private set; }
        public bool isKaisaiChushi { get; private set; }
        public bool isZenjitsuKaisaiChushi { get; private set; }
        public bool isHatubaiShuryou { get; private set; }
        public bool isZenjitsuHatubaiShuryou { get; private set; }
        public bool isJustBeforeDeadline { get; private set; }
        public bool isZenjitsuJustBeforeDeadline { get; private set; }
        public bool isJyoshiRace { get; private set; }
        public bool isZenjitsuJyoshiRace { get; private set; }
        public int videoOrder { get; private set; }
        public int videoRaceNo { get; private set; }
        public string raceProgressStatus { get; private set; }
        public string liveDeliveryStatus { get; private set; }
        public int exhibitionRaceNo { get; private set; }
        public int resultRaceNo { get; private set; }

        /// <summary>
        /// Reads each value by a fixed key and casts it to the exact boxed type expected. A value
        /// of another type throws InvalidCastException, and a null in a bool field throws
        /// NullReferenceException on unboxing, so only the fields given a null check below may be
        /// null.
        /// </summary>
        public JyoInfo(Dictionary<string, object> source)
        {
            // jyoCode has no null check: a null or non-numeric string makes int.Parse throw.
            jyoCode = int.Parse((string) source["jyoCode"]);
            object obj = source["nextRaceNo"];
            // A null next race number becomes 0, and a string such as "07" parses to 7.
            nextRaceNo = (obj == null) ? 0 : int.Parse((string) obj);
            obj = source["deadlineTimeNextRace"];
            // Only the time of day is given, so ParseExact fills in the current date: "1530"
            // becomes 15:30 today, and a null value falls back to "0000", midnight today. A string
            // that is not four digits in 24-hour form throws FormatException.
            deadlineTimeNextRace = DateTime.ParseExact((obj == null) ? "0000" : (string) obj, "HHmm", null);
            isMikaisai = (bool) source["isMikaisai"];
            isIkouChushi = (bool) source["isIkouChushi"];
            grade = (string) source["grade"];
            zenjitsuGrade = (string) source["zenjitsuGrade"];
            obj = source["totalRaceDays"];
            totalRaceDays = (obj == null) ? 0 : int.Parse((string) obj);
            obj = source["zenjitsuTotalRaceDays"];
            zenjitsuTotalRaceDays = (obj == null) ? 0 : int.Parse((string) obj);
            isFinalDay = (bool) source["isFinalDay"];
            isZenjitsuFinalDay = (bool) source["isZenjitsuFinalDay"];
            isDayGame = (bool) source["isDayGame"];
            isZenjitsuDayGame = (bool) source["isZenjitsuDayGame"];
            nightGame = (string) source["nightGame"];
            zenjitsuNightGame = (string) source["zenjitsuNightGame"];
            isBetUnabled = (bool) source["isBetUnabled"];
            isZenjitsuBetUnabled = (bool) source["isZenjitsuBetUnabled"];
            isHatubaiMae = (bool) source["isHatubaiMae"];
            isZenjitsuHatubaiMae = (bool) source["isZenjitsuHatubaiMae"];
            isHatubaiChu = (bool) source["isHatubaiChu"];
            isZenjitsuHatubaiChu = (bool) source["isZenjitsuHatubaiChu"];
            isKaisaiChushi = (bool) source["isKaisaiChushi"];
            isZenjitsuKaisaiChushi = (bool) source["isZenjitsuKaisaiChushi"];
            isHatubaiShuryou = (bool) source["isHatubaiShuryou"];
            isZenjitsuHatubaiShuryou = (bool) source["isZenjitsuHatubaiShuryou"];
            isJustBeforeDeadline = (bool) source["isJustBeforeDeadline"];
            isZenjitsuJustBeforeDeadline = (bool) source["isZenjitsuJustBeforeDeadline"];
            isJyoshiRace = (bool) source["isJyoshiRace"];
            isZenjitsuJyoshiRace = (bool) source["isZenjitsuJyoshiRace"];
            // videoOrder arrives as a boxed long, unlike the string-encoded numbers around it; the
            // double cast is needed because a boxed long cannot be unboxed straight to int.
            videoOrder = (int) (long) source["videoOrder"];
            obj = source["videoRaceNo"];
            // The remaining race numbers follow the same rule as nextRaceNo: null gives 0, so a 0
            // here cannot be told apart from a missing value.
            videoRaceNo = (obj == null) ? 0 : int.Parse((string) obj);
            raceProgressStatus = (string) source["raceProgressStatus"];
            liveDeliveryStatus = (string) source["liveDeliveryStatus"];
            obj = source["exhibitionRaceNo"];
            exhibitionRaceNo = (obj == null) ? 0 : int.Parse((string) obj);
            obj = source["resultRaceNo"];
            resultRaceNo = (obj == null) ? 0 : int.Parse((string) obj);
        }
    }
}
