namespace GalriLix.Video
{
    /// <summary>
    /// The events the player reports, each named by its endpoint.
    /// </summary>
    static class VideoEvents
    {
        public static readonly string VideoEventImpression = DorvilioConstants.UrlVideoRestDomain + "videoEvent/impression";
        public static readonly string VideoEventViewClick = DorvilioConstants.UrlVideoRestDomain + "videoEvent/viewClick";
        public static readonly string VideoEventBannerClick = DorvilioConstants.UrlVideoRestDomain + "videoEvent/bannerClick";
    }
}
