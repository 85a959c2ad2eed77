/*
 * Shows RBCaptureView by hosting an RBCaptureFragment in a FragmentContainerView. Attaching an
 * element creates the fragment, passes the audio setting, registers this renderer on the element
 * and adds the fragment through the activity's SupportFragmentManager. Detaching or disposing
 * removes it. Element property changes are forwarded to the fragment, and the fragment reports
 * back through LoadCameraCapabilities and the Raise and Update methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.Content;
using AndroidX.Fragment.App;
using Xamarin.Forms.Platform.Android;
using TelroVel.CustomControls.Camera;
using TelroVel.Views.Video;
using TelroVel.Droid.Services;

[assembly: Xamarin.Forms.ExportRenderer(typeof(TelroVel.Views.Video.RBCaptureView), typeof(TelroVel.Droid.CustomRenderers.Camera.RBCaptureViewRenderer))]
namespace TelroVel.Droid.CustomRenderers.Camera
{
    public class RBCaptureViewRenderer : ViewRenderer<TelroVel.Views.Video.RBCaptureView, global::Android.Views.View>, ICaptureViewRenderer
    {
        private FragmentManager? fragmentManager;
        private RBCaptureFragment? captureFragment;

        public RBCaptureViewRenderer(Context context) : base(context)
        {
            // The context must be MainActivity, or this cast throws.
            fragmentManager = ((MainActivity)context).SupportFragmentManager;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TelroVel.Views.Video.RBCaptureView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                // Removed only while the manager still holds the fragment.
                if (Control != null && captureFragment != null && fragmentManager.Fragments.Contains(captureFragment))
                {
                    fragmentManager.BeginTransaction()
                    .Remove(captureFragment)
                    .Commit();
                }

                captureFragment?.Dispose();
                captureFragment = null;
            }

            if (e.NewElement != null)
            {
                this.SetElevation(e.NewElement);

                captureFragment = new RBCaptureFragment(this);
                captureFragment.SetIsAudioEnabled(e.NewElement.IsAudioEnabled);

                // The container needs an id because the fragment transaction adds by container
                // view id.
                SetNativeControl(new AndroidX.Fragment.App.FragmentContainerView(Context));
                Control.EnsureId();
                e.NewElement.Renderer = this;

                // Need to use SupportFragmentManager in order to handle xamarin.forms
                // issues related to xamarin views being re-created
                fragmentManager.BeginTransaction()
                .Add(Control.Id, captureFragment)
                .Commit();
            }
        }

        protected override void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            switch (e.PropertyName)
            {
                case nameof(Element.CameraProfiles):
                        break;
                case nameof(Element.SelectedProfile):
                    break;
                case nameof(Element.SelectedQuality):
                        // Rebinds with the selected profile's camera type; changing
                        // SelectedProfile alone does not rebind.
                        this.captureFragment?.ChangeCameraQuality(Element.SelectedProfile.CameraType,Element.SelectedQuality);
                        break;
                case nameof(Element.IsAudioEnabled):
                        this.captureFragment?.SetIsAudioEnabled(Element.IsAudioEnabled);
                        break;
            }
        }

        public void RaiseMediaCaptured(RBCameraMediaCapturedEventArgs args)
        {
            this.Element.RaiseMediaCaptured(args);
        }

        public void RaiseMediaCaptureFailed(string error)
        {
            this.Element.RaiseMediaCaptureFailed(error);
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the fragment only when disposing and only while the manager still holds it.
            if (disposing && fragmentManager != null && captureFragment != null && fragmentManager.Fragments.Contains(captureFragment))
            {
                fragmentManager?.BeginTransaction()?
                .Remove(captureFragment)?
                .Commit();
            }

            base.Dispose(disposing);
        }

        public void StartRecording()
        {
            this.captureFragment?.CapturePressed();
        }

        public void StopRecording()
        {
            this.captureFragment?.StopCapturePressed();
        }

        public void UpdateIsRecording(bool isRecording)
        {
            this.Element?.UpdateIsRecording(isRecording);
        }

        public void UpdateVideoTimerSeconds(int seconds)
        {
            this.Element?.UpdateVideoDuration(TimeSpan.FromSeconds(seconds));
        }

        public void LoadCameraCapabilities(List<CameraProfile> profiles)
        {
            // Copies the list so the element does not share the fragment's list instance.
            this.Element.CameraProfiles = new List<CameraProfile>(profiles);
        }
    }
}
