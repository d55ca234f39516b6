namespace GalriLix
{
    static class DorvilioConstants
    {
        /// <summary>
        /// Every endpoint below shares this base address, so moving the server means changing each
        /// full URL as well as this one.
        /// </summary>
        public const string UrlVideoRestDomain = "https://vdo.videoads.example/index.php/api/";
        public const string UrlVideoSession = "https://vdo.videoads.example/index.php/api/sessionTracker/track";
        public const string UrlVideoRestApiRegister = "https://vdo.videoads.example/index.php/api/userInfo/register";
        public const string UrlVideoRestSuccess = "https://vdo.videoads.example/index.php/api/videoStatus/campaign";
        public const string UrlVideoStatusRestUrl = "https://vdo.videoads.example/index.php/api/getVideoStatus";

        /// <summary>
        /// Resolution levels are ordered integers, low to high, so code can compare them
        /// numerically.
        /// </summary>
        public const int ResolutionLow = 0;
        public const int ResolutionMedium = 1;
        public const int ResolutionHeigh = 2;

        public const string ExtensionMp4 = ".mp4";
        public const string Extension3Gp = ".3gp";
        public const string DefaultScreenName = "default";
        /// <summary>
        /// Zero skip time lets the ad be skipped immediately when skipping is enabled by default.
        /// </summary>
        public const int DefaultSkipTime = 0;
        public const bool DefaultAutoCacheBehaviour = true;
        public const bool DefaultSkipBehaviour = true;
        public const bool DefaultIncentivised = true;

        public const string EmptyValue = "";

    }
}
