/*
 * Enumerations for integration scope, download kind and video completion state, numbered from 0 in
 * declaration order.
 */
namespace GalriLix.Enums
{
    public enum DorvilioIntegrationType
    {
        All,
        OfferwallOnly,
        VideoOnly
    }

    enum DownloadType
    {
        Ad,
        Image

    }


    enum VideoStatus
    {
        StatusIncomplete,

        StatusComplete,

        StatusSkipped
    }


}
