using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Android.Content.Res;
using Android.Media;
using Android.Opengl;
using Android.OS;
using Telrovel.Droid.Services;
using TelroVel.Services.Video;
using SkiaSharp;

[assembly: Xamarin.Forms.Dependency(typeof(VideoCompositionService))]
namespace Telrovel.Droid.Services {
	/// <summary>
	/// One instance drives a single composition at a time: per-run state lives in fields, and the
	/// same object is registered as the MediaCodec callback for both the decoder and the encoder,
	/// so each callback tells them apart by comparing the codec.
	/// </summary>
	public class VideoCompositionService : MediaCodec.Callback, IVideoCompostionService {
		// Member variables for all the objects needed to decode/encode video.

		MediaExtractor Extractor;
		// `InputAudioFormat` will be non-null if there is an audio track, null otherwise.
		MediaFormat InputAudioFormat;
		string InputVideoMimeType;
		MediaFormat InputVideoFormat;
		MediaCodec InputVideoDecoder;
		OutputSurface InputVideoDecoderSurface;

		MediaMuxer OutputMuxer;
		// `OutputAudioFormat` will be non-null if `InputAudioFormat` is also non-null.
		MediaFormat OutputAudioFormat;
		MediaFormat OutputVideoFormat;
		MediaCodec OutputVideoEncoder;
		InputSurface OutputVideoEncoderSurface;
		bool OutputMuxerStarted;

		/// <summary>
		/// -1 marks a track that is absent or not yet added.
		/// </summary>
		int InputAudioTrackIndex = -1;
		int InputVideoTrackIndex = -1;
		int OutputVideoTrackIndex = -1;
		int OutputAudioTrackIndex = -1;

		// For the sake of synchronization, the audio samples need to be cached in memory until the presentation time
		// of the video encoder reaches the presentation time of the audio sample, which means writing to the muxer can be performed.
		// The audio extraction could IN THEORY be async too, writing to memory, and only once all audio samples are read, read again and write to output.
		class CachedAudio {
			public readonly Java.Nio.ByteBuffer Buffer;
			public readonly MediaCodec.BufferInfo Info;
			public readonly int Capacity;

			public CachedAudio(int cap) {
				Buffer = Java.Nio.ByteBuffer.Allocate(cap);
				Info = new MediaCodec.BufferInfo();
				this.Capacity = cap;
			}

			internal void Dispose() {
				Buffer.Dispose();
				Info.Dispose();
			}
		}

		/// <summary>
		/// Audio samples are kept in extraction order, which is also time order, so only the head
		/// of the queue needs to be checked.
		/// </summary>
		Queue<CachedAudio> AudioSamplesData = new Queue<CachedAudio>();
		// May be redundant as MediaCodec's callbacks are very likely executed on the same thread.
		// Still in place in case of reading from memory, etc.
		Object _AudioSamplesDataLock = new Object();

		//Callback delegates
		IVideoCompostionService.FrameCallbackDelegate frameCallback;
		IVideoCompostionService.ProgressCallbackDelegate progressCallback;
		IVideoCompostionService.ResolutionChangeCallbackDelegate resolutionChangeCallback;

		SemaphoreSlim conversionDoneSemaphore;

		// Local state.
		bool isDecoderInputDone = false;
		bool isDecoderOutputDone = false;

		bool isEncoderOutputDone = false;
		int nbInputVideoSamples = 0;

		/// <summary>
		/// Number of drawn frames.
		/// </summary>
		int nbDrawnFrames = 0;

		int nbOutputVideoSamples = 0;

		HandlerThread outputHandlerThread;

		GRGlInterface overlaySurfaceGlInterface;
		GRContext overlaySurfaceGrContext;
		SKSurface overlaySurface;

		CancellationToken cancellationToken;
		// What ended the last run in error; ComposeVideo rethrows it to its caller.
		Exception RunError;
		float MaxOutputHeight;
		float MaxOutputWidth;
		Handler RunThreadHandler;

		/// <summary>
		/// Constructor.
		/// </summary>
		public VideoCompositionService() {
		}

		public string GetOutputVideoFileNameExtension() {
			return "mp4";
		}

		public string GetOutputVideoMIMEType() {
			return "video/mp4";
		}

