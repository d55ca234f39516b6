/*
 * Carries the host app's settings into the SDK as one mutable object: ids, how ads are played, and
 * optional user profile fields. Most strings start at DorvilioConstants.EmptyValue. The exceptions
 * are the screen name, which has its own default, and the skip labels. A field the app never sets
 * therefore still has a known value. StartVideoCaching and PlayVideo take the object as an
 * argument. CacheCampaign appends a request string built from it to the getVideoStatus URL, and
 * SendUserInfoTask posts form fields built from it.
 */
namespace GalriLix
{
    /// <summary>
    /// What the host app tells the SDK: its ids, the user's details, and how ads are played.
    /// </summary>
    public class DorvilioConfig
    {
        public string ApplicationId { get; set; } = DorvilioConstants.EmptyValue;
        public string SecurityKey { get; set; } = DorvilioConstants.EmptyValue;
        public string ThirdPartyUserId { get; set; } = DorvilioConstants.EmptyValue;
        public string ScreenName { get; set; } = DorvilioConstants.DefaultScreenName;

        public bool Incentivised { get; set; } = DorvilioConstants.DefaultIncentivised;
        public bool AutoCacheVideo { get; set; } = DorvilioConstants.DefaultAutoCacheBehaviour;
        public bool SkipEnabled { get; set; } = DorvilioConstants.DefaultSkipBehaviour;
        public int DefaultSkipTime { get; set; } = DorvilioConstants.DefaultSkipTime;
        /// <summary>
        /// This flag has no initializer, so it starts false.
        /// </summary>
        public bool BackButtonDisabled { get; set; }
        public string VideoSkipConfirmMessage { get; set; } = DorvilioConstants.EmptyValue;
        /// <summary>
        /// Unlike the other text fields, the skip labels default to fixed words, not to EmptyValue.
        /// </summary>
        public string VideoSkipYesLabel { get; set; } = "Yes";
        public string VideoSkipNoLabel { get; set; } = "No";

        public string MobileNo { get; set; } = DorvilioConstants.EmptyValue;
        public string EmailAddress { get; set; } = DorvilioConstants.EmptyValue;
        public string MaturityRating { get; set; } = DorvilioConstants.EmptyValue;
        public string Name { get; set; } = DorvilioConstants.EmptyValue;
        public string Age { get; set; } = DorvilioConstants.EmptyValue;
        public string Sex { get; set; } = DorvilioConstants.EmptyValue;
        public string Location { get; set; } = DorvilioConstants.EmptyValue;
        public string MaritalStatus { get; set; } = DorvilioConstants.EmptyValue;
        public string Birthday { get; set; } = DorvilioConstants.EmptyValue;
        public string FacebookId { get; set; } = DorvilioConstants.EmptyValue;
        public string TwitterHandle { get; set; } = DorvilioConstants.EmptyValue;
        public string Education { get; set; } = DorvilioConstants.EmptyValue;
        public string Nationality { get; set; } = DorvilioConstants.EmptyValue;
    }
}
