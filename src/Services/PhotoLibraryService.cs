using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Media;
using Android.Net;
using Android.Provider;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using TelroVel.CustomControls.Modal;
using TelroVel.Helpers;
using TelroVel.Interfaces;
using TelroVel.Popups;
using TelroVel.Services.Storage;
using TelroVel.ViewModels.Shared;
using Xamarin.Essentials;
using Environment = Android.OS.Environment;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Services.PhotoLibraryService))]

namespace TelroVel.Droid.Services
{
	/// <summary>
	/// Android side of the photo library service: saves recorded videos into a shared movie album
	/// and imports a picked video into a temp file.
	/// </summary>
	public class PhotoLibraryService : IPhotoLibraryService
	{
		private const string TelrovelAlbumName = "Telrovel Videos";
		private const int REQUEST_CHOOSE_VIDEO = 1001;
		
		/// <summary>
		/// Copies the file at path into the public Movies/Telrovel Videos folder under the same file
		/// name, then asks the media scanner to index it so it shows in the gallery. A failure reaches
		/// the caller, so a save that did not happen is not taken for one.
		/// </summary>
		public async Task SaveVideo(string path)
        {
			var existingVideoFile = new Java.IO.File(path);
			
			var externalFilesDir = Environment.GetExternalStoragePublicDirectory(Environment.DirectoryMovies);
			
			var telroVelDir = new Java.IO.File(externalFilesDir, TelrovelAlbumName);
			// Mkdirs creates missing parent folders too; the album folder is created on first
			// save.
			if (!telroVelDir.Exists())
			{
				telroVelDir.Mkdirs();
			}

			// Build the Target Path using System.IO.Path
			string newVideoPath = Path.Combine(telroVelDir.AbsolutePath, existingVideoFile.Name);
			
			// Perform Copy on Background Thread
			await Task.Run(() =>
			{
				// File.Copy without overwrite throws if a file with the same name is already
				// in the album, and that exception reaches the caller.
				System.IO.File.Copy(path, newVideoPath); 
			});

			// Without the scan the copied file exists on disk but may not appear in gallery
			// apps until the next system scan.
			MediaScannerConnection.ScanFile(Application.Context, new[] { newVideoPath }, new[] { "video/*" }, null);
		}

