/*
 * Hosts a CameraX video preview and recorder inside an Android fragment and reports what each lens
 * can record. Once the view exists, InitCameraFragment runs on the main thread. The first time, it
 * lists the back and front lenses' qualities and frame-rate ranges and passes them to the
 * renderer. It then calls BindCaptureUsecase, which binds a Preview and a VideoCapture built from
 * selectedQuality and cameraIndex. The renderer then drives the fragment through
 * ChangeCameraQuality, SetIsAudioEnabled, CapturePressed and StopCapturePressed, and each
 * recording goes to a session file with a VideoConsumer as its event listener. An orientation
 * change rebinds the camera when no recording is held, and otherwise only reshapes the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using AndroidX.Camera.Camera2.InterOp;
using AndroidX.Camera.Core;
using AndroidX.Camera.Core.ResolutionSelector;
using AndroidX.Camera.Lifecycle;
using AndroidX.Camera.Video;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Util;
using AndroidX.Fragment.App;
using AndroidX.Lifecycle;
using Java.IO;
using Java.Lang;
using TelroVel.CustomControls.Camera;
using TelroVel.Droid.Services;
using TelroVel.SessionFiles;
using Xamarin.Forms;
using Android.Content;
using IOException = System.IO.IOException;
using TelroVel.Views.Video;
using TelroVel.Helpers;
using Android.Animation;
using TelroVel.Droid.CustomRenderers.Camera;
using Java.Util.Concurrent;
using static Android.Provider.MediaStore;
using AndroidX.Camera.View;
using Android.Views;
using System.Runtime.CompilerServices;
using View = Android.Views.View;
using Size = Android.Util.Size;
using Range = Android.Util.Range;

namespace TelroVel.Droid.CustomRenderers.Camera
{
    public class RBCaptureFragment : Fragment
    {
        /// <summary>
        /// Starting value for qualityIndex.
        /// </summary>
        public const int DEFAULT_QUALITY_IDX = 1;

        private ICamera? camera;
        private VideoCapture? videoCapture;
        private Recording? currentRecording;
        public VideoRecordEvent? recordingState;
        /// <summary>
        /// Holds a CameraType cast to int; BindCaptureUsecase picks the default back camera when it
        /// equals Back and the default front camera for any other value.
        /// </summary>
        public int cameraIndex = (int)CameraType.Back;
        /// <summary>
        /// Resolution and frame-rate range applied on the next bind; ChangeCameraQuality sets it.
        /// </summary>
        public CameraQuality selectedQuality;
        /// <summary>
        /// Replaced by LoadCameraQualities with one profile per lens that has at least one matching
        /// quality.
        /// </summary>
        public List<CameraProfile> cameraCapabilities = new List<CameraProfile>();
        private IExecutor? _mainThreadExecutor;
        private PreviewView? _previewView;
        private global::Android.Content.Res.Orientation _orientation = global::Android.Content.Res.Orientation.Portrait;
        /// <summary>
        /// Set before the enumeration is awaited, so a later InitCameraFragment on the same
        /// instance only rebinds.
        /// </summary>
        private bool _isEnumerationTaskExecuted;
        public int qualityIndex = DEFAULT_QUALITY_IDX;
        private bool audioEnabled = true;
        Preview? preview;
        public RBCaptureViewRenderer? Renderer;

        /// <summary>
        /// Created lazily from RequireContext, so it must not be read before the fragment is
        /// attached; the cached executor is reused for every recording.
        /// </summary>
        private IExecutor? MainThreadExecutor
        {
            get
            {
                if (_mainThreadExecutor == null)
                {
                    _mainThreadExecutor = ContextCompat.GetMainExecutor(RequireContext());
                }

                return _mainThreadExecutor;
            }
        }

        public RBCaptureFragment(RBCaptureViewRenderer renderer)
        {
            Renderer = renderer;
        }

        /// <summary>
        /// Path of the latest recording, set by startRecording before that recording starts.
        /// </summary>
        public string? RecordingFileName { get; private set; }

        public override View? OnCreateView(LayoutInflater inflater, ViewGroup? container,
        Bundle? savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_rbcapture, container, false);
            return view.RootView;
        }

        public override void OnViewCreated(View view, Bundle? savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The layout must contain this PreviewView; touches on it drive tap-to-focus.
            _previewView = view.FindViewById<PreviewView>(Resource.Id.previewView);
            _previewView.Touch += PreviewView_Touch;

            // Called only after _previewView is set, because BindCaptureUsecase reads its layout
            // parameters and surface provider.
            InitCameraFragment();
        }

        private void PreviewView_Touch(object? sender, global::Android.Views.View.TouchEventArgs e)
        {
            // Only the first pointer is used; the coordinates are in view pixels.
            float x = e.Event.GetX(0);
            float y = e.Event.GetY(0);
            ChangeFocus(x, y);
        }

        /**
         * Change focus
         * @param x x coordinate of the touch event
         * @param y y coordinate of the touch event
         */
        private void ChangeFocus(float x, float y)
        {
            // The PreviewView's factory turns view coordinates into a metering point that accounts
            // for how the preview is scaled and rotated.
            var focusPoint = _previewView.MeteringPointFactory.CreatePoint(x, y);

            // One point drives both autofocus and auto-exposure, and the action is cancelled
            // automatically after five seconds.
            var focusAction = new FocusMeteringAction.Builder(focusPoint, FocusMeteringAction.FlagAf | FocusMeteringAction.FlagAe)
            .SetAutoCancelDuration(5, TimeUnit.Seconds)
            .Build();
            // camera is null until the first bind, and a tap in that state does nothing.
            camera?.CameraControl?.StartFocusAndMetering(focusAction);
        }

        private void startRecording()
        {
            // Each recording gets a fresh mp4 path from LocalStorage, kept so the finished file
            // can be found.
            RecordingFileName = LocalStorage.GetSessionVideoTemporaryCameraRecordingFileName("mp4");
            Java.IO.File file = new Java.IO.File(RecordingFileName);

            // The recording is written to this plain file.
            FileOutputOptions outputOptions = new FileOutputOptions.Builder(file).Build();

            ContentValues contentValues = new ContentValues();
            contentValues.Put(MediaColumns.DisplayName, $"Telrovel_Recording_{DateTime.Now.Ticks}.mp4");
            contentValues.Put(MediaColumns.MimeType, "video/mp4");

            // videoCapture.Output is the Recorder built in BindCaptureUsecase, so a bind must have
            // completed first.
            PendingRecording pendingRecording = (videoCapture.Output as Recorder).PrepareRecording(RequireActivity(), outputOptions);

            // audioEnabled holds the last SetIsAudioEnabled value, or true after a reset.
            if (audioEnabled)
            {
                pendingRecording = pendingRecording.WithAudioEnabled();
            }

            // Events are delivered on the main thread to a VideoConsumer that is given this
            // fragment and the file path; StopCapturePressed stops the returned Recording.
            currentRecording = pendingRecording.Start(MainThreadExecutor, new VideoConsumer(this, RecordingFileName));
        }

        public void EnableUI(bool enable)
        {
        }

        private void ShowUI(UiState state, string status = "idle")
        {
            switch (state)
            {
                case UiState.IDLE:
                    break;
                case UiState.RECORDING:
                    break;
                case UiState.FINALIZED:
                    break;
            }
        }

        /// <summary>
        /// Used when binding fails: restores the back camera and audio for the next bind without
        /// rebinding.
        /// </summary>
        private void ResetUIandState(string reason)
        {
            EnableUI(true);
            ShowUI(UiState.IDLE, reason);

            cameraIndex = (int)CameraType.Back;
            audioEnabled = true;
        }

        /// <summary>
        /// Status events are labelled with recordingState, while Start and Finalize switch the UI
        /// state. Sizes are converted with a divisor of 1000 and durations are truncated to whole
        /// seconds, so 2,500,000 bytes and 3.7e9 ns give 2500 KB and 3 seconds.
        /// </summary>
        public void UpdateUI(VideoRecordEvent ev)
        {
            string stats = ev is VideoRecordEvent.Status ? recordingState.ToString() : ev.ToString();
            if (!(ev is VideoRecordEvent.Status))
            {
                if (ev is VideoRecordEvent.Start)
                {
                    ShowUI(UiState.RECORDING, ev.ToString());
                }
                else if (ev is VideoRecordEvent.Finalize)
                {
                    ShowUI(UiState.FINALIZED, ev.ToString());
                }
            }

            RecordingStats s = ev.RecordingStats;
            long kb = s.NumBytesRecorded / 1000;
            long sec = TimeUnit.Nanoseconds.ToSeconds(s.RecordedDurationNanos);

            string status = $"{stats}: recorded ${kb}KB, in ${sec}second";
        }

        /// <summary>
        /// Width:height ratio for the ConstraintLayout preview, so portrait gives 9:16 and the
        /// preview is taller than wide.
        /// </summary>
        private string GetAspectRatioString(bool portraitMode)
        {
            return !portraitMode ? "16:9" : "9:16";
        }

        /// <summary>
        /// Order matters: obtain a Camera, build the use cases, unbind everything, bind them to the
        /// view lifecycle, then push the frame-rate target to Camera2.
        /// </summary>
        public async Task BindCaptureUsecase()
        {
            ProcessCameraProvider? cameraProvider;

            cameraProvider = (ProcessCameraProvider)await ProcessCameraProvider.GetInstance(RequireContext()).GetAsync();

            CameraSelector cameraSelector = cameraIndex == (int)CameraType.Back ? CameraSelector.DefaultBackCamera : CameraSelector.DefaultFrontCamera;

            // Binding with no use cases only obtains a Camera, whose control is wrapped in
            // Camera2CameraControl for the frame-rate option below.
            camera = cameraProvider.BindToLifecycle(RequireActivity(), cameraSelector);

            var cameraControl = Camera2CameraControl.From(camera.CameraControl);

            var cameraManager = (Android.Hardware.Camera2.CameraManager)Context.GetSystemService(Context.CameraService);

            // Maps the Forms resolution one step up to CameraX, for example RBCameraResolution.HD
            // becomes Quality.Fhd.
            Quality quality = GetAndroidQuality(selectedQuality.Resolution);
            QualitySelector qualitySelector = QualitySelector.From(quality);

            // The same range is given to the preview, the video capture and the auto-exposure
            // target.
            Range selectedFpsRange = new Range(selectedQuality.FpsRange.Lower, selectedQuality.FpsRange.Upper);

            // Stored so OnConfigurationChanged can tell whether orientation really changed.
            _orientation = Resources.Configuration.Orientation;
            ConstraintLayout.LayoutParams layoutParams = (ConstraintLayout.LayoutParams)_previewView.LayoutParameters;
            layoutParams.DimensionRatio = GetAspectRatioString(_orientation == global::Android.Content.Res.Orientation.Portrait);
            // A new LayoutParams copy is assigned so the changed dimension ratio is applied.
            _previewView.LayoutParameters = new ConstraintLayout.LayoutParams(layoutParams);

            // The preview prefers 16:9 and falls back automatically, and is rotated to match the
            // current display.
            preview = new Preview.Builder()
                    .SetResolutionSelector(
                    new ResolutionSelector.Builder()
                            .SetAspectRatioStrategy(AspectRatioStrategy.Ratio169FallbackAutoStrategy)
                            .Build()
                    )
                    .SetTargetRotation((int)View.Display.Rotation)
                    .SetTargetFrameRate(selectedFpsRange)
                    .Build();
            preview.SetSurfaceProvider(_previewView.SurfaceProvider);

            Recorder recorder = new Recorder.Builder()
                    .SetQualitySelector(qualitySelector)
                    .Build();

            videoCapture = new VideoCapture.Builder(recorder)
                    .SetTargetFrameRate(selectedFpsRange)
                    .Build() as VideoCapture;

            try
            {
                // UnbindAll drops the first bind and any earlier use cases, so a rebind after a
                // quality or orientation change starts clean. Binding to ViewLifecycleOwner ties
                // the camera to the fragment's view.
                cameraProvider.UnbindAll();

                cameraProvider.BindToLifecycle(this.ViewLifecycleOwner, cameraSelector, videoCapture, preview);
            }
            catch (Java.Lang.Exception exc)
            {
                // A failed bind resets camera and audio settings and is not retried.
                ResetUIandState($"bindToLifecycle failed: {exc}");
            }

            // Runs on the thread pool and is not awaited, so BindCaptureUsecase returns before the
            // auto-exposure frame-rate option is applied.
            Task.Run(async () =>
            {
                await cameraControl.AddCaptureRequestOptions(
                        new CaptureRequestOptions.Builder()
                .SetCaptureRequestOption(Android.Hardware.Camera2.CaptureRequest.ControlAeTargetFpsRange, selectedFpsRange)
                        .Build()
                ).GetAsync();

            });

            EnableUI(true);
        }

        /// <summary>
        /// Posts to the main thread, enumerates capabilities at most once per fragment instance,
        /// then binds.
        /// </summary>
        private void InitCameraFragment()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!_isEnumerationTaskExecuted)
                {
                    _isEnumerationTaskExecuted = true;
                    await LoadCameraQualities();
                }

                await BindCaptureUsecase();
            });
        }

        /// <summary>
        /// Stores the lens and quality, then rebinds on the main thread, which replaces preview and
        /// videoCapture.
        /// </summary>
        internal void ChangeCameraQuality(Views.Video.CameraType cameraType, CameraQuality quality)
        {
            cameraIndex = (int)cameraType;
            selectedQuality = quality;
            EnableUI(false);
            Device.BeginInvokeOnMainThread(async () => await BindCaptureUsecase());
        }

        internal void SetIsAudioEnabled(bool isAudioEnabled)
        {
            audioEnabled = isAudioEnabled;
        }

        internal void CapturePressed()
        {
            // Starts only when no recording event is known yet or the last one is Finalize. This
            // class only reads recordingState, a public field.
            if (this.recordingState == null || this.recordingState is VideoRecordEvent.Finalize)
            {
                this.EnableUI(false);  // Our eventHandler will turn on the Recording UI.
                startRecording();
            }
        }

        internal void StopCapturePressed()
        {
            // Nothing to stop without a current recording or once it is finalized.
            if (this.currentRecording == null || this.recordingState is VideoRecordEvent.Finalize)
            {
                return;
            }

            var recording = this.currentRecording;
            if (recording != null)
            {
                recording.Stop();
                // Clearing it makes repeat calls no-ops and lets OnConfigurationChanged treat the
                // camera as idle.
                this.currentRecording = null;
            }
        }

        /// <summary>
        /// For each lens, keeps the CameraX-supported qualities among Hd, Fhd and Uhd whose exact
        /// nominal size is an output size. It pairs each with the 30 and 60 fps ranges the lens
        /// offers that it can reach, then hands the profiles to the renderer.
        /// </summary>
        private async Task LoadCameraQualities()
        {
            var cameraProvider = (ProcessCameraProvider)await ProcessCameraProvider.GetInstance(RequireContext()).GetAsync();
            // Unbinds everything before enumeration; BindCaptureUsecase binds again afterwards.
            cameraProvider.UnbindAll();


            List<CameraSelector> cameraTypes = new List<CameraSelector>();
            cameraTypes.Add(CameraSelector.DefaultBackCamera);
            cameraTypes.Add(CameraSelector.DefaultFrontCamera);

            cameraCapabilities = new List<CameraProfile>();
            // The first camera of each facing is used, and a missing lens yields null.
            ICameraInfo backCamera = cameraProvider.AvailableCameraInfos.FirstOrDefault(info => info.LensFacing == CameraSelector.LensFacingBack);
            ICameraInfo frontCamera = cameraProvider.AvailableCameraInfos.FirstOrDefault(info => info.LensFacing == CameraSelector.LensFacingFront);

            List<ICameraInfo> cameraInfos = new List<ICameraInfo>();
            cameraInfos.Add(backCamera);
            cameraInfos.Add(frontCamera);
            foreach (ICameraInfo info in cameraInfos)
            {
                // A lens the device lacks is left out.
                if (info == null)
                    continue;

                try
                {
                    // enumerate quality and FPS capabilities for Back lensFacing
                    IList<AndroidX.Camera.Video.Quality> supportedQualities = QualitySelector.GetSupportedQualities(info);

                    List<Quality> desiredQualities = new List<Quality> { Quality.Hd, Quality.Fhd, Quality.Uhd, };

                    List<Quality> filteredQualities = supportedQualities.Where(quality => desiredQualities.Contains(quality)).ToList();

                    StreamConfigurationMap map = (StreamConfigurationMap)AndroidX.Camera.Camera2.InterOp.Camera2CameraInfo.From(info).GetCameraCharacteristic(CameraCharacteristics.ScalerStreamConfigurationMap);
                    // Sorting by upper then lower bound, descending, makes FirstOrDefault pick the
                    // tightest range, for example [30,30] ahead of [15,30].
                    List<Android.Util.Range> fpsRanges = info.SupportedFrameRateRanges.OrderByDescending(r => (int)r.Upper).ThenByDescending(r => (int)r.Lower).ToList();
                    Android.Util.Range highFps = fpsRanges.FirstOrDefault(r => (int)r.Upper == 30);
                    Android.Util.Range ultraFps = fpsRanges.FirstOrDefault(r => (int)r.Upper == 60);
                    List<Android.Util.Range> desiredFps = new List<Android.Util.Range>();
                    if (highFps != null)
                    {
                        desiredFps.Add(highFps);
                    }

                    if (ultraFps != null)
                    {
                        desiredFps.Add(ultraFps);
                    }

                    // A quality survives only if its nominal size, such as 3840x2160 for Uhd, is
                    // listed exactly for SurfaceTexture output.
                    List<Size> supportedSizes = map.GetOutputSizes(Java.Lang.Class.FromType(typeof(SurfaceTexture))).ToList();

                    filteredQualities = filteredQualities.Where(qual =>
                        {
                            Size resSize = GetResolutionSize(qual);
                        return supportedSizes.Any(sz => sz.Width == resSize.Width && sz.Height == resSize.Height);
                    }).ToList();

                    if (filteredQualities.Count > 0)
                    {
                        List<CameraQuality> compatibleQualities = new List<CameraQuality>();
                        foreach (Quality quality in filteredQualities)
                        {
                            Size resSize = GetResolutionSize(quality);
                            // Nanoseconds become seconds, and fps is 1 divided by that, truncated.
                            // For example, 33,333,333 ns gives 30 fps, which keeps a [x,30] range
                            // but not [x,60]. A zero duration gives 0 fps and no entries.
                            double frameDuration = map.GetOutputMinFrameDuration(Java.Lang.Class.FromType(typeof(SurfaceTexture)), resSize) / 1e+09;
                            int resultingFps = (int)(frameDuration > 0.0 ? 1.0 / frameDuration : 0.0);
                            // A quality is offered only at the frame-rate ranges it reaches.
                            foreach (Android.Util.Range? fpsRangeItem in desiredFps)
                            {
                                if (resultingFps >= (int)fpsRangeItem.Upper)
                                {
                                    compatibleQualities.Add(new CameraQuality(GetFormsResolution(quality), new RBRange<int>((int)fpsRangeItem.Lower, (int)fpsRangeItem.Upper)));
                                }
                            }
                        }

                        CameraType cameraFacing = info.LensFacing == CameraSelector.LensFacingBack ? Views.Video.CameraType.Back : Views.Video.CameraType.Front;

                        // Orders by resolution ascending, then higher frame rate first, for
                        // example SD 60, SD 30, HD 30.
                        List<CameraQuality> orderedResults = compatibleQualities.OrderBy(q => q.Resolution).ThenByDescending(q => q.FpsRange.Upper).ToList();
                        // A lens whose qualities all fail the frame-rate check still gets a
                        // profile with an empty list.
                        cameraCapabilities.Add(new CameraProfile(cameraFacing, orderedResults));
                    }
                }
                catch (Java.Lang.Exception exc)
                {
                    // Any Java exception for one lens aborts the whole enumeration, and no
                    // capabilities reach the renderer.
                    throw new Java.Lang.Exception("Camera Face $camSelector is not supported");
                }
            }

            Renderer.LoadCameraCapabilities(cameraCapabilities);
        }

        /// <summary>
        /// Nominal pixel sizes per CameraX quality; any other quality gives 0x0, which matches no
        /// output size.
        /// </summary>
        private Size GetResolutionSize(Quality quality)
        {
            Size resSize = new Size(0, 0);
            if (quality == Quality.Hd)
            {
                resSize = new Size(1280, 720);
            }
            else if (quality == Quality.Fhd)
            {
                resSize = new Size(1920, 1080);
            }
            else if (quality == Quality.Uhd)
            {
                resSize = new Size(3840, 2160);
            }

            return resSize;
        }

        /// <summary>
        /// Maps CameraX Hd, Fhd and Uhd to SD, HD and FHD, and anything else to SD;
        /// GetAndroidQuality reverses this.
        /// </summary>
        private RBCameraResolution GetFormsResolution(Quality quality)
        {
            if (quality == Quality.Hd)
            {
                return RBCameraResolution.SD;
            }
            else if (quality == Quality.Fhd)
            {
                return RBCameraResolution.HD;
            }
            else if (quality == Quality.Uhd)
            {
                return RBCameraResolution.FHD;
            }

            return RBCameraResolution.SD;
        }

        /// <summary>
        /// Inverse of GetFormsResolution, with Hd as the fallback.
        /// </summary>
        private Quality GetAndroidQuality(RBCameraResolution resolution)
        {
            if (resolution == RBCameraResolution.SD)
            {
                return Quality.Hd;
            }
            else if (resolution == RBCameraResolution.HD)
            {
                return Quality.Fhd;
            }
            else if (resolution == RBCameraResolution.FHD)
            {
                return Quality.Uhd;
            }

            return Quality.Hd;
        }

        /// <summary>
        /// Acts only when orientation differs from the last one recorded. Without a recording it
        /// rebinds fully, recomputing ratio and preview rotation; during a recording only the ratio
        /// changes, so its use cases stay bound.
        /// </summary>
        public override async void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            if (_orientation != newConfig.Orientation)
            {
                _orientation = newConfig.Orientation;

                if (currentRecording == null)
                {
                            await BindCaptureUsecase();
                }
                else
                {
                    ConstraintLayout.LayoutParams layoutParams = (ConstraintLayout.LayoutParams)_previewView.LayoutParameters;
                    layoutParams.DimensionRatio = GetAspectRatioString(_orientation == global::Android.Content.Res.Orientation.Portrait);
                    _previewView.LayoutParameters = new ConstraintLayout.LayoutParams(layoutParams);
                }
            }
        }
    }
}
