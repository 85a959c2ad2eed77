/*
 * Joins clips end to end into one MP4 by copying their encoded samples from MediaExtractor into
 * MediaMuxer, without re-encoding. Every file must match the first in track count, MIME type at
 * each track position, and video width and height. VideoFilesCanBeJoined checks this up front and
 * returns false, while the join repeats the checks and throws
 * VideoJoinServiceIncompatibleFilesException. The join reads every clip's duration first, then
 * copies each clip with its timestamps shifted by the total duration of the clips before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Media;
using Java.Nio;
using Xamarin.Forms.Internals;
using TelroVel.Services.Storage;
using TelroVel.Services.Video;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.Services.Video.VideoJoinService))]
namespace TelroVel.Droid.Services.Video
{
	public class VideoJoinService : IVideoJoinService
	{
		/// <summary>
		/// The output is MP4 whatever the inputs, matching the Mpeg4 muxer used by the join.
		/// </summary>
		public void GetOutputFileExtensionAndContentType(IEnumerable<string> srcFilePaths, out string extension, out string contentType)
		{
			extension = "mp4";
			contentType = "video/mp4";
		}

		public async Task JoinVideoFilesAsync(IEnumerable<string> srcFilePaths, string dstFilePath, Action<float> progressCallback, CancellationToken cancellationToken)
		{
			await Task.Run(() => JoinVideoFilesInternal(srcFilePaths, dstFilePath, progressCallback, cancellationToken));
		}

		public bool VideoFilesCanBeJoined(IEnumerable<string> srcFilePaths)
		{
			var trackMimeTypes = new List<string>();
			var trackDurations = new List<float>();
			MediaExtractor extractor = null;
			var firstTrackSet = false;
			var videoWidth = -1;
			var videoHeight = -1;

			foreach (var srcFilePath in srcFilePaths)
			{
				extractor = new MediaExtractor();
				extractor.SetDataSource(srcFilePath);
				if (firstTrackSet && extractor.TrackCount != trackMimeTypes.Count)
				{
					return false;
				}

				for (var i = 0; i < extractor.TrackCount; i++)
				{
					var srcMediaFormat = extractor.GetTrackFormat(i);
					var mimeType = srcMediaFormat.GetString(MediaFormat.KeyMime);
					if (mimeType.StartsWith("video/") || mimeType.StartsWith("audio/"))
					{
						extractor.SelectTrack(i);
					}

					if (!firstTrackSet)
					{
						trackMimeTypes.Add(mimeType);

						if (mimeType.StartsWith("video/"))
						{
							videoWidth = srcMediaFormat.GetInteger(MediaFormat.KeyWidth);
							videoHeight = srcMediaFormat.GetInteger(MediaFormat.KeyHeight);
						}
					}
					else
					{
						// Types are compared by position, so two files with the same tracks in a
						// different order do not match.
						if (mimeType != trackMimeTypes[i])
						{
							return false;
						}

						if (mimeType.StartsWith("video/"))
						{
							if (videoWidth != srcMediaFormat.GetInteger(MediaFormat.KeyWidth) ||
							    videoHeight != srcMediaFormat.GetInteger(MediaFormat.KeyHeight))
							{
								return false;
							}
						}
					}
				}

				firstTrackSet = true;
			}

			return true;
		}

		private void JoinVideoFilesInternal(IEnumerable<string> srcFilePaths, string dstFilePath, Action<float> progressCallback, CancellationToken cancellationToken)
		{
			var muxer = new MediaMuxer(dstFilePath, MuxerOutputType.Mpeg4);

			MediaExtractor extractor = null;
			MediaMetadataRetriever retriever = null;
			var maxInputSize = -1;
			ByteBuffer inputBuffer = null;
			var bufferInfo = new MediaCodec.BufferInfo();
			// Start time of the current clip in the output, in microseconds; after a 2000 ms clip
			// it is 2,000,000.
			long timeOffsetUs = 0;
			// The muxer track of each extractor track, by the first clip's track order.
			var muxerTrackIndices = new Dictionary<int, int>();
			// Also tells whether the muxer started: Stop throws on a muxer that never started.
			var firstFileCompleted = false;

			try
			{
				float totalDuration = 0;

				int videoWidth = 0, videoHeight = 0;

				var trackMimeTypes = new List<string>();
				var trackDurations = new List<float>();
				retriever = new MediaMetadataRetriever();
				foreach (var srcFilePath in srcFilePaths)
				{
					retriever.SetDataSource(srcFilePath);
					var rotation = retriever.ExtractMetadata(MetadataKey.VideoRotation);
					if (rotation != null)
					{
						var r = Int32.Parse(rotation);
						// Each call replaces the hint, so the last clip that reports a rotation
						// sets it for the whole output. The hint is set before Start, as the muxer
						// requires.
						muxer.SetOrientationHint(r);
					}

					var duration = retriever.ExtractMetadata(MetadataKey.Duration);
					var dur = 0f;

					if (duration != null)
					{
						dur = float.Parse(duration);
					}
					else
					{
						// A clip without a duration cannot be placed on the timeline, so the join
						// stops before any sample is written.
						throw new VideoJoinServiceIncompatibleFilesException();
					}

					totalDuration += dur;
					trackDurations.Add(dur);
				}

				retriever.Dispose();
				retriever = null;
				foreach (var srcFilePath in srcFilePaths)
				{
					extractor = new MediaExtractor();
					extractor.SetDataSource(srcFilePath);
					if (firstFileCompleted && extractor.TrackCount != trackMimeTypes.Count)
					{
						throw new VideoJoinServiceIncompatibleFilesException();
					}

					for (var i = 0; i < extractor.TrackCount; i++)
					{
						var srcMediaFormat = extractor.GetTrackFormat(i);
						var mimeType = srcMediaFormat.GetString(MediaFormat.KeyMime);
						var isVideoOrAudio = mimeType.StartsWith("video/") || mimeType.StartsWith("audio/");
						if (isVideoOrAudio)
						{
							extractor.SelectTrack(i);
						}

						if (!firstFileCompleted)
						{
							// Only audio and video tracks get muxer tracks. Any other track is
							// recorded for the comparison but never selected, so none of its
							// samples are read.
							if (isVideoOrAudio)
							{
								// Muxer track indices follow the order of the first clip's audio
								// and video tracks, so samples are written through this map.
								muxerTrackIndices[i] = muxer.AddTrack(srcMediaFormat);
							}

							trackMimeTypes.Add(mimeType);
							if (mimeType.StartsWith("video/"))
							{
								videoWidth = srcMediaFormat.GetInteger(MediaFormat.KeyWidth);
								videoHeight = srcMediaFormat.GetInteger(MediaFormat.KeyHeight);
							}
						}
						else
						{
							if (mimeType != trackMimeTypes[i])
							{
								throw new VideoJoinServiceIncompatibleFilesException();
							}

							if (mimeType.StartsWith("video/"))
							{
								if (videoWidth != srcMediaFormat.GetInteger(MediaFormat.KeyWidth) ||
								    videoHeight != srcMediaFormat.GetInteger(MediaFormat.KeyHeight))
								{
									throw new VideoJoinServiceIncompatibleFilesException();
								}
							}
						}

						if (mimeType.StartsWith("video/") && srcMediaFormat.ContainsKey(MediaFormat.KeyMaxInputSize))
						{
							var newSize = srcMediaFormat.GetInteger(MediaFormat.KeyMaxInputSize);
							if (newSize > maxInputSize)
							{
								inputBuffer?.Dispose();

								// The buffer grows to the largest maximum input size that any
								// video track declares, so a video sample of that size fits.
								inputBuffer = ByteBuffer.Allocate(newSize);
								maxInputSize = newSize;
							}
						}
					}

					if (!firstFileCompleted)
					{
						// Tracks must all be added before Start, so the muxer starts only once the
						// first file's tracks are in, and later files add none.
						muxer.Start();
						firstFileCompleted = true;
					}

					// SampleTrackIndex is -1 once every selected track of this clip has been read.
					while (extractor.SampleTrackIndex >= 0)
					{
						var presentationTimeUs = extractor.SampleTime + timeOffsetUs;
						bufferInfo.Size = (int)extractor.SampleSize;
						bufferInfo.PresentationTimeUs = presentationTimeUs;
						// The lowest bit of the extractor's sample flags marks a sync sample,
						// which the muxer receives as a key frame.
						bufferInfo.Flags = ((int)extractor.SampleFlags & 1) > 0
							? MediaCodecBufferFlags.KeyFrame
							: MediaCodecBufferFlags.None;

						extractor.ReadSampleData(inputBuffer, 0);
						// Later files reuse the first file's map, which works because the checks
						// above force the same track layout.
						muxer.WriteSampleData(muxerTrackIndices[extractor.SampleTrackIndex], inputBuffer, bufferInfo);
						extractor.Advance();
						// For clips of 2000 ms and 3000 ms, a sample 500,000 µs into the second
						// has timestamp 2,500,000 and reports 2,500,000 / (1000 × 5000) = 0.5.
						progressCallback(presentationTimeUs / (1000f * totalDuration));
						cancellationToken.ThrowIfCancellationRequested();
					}

					extractor.Release();
					extractor = null;
					// IndexOf finds this clip's duration from the first pass by its path, and the
					// milliseconds are turned into microseconds for the next clip's offset.
					timeOffsetUs += (long)(trackDurations[srcFilePaths.IndexOf(srcFilePath)] * 1000d);

					cancellationToken.ThrowIfCancellationRequested();
				}

				if (bufferInfo != null)
				{
					bufferInfo.PresentationTimeUs = timeOffsetUs;
					bufferInfo.Flags = MediaCodecBufferFlags.EndOfStream;
					bufferInfo.Size = 0;
					// An empty end-of-stream sample at the final offset goes to muxer track 0.
					muxer.WriteSampleData(0, inputBuffer, bufferInfo);
				}

				muxer.Stop();
				muxer.Release();
				muxer = null;
			}
			catch (OperationCanceledException)
			{
				// Cancellation deletes the partial output and is not rethrown, so the task
				// completes normally with no file.
				if (firstFileCompleted) muxer?.Stop();
				muxer?.Release();
				muxer = null;

				if (File.Exists(dstFilePath))
				{
					File.Delete(dstFilePath);
				}
			}
			catch (Exception e)
			{
				// Other failures are reported to App Center, the partial output is deleted and the
				// exception is rethrown to the caller.
				Microsoft.AppCenter.Crashes.Crashes.TrackError(e);

				if (firstFileCompleted) muxer?.Stop();
				muxer?.Release();
				muxer = null;

				if (File.Exists(dstFilePath))
				{
					File.Delete(dstFilePath);
				}

				throw e;
			}
			finally
			{
				if (firstFileCompleted) muxer?.Stop();
				muxer?.Release();
				muxer = null;

				// Releases an extractor left open when a clip was interrupted, along with the
				// buffers.
				extractor?.Release();
				retriever?.Dispose();
				inputBuffer?.Dispose();
				bufferInfo?.Dispose();
			}
		}
	}
}
