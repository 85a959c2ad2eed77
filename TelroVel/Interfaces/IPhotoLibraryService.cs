/*
 * Video access to the photo library: saving videos, copying a picked video into a caller-given
 * temporary folder and listing gallery items. ExtendLimitedAccess reports its list through a
 * callback instead of a task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelroVel.ViewModels.Shared;

namespace TelroVel.Interfaces
{
    public interface IPhotoLibraryService
    {
        Task SaveVideo(string path);
        Task<VideoTempFileResult> PickVideoAndSaveToTemporaryFile(string tmpFilesDir);
        Task<string> GetVideoTempFileNameByAssetId(string assetId, string tmpFilesDir);
        void ExtendLimitedAccess(Action<List<VideoGalleryItemViewModel>> onCompletion);
        Task<bool> HasLimitedAccess();
        Task<List<VideoGalleryItemViewModel>> GetVideoItems();
    }
}