		public string InputFile { get; protected set; }
		public string OutputFile { get; protected set; }
		public float InputDuration { get; protected set; }
		public int InputVideoRotation { get; protected set; }
		public int VideoWidth { get; protected set; }
		public int VideoHeight { get; protected set; }
		public int Framerate { get; protected set; }
		public int InputVideoBitrate { get; protected set; }
		public DateTime? RecordedOn { get; protected set; }
		public float ExportStartTime { get; protected set; }
		public float ExportDuration { get; protected set; }

		public override void OnError(MediaCodec codec, MediaCodec.CodecException e) {
			// No end-of-stream follows a codec error, so the run ends here and hands the error on.
			RunError = e;
			RunThreadHandler?.Post(() => Android.OS.Looper.MyLooper().QuitSafely());
		}

		public override void OnInputBufferAvailable(MediaCodec codec, int index) {
			// If there is an input buffer of the decoder that is available (status Ready), then it means we can feed the decoder with our encoded data from our sample files.
			if (codec == InputVideoDecoder) {
				DrainFromExtractorIntoDecoder(index);
			}
		}

		public override void OnOutputBufferAvailable(MediaCodec codec, int bufferId, MediaCodec.BufferInfo info) {
			// Status Ready, we can dump the sample in it for reading & processing.
			if (codec == InputVideoDecoder) {
				DrainFromDecoderProcessAndLoadIntoEncoder(bufferId, info);
			} else {
				DrainFromEncoderToMuxer(bufferId, info);
			}
		}

		public override void OnOutputFormatChanged(MediaCodec codec, MediaFormat format) {
			// The muxer can only start once the encoder reports its real output format. The audio
			// track was already added in InitOutputVideo, because tracks cannot be added after
			// Start. The index check makes this happen once.
			if (codec == OutputVideoEncoder && OutputVideoTrackIndex < 0) {
				// Format is ready -> we can request the output media muxer to add a track using that format.
				OutputVideoTrackIndex = OutputMuxer.AddTrack(format);
				OutputMuxer.Start();
				OutputMuxerStarted = true;
			}
		}

