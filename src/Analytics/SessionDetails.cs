/*
 * Keeps the user's details between app starts: dates and counts named for returning and unique
 * users, and the list of sessions, which starts empty so a new session can be added at once.
 */
using System;
using System.Collections.Generic;

namespace GalriLix.Analytics
{
    /// <summary>
    /// Everything the SDK keeps about the user's sessions between app starts.
    /// </summary>
    class SessionDetails
    {
        public DateTime LastReturningUserDate { get; set; }
        public DateTime ReturningUserInitialDate { get; set; }
        public DateTime UniqueUserForDayInfoSentOn { get; set; }
        public int UniqueUserForWeekInfo { get; set; }
        public DateTime UniqueUserForWeekInfoSentOn { get; set; }
        public int UniqueUserForMonthInfo { get; set; }
        public DateTime UniqueUserForMonthInfoSentOn { get; set; }
        public List<SessionData> Sessions { get; set; } = new List<SessionData>();
    }
}
