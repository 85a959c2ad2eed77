/*
 * Reports free storage space and the folder where videos are kept.
 */
namespace TelroVel.Services.Storage
{
    public interface IStorageInfoService
    {
        long GetAvailableSpace();
        string GetVideoStorageFolder();
    }
}