		void InitInputVideo() {
			InputDuration = 0;
			InputVideoRotation = 0;
			RecordedOn = null;
			InputVideoBitrate = 0;

			MediaMetadataRetriever retriever = new MediaMetadataRetriever();
			try {
				retriever.SetDataSource(InputFile);

				var durationStr = retriever.ExtractMetadata(Android.Media.MetadataKey.Duration);
				if (durationStr != null) {
					InputDuration = float.Parse(durationStr) / 1000f; // convert from milliseconds
				}

				var rotationStr = retriever.ExtractMetadata(Android.Media.MetadataKey.VideoRotation);
				if (rotationStr != null) {
					InputVideoRotation = int.Parse(rotationStr);
				}

				var rectimeStr = retriever.ExtractMetadata(Android.Media.MetadataKey.Date);
				if (rectimeStr != null) {
					try {
						// Accepts eight date digits, optionally followed by T, six time digits, a
						// dot, three millisecond digits and Z. Any parse failure leaves RecordedOn
						// at the last value it reached.
						Match datematch = new Regex(@"^([0-9]{8})(?:T([0-9]{6})\.([0-9]{3})Z)?$").Match(rectimeStr);
						if (datematch.Success) {
							var g = datematch.Groups;
							DateTime dt;
							if (DateTime.TryParseExact(g[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dt)) {
								RecordedOn = dt;
								if (g.Count > 2 && DateTime.TryParseExact(g[1].Value + g[2].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dt)) {
									RecordedOn = dt;
									if (g.Count > 3) {
										var mili3digits = int.Parse(g[3].Value);
										if (mili3digits != 0) {
											RecordedOn = RecordedOn.Value.AddMilliseconds(mili3digits);
										}
									}
								}
							}
						}
					} catch {
						// ignore
					}
				}

				var bitrateStr = retriever.ExtractMetadata(Android.Media.MetadataKey.Bitrate);
				if (bitrateStr != null) {
					InputVideoBitrate = int.Parse(bitrateStr);
				}

				if (this.InputDuration > 0) {
					// The start is kept within [0, duration] and the range never runs past the end
					// of the input.
					this.ExportStartTime = Math.Clamp(this.ExportStartTime, 0, this.InputDuration);
					this.ExportDuration = Math.Clamp(this.ExportDuration, 0, this.InputDuration - this.ExportStartTime);
				}

				// Setup the extractor to read from the source video file
				// and find audio (if any) and video tracks.

				Extractor = new MediaExtractor();
				Extractor.SetDataSource(InputFile);
				MediaCodecList mcl = new MediaCodecList(MediaCodecListKind.RegularCodecs);

				for (var i = 0; i < Extractor.TrackCount; i++) {
					var mime = Extractor.GetTrackFormat(i).GetString(MediaFormat.KeyMime);

					// If a file has several audio or video tracks with usable codecs, the last one
					// found wins; every such track is selected.
					if (mime.StartsWith("audio/")) {
						MediaFormat af = Extractor.GetTrackFormat(i);
						if (mcl.FindDecoderForFormat(af) != null && mcl.FindEncoderForFormat(af) != null) {
							// Audio Decoder&Encoder available

							Extractor.SelectTrack(i);
							InputAudioTrackIndex = i;
							// The audio is passed through unchanged, so this input format is
							// reused as the muxer track format. Requiring a decoder and an encoder
							// only decides whether the track is kept.
							InputAudioFormat = af; // important, otherwise we should copy how output format is setup just below
						}
					} else if (mime.StartsWith("video/")) {
						MediaFormat mf = Extractor.GetTrackFormat(i);

						if (mcl.FindDecoderForFormat(mf) != null) {
							// Video decoder is available for the file format.

							Extractor.SelectTrack(i);
							InputVideoTrackIndex = i;
							InputVideoFormat = Extractor.GetTrackFormat(i);
							InputVideoMimeType = mime;
							VideoWidth = InputVideoFormat.GetInteger(MediaFormat.KeyWidth);
							VideoHeight = InputVideoFormat.GetInteger(MediaFormat.KeyHeight);
							Framerate = InputVideoFormat.GetInteger(MediaFormat.KeyFrameRate);

							// Check if need to downscale the output.
							bool isRotated = Math.Abs(InputVideoRotation) % 180 != 0;
							// With 90/270 rotation the displayed width and height are swapped, so
							// the size limits are checked against the displayed orientation.
							int outw = isRotated ? VideoHeight : VideoWidth;
							int outh = isRotated ? VideoWidth : VideoHeight;
							if (MaxOutputHeight < outh || MaxOutputWidth < outw) //Some dimension is too big, need to shrink it.
							{
								// The same factor scales both sides to keep the aspect ratio. For
								// example, 1920x1080 with limits 1000x1000 gives factor
								// min(1000/1080, 1000/1920) = 0.5208, so the output is 1000x562
								// (562.5 rounded down to even).
								float factor = Math.Min(MaxOutputHeight / outh, MaxOutputWidth / outw);
								// Ensure final value is a multiple of 2, strict requirement of the video codec component.
								outw = ((int) ((outw * factor) / 2f)) * 2;
								outh = ((int) ((outh * factor) / 2f)) * 2;
								// The stored size stays in the stored (unrotated) orientation; the
								// muxer orientation hint rotates it for playback.
								VideoWidth = ((int) ((VideoWidth * factor) / 2f)) * 2;
								VideoHeight = ((int) ((VideoHeight * factor) / 2f)) * 2;
							}
							// The callback receives the size in displayed orientation; it is
							// called even when no downscaling happened.
							resolutionChangeCallback.Invoke(outw, outh);

						}
					}
				}

				if (InputVideoTrackIndex < 0) {
					// No video track found.
					throw new Exception("Could not find video track");
				}
			} finally {
				if (retriever != null) {
					retriever.Dispose();
				}
			}
		}


		public async Task<string> ComposeVideo(
			string _srcFilePath,
			string _dstFilePath,
			IVideoCompostionService.FrameCallbackDelegate _frameCallback,
			IVideoCompostionService.ProgressCallbackDelegate _progressCallback,
			IVideoCompostionService.ResolutionChangeCallbackDelegate _resolutionChangeCallback,
			CancellationToken ct,
			float startTime = 0,
			float endTime = float.MaxValue,
			float maxOutputWidth = float.MaxValue, float maxOutputHeight = float.MaxValue) {
			cancellationToken = ct;

			InputFile = _srcFilePath;
			OutputFile = _dstFilePath;

			frameCallback = _frameCallback;
			progressCallback = _progressCallback;
			resolutionChangeCallback = _resolutionChangeCallback;

			ExportStartTime = startTime;
			// With the default endTime, the duration is effectively unbounded until InitInputVideo
			// clamps it to the real length; that clamping happens only when the metadata gives a
			// positive duration.
			ExportDuration = endTime - startTime;

			MaxOutputHeight = maxOutputHeight;
			MaxOutputWidth = maxOutputWidth;

			conversionDoneSemaphore = new SemaphoreSlim(0, 1);
			RunError = null;

			// Conversion works on a Codec -> CodecCallback system and shouldn't be run on the main (UI) thread.
			// Hence we start a manual thread here and wait for it to signal it's done via the conversionDoneSemaphore.
			Thread t = new Thread(Run);

			t.Start();

			bool waitCancelled = false;
			try {
				await conversionDoneSemaphore.WaitAsync(ct);
			} catch (OperationCanceledException) {
				waitCancelled = true;
			}
			// After a cancelled wait, the worker thread is still running. Waiting again without
			// the token holds until Run's finally block has cleaned up and released the muxer,
			// before the file is deleted.
			if (waitCancelled && ct.IsCancellationRequested) {
				// Wait for the released semaphore to finish everyhing.
				await conversionDoneSemaphore.WaitAsync();
			}

			t.Join();

			if (RunError != null) {
				throw RunError;
			}

			// A cancelled run returns null and removes the partial output file.
			if (ct.IsCancellationRequested) {
				File.Delete(this.OutputFile);
				return null;
			}

			return OutputFile;
		}


		/// <summary>
		/// This method sets up the muxer to write to the output file, with the audio track if any.
		/// </summary>
		void InitOutputVideo() {
			if (OutputFile == null) {
				var appCacheDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos);
				if (!Directory.Exists(appCacheDir)) {
					Directory.CreateDirectory(appCacheDir);
				}
				OutputFile = Path.Combine(appCacheDir, "out.mp4");
			}
			OutputMuxer = new MediaMuxer(OutputFile, MuxerOutputType.Mpeg4);
			if (InputAudioFormat != null) {
				OutputAudioFormat = InputAudioFormat;
				OutputAudioTrackIndex = OutputMuxer.AddTrack(OutputAudioFormat);
			}
		}

