using System;

namespace GalriLix.Delegates
{
    /// <summary>
    /// Tells the host app what happens to the video ad it plays.
    /// </summary>
    public static class VideoCampaignDelegate
    {
        public static event Action VideoDisplayed;

        public static event Action VideoCompleted;

        public static event Action VideoSkipped;

        /// <summary>
        /// Carries true when the phone's back key closed the player.
        /// </summary>
        public static event Action<bool> VideoClosed;

        internal static void InvokeVideoDisplayedEvent()
        {
            if (VideoDisplayed != null) VideoDisplayed();
        }

        internal static void InvokeVideoCompletedEvent()
        {
            if (VideoCompleted != null) VideoCompleted();
        }

        internal static void InvokeVideoSkippedEvent()
        {
            if (VideoSkipped != null) VideoSkipped();
        }

        internal static void InvokeVideoClosedEvent(bool backPressed)
        {
            if (VideoClosed != null) VideoClosed(backPressed);
        }
    }
}
