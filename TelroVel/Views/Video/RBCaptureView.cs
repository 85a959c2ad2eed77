/*
 * A Xamarin.Forms view that exposes camera recording to bindings while a platform renderer does
 * the work. Setting CameraProfiles picks a SelectedProfile through OnCameraProfilesChanged, and
 * that pick in turn picks a SelectedQuality through OnSelectedProfileChanged, so one assignment
 * can update all three. StartRecording and StopRecording forward to Renderer. The renderer reports
 * back through UpdateIsRecording, UpdateVideoDuration, RaiseMediaCaptured and
 * RaiseMediaCaptureFailed, which write the read-only IsRecording and VideoDuration or raise the
 * two events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelroVel.CustomControls.Camera;
using Xamarin.Forms;

namespace TelroVel.Views.Video
{
    public enum CameraType
    {
        Back,
        Front
    }

    /// <summary>
    /// Camera preview that records video; the lens and quality come from the profiles the platform lists.
    /// </summary>
    public class RBCaptureView : View
    {
        public static readonly BindableProperty CameraProfilesProperty = BindableProperty.Create(nameof(CameraProfiles), typeof(List<CameraProfile>), typeof(RBCaptureView), null,
            propertyChanged: (b, o, n) => ((RBCaptureView)b).OnCameraProfilesChanged());

        /// <summary>
        /// Two-way, so a bound source receives the profile chosen automatically when the profile
        /// list changes.
        /// </summary>
        public static readonly BindableProperty SelectedProfileProperty = BindableProperty.Create(nameof(SelectedProfile), typeof(CameraProfile), typeof(RBCaptureView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((RBCaptureView)b).OnSelectedProfileChanged());

        /// <summary>
        /// Two-way as well, because OnSelectedProfileChanged writes back a quality taken from the
        /// new profile.
        /// </summary>
        public static readonly BindableProperty SelectedQualityProperty = BindableProperty.Create(nameof(SelectedQuality), typeof(CameraQuality), typeof(RBCaptureView), null, BindingMode.TwoWay);

        public static readonly BindableProperty IsAudioEnabledProperty = BindableProperty.Create(nameof(IsAudioEnabled), typeof(bool), typeof(RBCaptureView), true);

        /// <summary>
        /// The key stays private, so bindings can read IsRecording but only UpdateIsRecording can
        /// set it.
        /// </summary>
        static readonly BindablePropertyKey IsRecordingPropertyKey = BindableProperty.CreateReadOnly(nameof(IsRecording), typeof(bool), typeof(RBCaptureView), false);
        public static readonly BindableProperty IsRecordingProperty = IsRecordingPropertyKey.BindableProperty;

        /// <summary>
        /// Likewise, only UpdateIsRecording and UpdateVideoDuration can set VideoDuration.
        /// </summary>
        static readonly BindablePropertyKey VideoDurationPropertyKey = BindableProperty.CreateReadOnly(nameof(VideoDuration), typeof(TimeSpan), typeof(RBCaptureView), TimeSpan.Zero);
        public static readonly BindableProperty VideoDurationProperty = VideoDurationPropertyKey.BindableProperty;

        public event EventHandler<RBCameraMediaCapturedEventArgs> MediaCaptured;
        public event EventHandler<string> MediaCaptureFailed;

        public List<CameraProfile> CameraProfiles
        {
            get { return (List<CameraProfile>)GetValue(CameraProfilesProperty); }
            set { SetValue(CameraProfilesProperty, value); }
        }

        public CameraProfile SelectedProfile
        {
            get { return (CameraProfile)GetValue(SelectedProfileProperty); }
            set { SetValue(SelectedProfileProperty, value); }
        }

        public CameraQuality SelectedQuality
        {
            get { return (CameraQuality)GetValue(SelectedQualityProperty); }
            set { SetValue(SelectedQualityProperty, value); }
        }

        public bool IsAudioEnabled
        {
            get { return (bool)GetValue(IsAudioEnabledProperty); }
            set { SetValue(IsAudioEnabledProperty, value); }
        }

        public bool IsRecording { get { return (bool)GetValue(IsRecordingProperty); } }

        public TimeSpan VideoDuration { get { return (TimeSpan)GetValue(VideoDurationProperty); } }

        /// <summary>
        /// The platform side that records. While it is null, StartRecording and StopRecording
        /// return without effect or error.
        /// </summary>
        public ICaptureViewRenderer Renderer { get; set; }

        public void StartRecording() => Renderer?.StartRecording();

        public void StopRecording() => Renderer?.StopRecording();

        public void RaiseMediaCaptured(RBCameraMediaCapturedEventArgs args) => MediaCaptured?.Invoke(this, args);

        public void RaiseMediaCaptureFailed(string error) => MediaCaptureFailed?.Invoke(this, error);

        public void UpdateIsRecording(bool isRecording)
        {
            // Starting clears the duration before the flag turns on, so a binding never shows the
            // previous clip's length next to IsRecording true. Stopping leaves the last duration
            // in place.
            if (isRecording)
            {
                SetValue(VideoDurationPropertyKey, TimeSpan.Zero);
            }

            SetValue(IsRecordingPropertyKey, isRecording);
        }

        public void UpdateVideoDuration(TimeSpan duration) => SetValue(VideoDurationPropertyKey, duration);

        // The platform binds nothing until a quality is selected, so newly listed profiles keep the
        // selected lens when it is still there and otherwise select the first one.
        void OnCameraProfilesChanged()
        {
            // Example: the old selection is a Front profile and the new list holds Back and Front,
            // so the new Front profile is chosen. With no old selection, the lifted comparison
            // with null matches nothing and the first profile wins. A null list clears the
            // selection.
            SelectedProfile = CameraProfiles?.FirstOrDefault(p => p.CameraType == SelectedProfile?.CameraType) ?? CameraProfiles?.FirstOrDefault();
        }

        // Switching lens selects the new lens's first (lowest, fastest) quality.
        void OnSelectedProfileChanged()
        {
            // A quality that the new profile also lists is kept, since Contains uses
            // CameraQuality's equality. A null profile leaves the quality as it is. An empty
            // Qualities list sets FirstOrDefault's default.
            if (SelectedProfile != null && !SelectedProfile.Qualities.Contains(SelectedQuality))
            {
                SelectedQuality = SelectedProfile.Qualities.FirstOrDefault();
            }
        }
    }
}