		/// <summary>
		/// This methods sets up the output surface codecs to accept the output video designs, as well as the input video decoder.
		/// Adequate callback methods are in place to then read bytes from the source video file, decode & process, write to encoder and encoder to output file.
		/// </summary>
		void InitCodecsAndSurfacesAndStart() {
			try {
				// Necessary for surface setup...
				Android.OS.Looper.Prepare();

				// Create another thread for services/callbacks.
				RunThreadHandler = new Handler(Android.OS.Looper.MyLooper());

				bool outputHasHDR = false;
				string videoCodecType = MediaFormat.MimetypeVideoHevc;

				// ROTATE WHOLE VIDEO AND BE DONE WITH IT
				this.OutputMuxer.SetOrientationHint(InputVideoRotation);

				OutputVideoEncoder = MediaCodec.CreateEncoderByType(videoCodecType);
				OutputVideoFormat = MediaFormat.CreateVideoFormat(videoCodecType, VideoWidth, VideoHeight);

				OutputVideoFormat.SetInteger(MediaFormat.KeyFrameRate, Framerate);
				OutputVideoFormat.SetInteger(MediaFormat.KeyAllowFrameDrop, 0); // Disable Frame Dropping
				// Keeps the source keyframe interval, defaulting to 2 seconds when the input does
				// not state one.
				var iFrameinterval = InputVideoFormat.GetInteger(MediaFormat.KeyIFrameInterval, 2);
				OutputVideoFormat.SetInteger(MediaFormat.KeyIFrameInterval, iFrameinterval);
				// Only updates the reported input bitrate; the encoder bitrate comes from the
				// selector below.
				InputVideoBitrate = InputVideoFormat.GetInteger(MediaFormat.KeyBitRate, InputVideoBitrate);
				OutputVideoFormat.SetInteger(MediaFormat.KeyBitRate, (int) TelroVel.Helpers.VideoBitrateSelector.SuggestedBitrate(VideoWidth, VideoHeight, Framerate, outputHasHDR));

				OutputVideoFormat.SetInteger(MediaFormat.KeyColorFormat, (int) MediaCodecCapabilities.Formatsurface); // Input Color Format to the Encoder, which is also the output surface.

				outputHandlerThread = new HandlerThread("ove");
				outputHandlerThread.Start();
				// Encoder callbacks run on their own handler thread, while decoder callbacks run
				// on the Run thread. The audio queue is shared between them, which is why it is
				// locked.
				OutputVideoEncoder.SetCallback(this, new Handler(outputHandlerThread.Looper));
				OutputVideoEncoder.Configure(OutputVideoFormat, null, null, MediaCodecConfigFlags.Encode);

				// We need to create the surface AFTER the encodeur is configured, and make it current so we can draw stuffs on it.
				OutputVideoEncoderSurface = new InputSurface(OutputVideoEncoder.CreateInputSurface());
				OutputVideoEncoderSurface.MakeCurrent();
				OutputVideoEncoder.Start();

				InputVideoDecoder = MediaCodec.CreateDecoderByType(InputVideoMimeType);
				// The decoder renders into a GL texture owned by this surface; ProcessFrame draws
				// it into the encoder surface.
				InputVideoDecoderSurface = new OutputSurface(VideoWidth, VideoHeight);

				InputVideoDecoder.SetCallback(this, RunThreadHandler);
				InputVideoDecoder.Configure(InputVideoFormat, InputVideoDecoderSurface.Surface, null, MediaCodecConfigFlags.None);
				InputVideoDecoder.Start();
			} catch (MediaCodec.CodecException ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Reads audio and video bytes from the extractor, and loads the video in the input codec input buffer.
		/// </summary>
		/// <param name="availableBufferId">The input buffer's id, to load bytes into.</param>
		void DrainFromExtractorIntoDecoder(int availableBufferId) {
			if (isDecoderInputDone) {
				return;
			}

			if (cancellationToken.IsCancellationRequested) {
				// On cancellation the decoder gets an empty end-of-stream buffer instead of more
				// data, so the end-of-stream still travels decoder -> encoder -> muxer and the
				// looper quits through the normal path in DrainFromEncoderToMuxer.
				var correctedSampleTime = Extractor.SampleTime - (long) Math.Round(this.ExportStartTime * 1_000_000);
				InputVideoDecoder.QueueInputBuffer(availableBufferId, 0, 0, correctedSampleTime, MediaCodecBufferFlags.EndOfStream);
				isDecoderInputDone = true;
				return;
			}

			// Two conditions-loop breaking here, loop to handle non-video sample.
			// First, we wait for either the input buffer to be dumped in, the end of video has been reached or the end of export duration has been reached.
			bool hasQueuedVideoData = false;
			while (!hasQueuedVideoData) {
				var sampleTimeSeconds = Extractor.SampleTime / 1_000_000.0f;
				var correctedSampleTime = Extractor.SampleTime - (long) Math.Round(this.ExportStartTime * 1_000_000);

				// Once the extractor passes the export end, end-of-stream is queued without
				// advancing, and isDecoderInputDone makes every later input callback return at
				// once.
				if (sampleTimeSeconds > (this.ExportStartTime + this.ExportDuration)) {
					// Stop EndOfStream booleans here, don't Advance to next sample
					InputVideoDecoder.QueueInputBuffer(availableBufferId, 0, 0, correctedSampleTime, MediaCodecBufferFlags.EndOfStream);
					isDecoderInputDone = true;
					return;
				} else if (Extractor.SampleTrackIndex == InputAudioTrackIndex && InputAudioTrackIndex >= 0 && correctedSampleTime < 0) {
					// Audio before the export start is dropped, as ProcessFrame drops the video before it.
					Extractor.Advance();
				} else if (Extractor.SampleTrackIndex == InputAudioTrackIndex && InputAudioTrackIndex >= 0) {
					// Copy residing sample from the extractor's buffer to our buffer, then advance to next sample before exiting.
					// Copy is mandatory as the extractor will Invalidate the buffer at Advance().
					int cap = (int) Extractor.SampleSize;
					var audio = new CachedAudio(cap);
					Extractor.ReadSampleData(audio.Buffer, 0);
					audio.Info.PresentationTimeUs = correctedSampleTime;
					audio.Info.Size = cap;
					lock (_AudioSamplesDataLock) {
						AudioSamplesData.Enqueue(audio);
					}
					Extractor.Advance();
				} else if (Extractor.SampleTrackIndex == InputVideoTrackIndex && InputVideoTrackIndex >= 0) {
					Java.Nio.ByteBuffer dstBuf = InputVideoDecoder.GetInputBuffer(availableBufferId);

					if (Extractor.ReadSampleData(dstBuf, 0) > 0) {
						InputVideoDecoder.QueueInputBuffer(availableBufferId, 0, (int) Extractor.SampleSize, correctedSampleTime, 0);
						hasQueuedVideoData = true;
						nbInputVideoSamples++;
					}
					Extractor.Advance();
				} else { //Track Index -1, EndOfStream
					if (Extractor.SampleTrackIndex == -1) {
						InputVideoDecoder.QueueInputBuffer(availableBufferId, 0, 0, correctedSampleTime, MediaCodecBufferFlags.EndOfStream);
						isDecoderInputDone = true;
						return;
					}
					// Skip other track types. We only care about video and audio for now
					Extractor.Advance();
				}
			}
		}

		/// <summary>
		/// Upon having filled the input buffer, we process the frame (once rendered) -> send overlay + video to pass to encoder,
		/// and signal the end of stream to the encoder when the decoder reports it.
		/// </summary>
		/// <param name="decoderBufferId">Buffer identifier.</param>
		/// <param name="bufferInfo">Buffer info.</param>
		public void DrainFromDecoderProcessAndLoadIntoEncoder(int decoderBufferId, MediaCodec.BufferInfo bufferInfo) {
			if (isDecoderOutputDone) {
				return;
			}

			// Empty buffers (such as a bare end-of-stream) are released without rendering, so
			// ProcessFrame never waits for an image that will not come.
			bool doRender = bufferInfo.Size > 0;
			InputVideoDecoder.ReleaseOutputBuffer(decoderBufferId, doRender); //Viedo is rendered to the OutputSurface (bind in code) when set to true, regardless of the SurfaceTexture being bound to this output surface.

			if (doRender) { //Process Input frame and pass on to encoder imput
				this.ProcessFrame(bufferInfo);
			}

			// The decoder's end-of-stream is forwarded to the encoder; the encoder's own
			// end-of-stream then stops the looper.
			if (bufferInfo.Flags.HasFlag(MediaCodecBufferFlags.EndOfStream)) {
				OutputVideoEncoder.SignalEndOfInputStream();
				isDecoderOutputDone = true;
			}

		}
		void ProcessFrame(MediaCodec.BufferInfo bufferInfo) {
			// Await for a new texture to be drawn in the input surface, to ensure we're not overriding something prior to it being drawn.
			if (!InputVideoDecoderSurface.AwaitNewImage()) {
				return; // Happens when exiting, or Timeout on await new image.
			}

			// From this point, we hold an image available in the input surface, and can process it and raw data associated.
			// Note: The order in which events will happen is somewhat critical as we are dealing with GPU/CPU operation in chain,
			// when it comes to synchronisation (ie. drawing overlay before we even have a frame renders to it).

			var ts = bufferInfo.PresentationTimeUs / 1_000_000.0f;
			//If `ts` goes negative as it will once we pass the extraction before export start time, the function will return immediately,
			// we simply skip the sample i.e. render to the output surface, skip dumping the sample on the encoder's input buffer, which auto-releases btw.
			if (ts < 0) {
				return;
			}

			var overlaySurface = this.GetOverlaySurface();
			// The GL state is shared with the surface renderers, so Skia must forget its cached
			// state before drawing each frame.
			overlaySurfaceGrContext.ResetContext();

			// Restoring the canvas after the callback keeps per-frame transforms from piling up,
			// while the rotation and translation set when the surface was created stay in place.
			using (var scopedSaveState = new SKAutoCanvasRestore(overlaySurface.Canvas, doSave: true)) { // Perform matrix/canvas manipulation on our overlay surface
				this.frameCallback(overlaySurface, ts);
			}

			overlaySurface.Flush();

			// Send the progress ratio over to the processor's subscriber.
			var tsR = ts / this.ExportDuration;
			this.progressCallback(Math.Clamp(tsR, 0, 1));

			InputVideoDecoderSurface.DrawImage(); // Draw video frame so it is ready for the encoder as well
			// Dump the frame/time to the encoder's input surface
			OutputVideoEncoderSurface.SetPresentationTimeUs(bufferInfo.PresentationTimeUs);
			OutputVideoEncoderSurface.SwapBuffers();

		}

		/// <summary>
		/// Drains the processed video frames into output video.
		/// </summary>
		/// <param name="encoderBufferId">Buffer identifier.</param>
		/// <param name="bufferInfo">Buffer info.</param>
		public void DrainFromEncoderToMuxer(int encoderBufferId, MediaCodec.BufferInfo bufferInfo) {
			if (isEncoderOutputDone) {
				return;
			}

			if (bufferInfo.Size > 0) {
				nbOutputVideoSamples++;
				if (this.OutputAudioTrackIndex >= 0) { // Implies an InputAudioFormat is non-null, and as a result an audio output should exist.
					lock (_AudioSamplesDataLock) {
						// Queued audio is written only up to the current video timestamp, so both
						// tracks reach the muxer interleaved in time order. For example, with
						// video at 40000 us, audio samples at 20000 and 39000 are written now and
						// one at 41000 waits for the next video sample.
						while (AudioSamplesData.TryPeek(out var a) && a.Info.PresentationTimeUs < bufferInfo.PresentationTimeUs) {
							a = AudioSamplesData.Dequeue();
							OutputMuxer.WriteSampleData(OutputAudioTrackIndex, a.Buffer, a.Info);
							a.Dispose();
						}
					}
				}
				OutputMuxer.WriteSampleData(OutputVideoTrackIndex, OutputVideoEncoder.GetOutputBuffer(encoderBufferId), bufferInfo);
			}

			var done = bufferInfo.Flags.HasFlag(MediaCodecBufferFlags.EndOfStream);

			// The buffer is released only after the muxer has written its data.
			OutputVideoEncoder.ReleaseOutputBuffer(encoderBufferId, false);

			if (done) {
				this.isEncoderOutputDone = true;
				// Exits blocking Looper's Loop(), propagates to .Dispose/Release of all codecs, extractor, etc. in this current thread.
				RunThreadHandler.Post(() => Android.OS.Looper.MyLooper().QuitSafely());
			}
		}

		/// <summary>
		/// Releases video extractor, encoder, decoder, muxer and resets state to a fresh codec instance.
		/// </summary>
		void CleanupResources() {
			if (OutputMuxer != null) {
				// Stop is called only after Start has succeeded, since a muxer that never started
				// cannot be stopped.
				if (OutputMuxerStarted) {
					OutputMuxer.Stop();
				}
				OutputMuxer.Release();
				OutputMuxer = null;
			}

			if (OutputVideoEncoderSurface != null) {
				OutputVideoEncoderSurface.Dispose();
				OutputVideoEncoderSurface = null;
			}

			if (InputVideoDecoderSurface != null) {
				InputVideoDecoderSurface.Dispose();
				InputVideoDecoderSurface = null;
			}

			// Audio still queued (for example after cancellation) is disposed without being
			// written.
			lock (_AudioSamplesDataLock) {
				while (AudioSamplesData.TryDequeue(out var a)) {
					a.Dispose();
				}
			}

			if (OutputVideoEncoder != null) {
				OutputVideoEncoder.Release();
				OutputVideoEncoder = null;
			}

			if (InputVideoDecoder != null) {
				InputVideoDecoder.Release();
				InputVideoDecoder = null;
			}

			if (Extractor != null) {
				Extractor.Release();
				Extractor = null;
			}

			if (outputHandlerThread != null) {
				outputHandlerThread.QuitSafely();
				outputHandlerThread = null;
			}

			if (RunThreadHandler != null) {
				RunThreadHandler = null;
			}

			if (overlaySurface != null) {
				overlaySurface.Dispose();
				overlaySurface = null;
			}

			if (overlaySurfaceGlInterface != null) {
				overlaySurfaceGlInterface.Dispose();
				overlaySurfaceGlInterface = null;
			}

			if (overlaySurfaceGrContext != null) {
				overlaySurfaceGrContext.Dispose();
				overlaySurfaceGrContext = null;
			}

			OutputVideoTrackIndex = -1;
			OutputAudioTrackIndex = -1;

			InputVideoTrackIndex = -1;
			InputAudioTrackIndex = -1;
			InputAudioFormat = null;
			OutputAudioFormat = null;
			OutputMuxerStarted = false;
			InputFile = null;
			InputDuration = -1;
			InputVideoBitrate = 0;
			RecordedOn = null;
		}

		void Run() {
			try {
				// Initial internal state.
				isDecoderInputDone = false;
				isDecoderOutputDone = false;

				isEncoderOutputDone = false;
				nbInputVideoSamples = 0;
				nbOutputVideoSamples = 0;
				nbDrawnFrames = 0;

				// Setup codec stuff -> retrieve video size, bitrate, create surfaces, codecs etc.
				InitInputVideo();
				InitOutputVideo();

				InitCodecsAndSurfacesAndStart();

				// Seek extractor to the chosen start index. Run process only starts when we have loaded the encoder surface with an image, so initialising & seeking before is fine.
				if (ExportStartTime > 0) {
					// PreviousSync starts decoding at the keyframe before the start time, so the
					// frames the decoder needs are present. Samples before the start get negative
					// corrected times: video ones are dropped in ProcessFrame, audio ones when read.
					Extractor.SeekTo((long) (ExportStartTime * 1_000_000), MediaExtractorSeekTo.PreviousSync);
				}

				// Start the "main" loop, headless Looper entry point, here, in the thread we're running. Blocking until we call looper.exit().
				Looper.Loop();
			} catch (Exception e) {
				// Kept for ComposeVideo: thrown here it would end the process, not reach the caller.
				RunError = e;
			} finally {
				CleanupResources();
				conversionDoneSemaphore.Release();
			}
		}

		SKSurface GetOverlaySurface() {
			if (overlaySurface == null) {
				// The encoder surface's EGL context must be current so that the Skia GL interface
				// and context bind to it.
				OutputVideoEncoderSurface.MakeCurrent();

				if (InputVideoDecoderSurface == null) {
					throw new Exception("GetOverlaySurface method should be called once processing has started!");
				}
				overlaySurfaceGlInterface = GRGlInterface.Create();
				if (!overlaySurfaceGlInterface.Validate()) {
					throw new Exception("GetOverlaySurface -> Invalid GL interface");
				}

				overlaySurfaceGrContext = GRContext.CreateGl(overlaySurfaceGlInterface);

				// Describe the overlay texture of the decoder surface's renderer, so a surface can be created from the same backend texture.
				GRGlTextureInfo glInfo = new GRGlTextureInfo((uint) GLES20.GlTexture2d, (uint) InputVideoDecoderSurface.Renderer.OverlayTextureId, (uint) GLES30.GlRgba8);

				using GRBackendTexture tex = new GRBackendTexture(VideoWidth, VideoHeight, false, glInfo);
				if (!tex.IsValid) {
					throw new Exception("GetOverlaySurface -> Invalid backend texture");
				}

				overlaySurface = SKSurface.Create(overlaySurfaceGrContext, tex, GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888);
				if (overlaySurface == null) {
					throw new Exception("No surface created");
				}

				// The canvas is counter-rotated about its centre so the overlay appears upright
				// once the orientation hint is applied.
				overlaySurface.Canvas.RotateDegrees(-(float) InputVideoRotation, VideoWidth / 2f, VideoHeight / 2f);
				if (Math.Abs(InputVideoRotation) % 180 > 0) {
					// Translate bitmap origin (0,0) coordinates when it's rotated by 90/270 degrees so rotated bitmap (on Y = 0) will be drawn.
					var offset = (VideoWidth - VideoHeight) / 2f;
					overlaySurface.Canvas.Translate(new SKPoint(offset, -offset));
				}
			}
			return overlaySurface;
		}
	}
}
