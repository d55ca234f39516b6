/*
 * Holds fixed settings for the video client: REST endpoint addresses built from one base address,
 * resolution levels, file extensions and default playback behaviour.
 */
using System;

namespace GalriLix
{
    static class DorvilioConstants
    {
        /// <summary>
        /// Every endpoint below is built on this base address, which the DORVILIO_API_URL environment
        /// variable sets when it is given.
        /// </summary>
        public static readonly string UrlVideoRestDomain = Environment.GetEnvironmentVariable("DORVILIO_API_URL") ?? "https://vdo.videoads.example/index.php/api/";
        /// <summary>
        /// Static fields initialize in textual order, so the base address must stay declared above
        /// these. Suffixes are appended with no separator, so an environment override needs a
        /// trailing slash. The variable is read once, when the class is first used.
        /// </summary>
        public static readonly string UrlVideoSession = UrlVideoRestDomain + "sessionTracker/track";
        public static readonly string UrlVideoRestApiRegister = UrlVideoRestDomain + "userInfo/register";
        public static readonly string UrlVideoRestSuccess = UrlVideoRestDomain + "videoStatus/campaign";
        public static readonly string UrlVideoStatusRestUrl = UrlVideoRestDomain + "getVideoStatus";

        /// <summary>
        /// Resolution levels rise from 0 to 2.
        /// </summary>
        public const int ResolutionLow = 0;
        public const int ResolutionMedium = 1;
        public const int ResolutionHeigh = 2;

        public const string ExtensionMp4 = ".mp4";
        public const string Extension3Gp = ".3gp";
        public const string DefaultScreenName = "default";
        public const int DefaultSkipTime = 0;
        public const bool DefaultAutoCacheBehaviour = true;
        public const bool DefaultSkipBehaviour = true;
        public const bool DefaultIncentivised = true;

        public const string EmptyValue = "";

    }
}
