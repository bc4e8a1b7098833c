/*
 * Reads a shorter venue status record from a parsed key-value map, with the same key, cast and
 * parsing rules as JyoInfo for the fields they share, plus an isHatubaiNashi flag.
 */
using System;
using System.Collections.Generic;

namespace boatrace
{
    public class JyoSelInfo
    {
        public int jyoCode { get; private set; }
        public int nextRaceNo { get; private set; }
        public DateTime deadlineTimeNextRace { get; private set; }
        public bool isBetUnabled { get; private set; }
        public bool isHatubaiShuryou { get; private set; }
        public bool isIkouChushi { get; private set; }
        public bool isJustBeforeDeadline { get; private set; }
        public bool isHatubaiNashi { get; private set; }
        public bool isHatubaiMae { get; private set; }
        public bool isKaisaiChushi { get; private set; }

        public JyoSelInfo(Dictionary<string, object> source)
        {
            // jyoCode must be a numeric string; null throws here.
            jyoCode = int.Parse((string) source["jyoCode"]);
            object obj = source["nextRaceNo"];
            nextRaceNo = (obj == null) ? 0 : int.Parse((string) obj);
            obj = source["deadlineTimeNextRace"];
            // A null deadline falls back to "0000", which ParseExact turns into midnight of the
            // current date, so a missing deadline and a 00:00 one look the same.
            deadlineTimeNextRace = DateTime.ParseExact((obj == null) ? "0000" : (string) obj, "HHmm", null);
            isBetUnabled = (bool) source["isBetUnabled"];
            isHatubaiShuryou = (bool) source["isHatubaiShuryou"];
            isIkouChushi = (bool) source["isIkouChushi"];
            isJustBeforeDeadline = (bool) source["isJustBeforeDeadline"];
            isHatubaiNashi = (bool) source["isHatubaiNashi"];
            isHatubaiMae = (bool) source["isHatubaiMae"];
            isKaisaiChushi = (bool) source["isKaisaiChushi"];
        }
    }
}