        /// <summary>
        /// Lets the user pick a video, copies it into tmpFilesDir with a progress popup that can
        /// cancel, and returns its display name and temp path. Returns null when nothing was picked
        /// or the copy was cancelled.
        /// </summary>
        public async Task<VideoTempFileResult> PickVideoAndSaveToTemporaryFile(string tmpFilesDir)
        {
	        Intent galleryIntent = new Intent();
	        galleryIntent.SetAction("android.intent.action.GET_CONTENT");
	        galleryIntent.SetType("video/*");
	        var intent = Intent.CreateChooser(galleryIntent, "Choose video");

	        try
	        {
                // Variables to store data from the callback
                AssetFileDescriptor assetFileDescriptor = null;
                String assetDisplayName = null;

                // Await the Activity execution
                await MainActivity.Instance.StartAsyncActivityAndWaitResult(intent, REQUEST_CHOOSE_VIDEO, resIntent =>
                {
                     // A null result intent or null Data means the chooser was closed without a
                     // selection, so the descriptor stays null.
                     if (resIntent != null)
                     {
                         var selectedVideoUri = resIntent.Data;
                         if (selectedVideoUri != null)
                         {
                             // Open the "File Descriptor" to the video
                             assetFileDescriptor = Platform.AppContext?.ContentResolver?.OpenAssetFileDescriptor(selectedVideoUri, "r");
                             
                             // Get the file name for display/save purposes
                             var returnCursor = Platform.AppContext?.ContentResolver?.Query(selectedVideoUri, new[] { "_display_name" }, null, null, null);
                             // The display name column is optional for content providers; when it
                             // is absent assetDisplayName stays null and a default name is used
                             // below.
                             if (returnCursor != null) 
                             {
                                 returnCursor.MoveToFirst();
                                 int nameIndex = returnCursor.GetColumnIndex("_display_name");
                                 if (nameIndex != -1) 
                                 {
                                     assetDisplayName = returnCursor.GetString(nameIndex);
                                 }
                                 returnCursor.Close();
                             }
                         }
                     }
                 });

                // User cancelled or failed
                if (assetFileDescriptor == null)
	                return null;

                // Path.GetFileName returns null only for null input, so "video.mp4" applies just
                // when no display name was found. For "race.mov" the temp file becomes
                // tmp-video-import.mov.
                var originalFileName = Path.GetFileName(assetDisplayName) ?? "video.mp4";
                var writeToFileName = tmpFilesDir + "/tmp-video-import" + Path.GetExtension(originalFileName);

                // Get total size for progress calculation
                long totalSize = assetFileDescriptor.Length;
                // Some providers report an unknown length, so progress updates are skipped unless
                // totalSize is positive.
                long totalWritten = 0;
                
                // Cancel Token for the Popup Cancel Button
                CancellationTokenSource cts = new CancellationTokenSource();

                // Create and Show Popup using the Helper
                var popup = new ProgressPopupView
                {
                    Title = "Importing Video",
                    Progress = 0,
                    ProgressEstimatedTimeRemainingText = "",
                    CancelOperationCommand = new Xamarin.Forms.Command(() => cts.Cancel())
                };

                // The popup is shown before the copy starts so the cancel command is reachable for
                // the whole copy.
                await ModalPopupHelper.ShowPopup("ProgressPopupView", popup, popup);

                // Copy file in background
                await Task.Run(async () => 
                {
	                Stream inputStream = null;
	                FileStream outputStream = null;
	                int bytesRead = 0;
                    try
                    {
                        // Create Input Stream from the Android Descriptor
                        inputStream = assetFileDescriptor.CreateInputStream();
                        
                        // Create Output Stream to your app's temp storage
                        outputStream = File.Create(writeToFileName);

                        // For example, a 100 MB file is read in about 400 chunks of 256 KB, giving
                        // one progress update per chunk.
                        var buffer = new byte[256 * 1024]; // 256KB Buffer
                        while (inputStream != null && ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0))
                        {
                            cts.Token.ThrowIfCancellationRequested();

                            await outputStream.WriteAsync(buffer, 0, bytesRead, cts.Token);
                            
                            totalWritten += bytesRead;

                            // Update Popup Progress
                            if (totalSize > 0)
                            {
                                // For example, 64 MB written of 256 MB gives a progress of 0.25.
                                var progress = (float)totalWritten / totalSize;
                                popup.Progress = progress;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Clean up if cancelled, and pass the cancellation on so no result is returned
                        File.Delete(writeToFileName);
                        throw;
                    }
                    finally
                    {
                        // Streams are disposed in the finally so the file handle is released
                        // before a cancelled temp file is deleted or the result is returned.
                        if (outputStream != null)
                            await outputStream.DisposeAsync();
                        if (inputStream != null)
                            await inputStream.DisposeAsync();
                    }
                }, cts.Token);

                // Hide popup
                ModalPopupHelper.HidePopup("ProgressPopupView");

                // Return Result
                return new VideoTempFileResult(originalFileName, writeToFileName);
	        }
	        catch (OperationCanceledException)
	        {
		        // Reached when the copy is cancelled from the popup, before or during the copy.
		        ModalPopupHelper.HidePopup("ProgressPopupView");
		        return null;
	        }
	        catch (Exception)
	        {
		        // A failed copy closes the progress popup too before the error reaches the caller.
		        ModalPopupHelper.HidePopup("ProgressPopupView");
		        throw;
	        }
        }

        public Task<string> GetVideoTempFileNameByAssetId(string assetId, string tmpFilesDir)
        {
            throw new NotImplementedException();
        }
        public void ExtendLimitedAccess(Action<List<VideoGalleryItemViewModel>> onCompletion)
        {
            throw new NotImplementedException();
        }
        public Task<bool> HasLimitedAccess()
        {
            throw new NotImplementedException();
        }
        public Task<List<VideoGalleryItemViewModel>> GetVideoItems()
        {
            throw new NotImplementedException();
        }
    }
}
