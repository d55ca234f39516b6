/*
 * Stores downloaded campaign content in one folder per offer under the app's local cache folder,
 * and later checks or removes it. GetCampaignFolderAsync is the one way to reach that folder: it
 * opens the folder or creates it when absent, and the verify, delete and save methods each call it
 * first. Files inside are named by GetHashedFileName from the content URL, so saving and verifying
 * find the same file only when they hash the same URL. Errors inside each method's try block are
 * logged and turned into a false or null result, or a quiet return, rather than rethrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalriLix.Enums;
using GalriLix.Storage.Model;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Web.Http;

namespace GalriLix.Utils
{
    static class CampaignFileUtils
    {
        /// <summary>
        /// Prefix of every campaign folder name; an offerId of 42 gives the folder ".PVI_42".
        /// </summary>
        private const string FolderNamePrefix = ".PVI";

        /// <summary>
        /// Locates the folder for campaign based on the offerId value.
        /// </summary>
        /// <param name="offerId"></param>
        /// <returns></returns>
        public static async Task<StorageFolder> GetCampaignFolderAsync(String offerId)
        {
            Logger.Log("trying to locate campaign folder with offerId: " + offerId);

            try
            {
                StorageFolder localCacheFolder = ApplicationData.Current.LocalCacheFolder;
                Logger.Log("app cache folder located at: " + localCacheFolder.Path);

                String campaignFolderName = FolderNamePrefix + "_" + offerId;
                // OpenIfExists creates a missing folder, so a null result comes only from an
                // exception, never from the folder being absent.
                StorageFolder offerFolder = await localCacheFolder.CreateFolderAsync(campaignFolderName, CreationCollisionOption.OpenIfExists);
                Logger.Log("campaign folder located at: " + offerFolder.Path);

                return offerFolder;
            }
            catch (Exception e)
            {
                Logger.Log("error creating campaign folder for offerId: " + offerId + ", Exception: " + e);
            }

            return null;
        }


        /// <summary>
        /// Verifies the integrity of a campaign by checking its downloaded files on local storage.
        /// </summary>
        /// <param name="campaign"></param>
        /// <returns></returns>
        public static async Task<bool> VerifyCampaignFilesAsync(VideoCampaign campaign)
        {
            Logger.Log("verifying campaign files integrity with offerId: " + campaign.OfferId);

            try
            {
                StorageFolder campaignFolder = await GetCampaignFolderAsync(campaign.OfferId);
                if (campaignFolder == null)
                {
                    Logger.Log("folder not found for campaign with offerId: " + campaign.OfferId);
                    return false;
                }

                // check the form content first
                String filename = GetHashedFileName(campaign.FormUrl);
                // GetFileAsync throws FileNotFoundException when no file has that name, and the
                // first catch turns that into false without logging.
                StorageFile file = await campaignFolder.GetFileAsync(filename);
                var properties = await file.GetBasicPropertiesAsync();
                // A zero-byte file counts as unverified, such as one created by the save path
                // whose write then failed.
                if (properties.Size == 0)
                {
                    return false;
                }

                // Only the file hashed from FormUrl is checked here; the banner file is not looked
                // at.
                Logger.Log("video file found and verified for campaign with offerId: " + campaign.OfferId);

                return true;
            }
            catch (FileNotFoundException)
            {
                return false;

            }
            catch (Exception e)
            {
                Logger.Log("error verifying campaign files with offerId: " + campaign.OfferId + ", Excetion: " + e);
            }

            return false;

        }


        /// <summary>
        /// Deletes the directory from file on local file system corresponding to the specified campaign.
        /// </summary>
        /// <param name="offerId"></param>
        public static async Task DeleteCampaignFolderAsync(string offerId)
        {
            Logger.Log("attempting to delete any existing folder for the campaign with offerId: " + offerId);

            try
            {
                // The lookup opens or creates the folder, so the delete below runs even when
                // nothing was ever stored.
                StorageFolder campaignFolder = await GetCampaignFolderAsync(offerId);
                if (campaignFolder == null)
                {
                    Logger.Log("folder does not exists for offerId: " + offerId);
                    return;
                }

                // PermanentDelete skips the recycle bin, and the folder's files are removed with
                // it.
                await campaignFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                Logger.Log("folder deleted for for offerId: " + offerId);

            }
            catch (Exception e)
            {
                Logger.Log("error deleting campaign folder with offerId: " + offerId + ", Excetion: " + e);
            }
        }


        /// <summary>
        /// Saves the campaign content to a file.
        /// </summary>
        /// <param name="campaign"></param>
        /// <param name="incomingContent"></param>
        /// <returns></returns>
        public static async Task<bool> SaveCampaignContentToFileAsync(VideoCampaign campaign, DownloadType downloadType, IHttpContent incomingContent)
        {
            Logger.Log("attempting to save file for campaign with offerId: " + campaign.OfferId);

            bool saved = false;

            try
            {
                StorageFolder campaignFolder = await GetCampaignFolderAsync(campaign.OfferId);
                if (campaignFolder == null)
                {
                    Logger.Log("failed to locate folder for campaign with offerId" + campaign.OfferId);
                    return false;
                }

                // Ad downloads are stored under the FormUrl hash and every other DownloadType
                // under the BannerSource hash; the FormUrl name is the one
                // VerifyCampaignFilesAsync looks up.
                var url = (downloadType == DownloadType.Ad) ? campaign.FormUrl : campaign.BannerSource;
                string filename = GetHashedFileName(url);
                // ReplaceExisting overwrites an earlier copy, so a re-download replaces the old
                // file instead of failing on the name.
                StorageFile file = await campaignFolder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
                Logger.Log("file created at: " + file.Path);

                // The using block disposes the stream before saved is set, including when the
                // write throws, and a throw leaves saved false.
                using (IRandomAccessStream fileStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    Logger.Log("saving downloaded file for campaign with offerId: " + campaign.OfferId);

                    await incomingContent.WriteToStreamAsync(fileStream);
                }

                saved = true;
                Logger.Log("successfully saved the file! filename: " + file.Name);
            }
            catch (Exception e)
            {
                Logger.Log("error saving file for campaign with offerId: " + campaign.OfferId + ", Excetion: " + e);
            }

            return saved;
        }

        public static String GetHashedFileName(string url)
        {
            // Only the extension of the URL's path is kept, without its query or fragment.
            var extension = Path.GetExtension(url.Split('?', '#')[0]);
            return "." + DorvilioUtils.CalculateMd5Hash(url) + extension;
        }
    }
}
