using System;

namespace GalriLix.Analytics
{
    /// <summary>
    /// One app session; times are milliseconds since 1970-01-01 and EndTime stays -1 while it is open.
    /// </summary>
    class SessionData
    {
        public SessionData()
        {
            SessionId = Guid.NewGuid();
            CreationTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            LastActivityTime = CreationTime;
            EndTime = -1;
            AllEventsCount = new int[10];
        }

        public Guid SessionId { get; set; }
        public long CreationTime { get; set; }
        public long LastActivityTime { get; set; }
        public long EndTime { get; set; }
        public int TotalVideoWatchedCount { get; set; }
        public float TotalPointsEarned { get; set; }
        public int[] AllEventsCount { get; private set; }
    }
}
