using System;
using System.Collections.Generic;
using TelroVel.Views.Video;

namespace TelroVel.CustomControls.Camera
{
    public enum RBCameraResolution
    {
        SD,
        HD,
        FHD
    }

    public class RBRange<T>
    {
        public RBRange(T lower, T upper)
        {
            Lower = lower;
            Upper = upper;
        }

        public T Lower { get; }
        public T Upper { get; }
    }

    /// <summary>
    /// A resolution the camera records at, with the frame-rate range it reaches there.
    /// </summary>
    public class CameraQuality
    {
        public CameraQuality(RBCameraResolution resolution, RBRange<int> fpsRange)
        {
            Resolution = resolution;
            FpsRange = fpsRange;
        }

        public RBCameraResolution Resolution { get; }
        public RBRange<int> FpsRange { get; }
    }

    /// <summary>
    /// One lens and the qualities it offers.
    /// </summary>
    public class CameraProfile
    {
        public CameraProfile(CameraType cameraType, List<CameraQuality> qualities)
        {
            CameraType = cameraType;
            Qualities = qualities;
        }

        public CameraType CameraType { get; }
        public List<CameraQuality> Qualities { get; }
    }

    public class RBCameraMediaCapturedEventArgs : EventArgs
    {
        public RBCameraMediaCapturedEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    /// <summary>
    /// The platform side of RBCaptureView: it records, and reports back through the view.
    /// </summary>
    public interface ICaptureViewRenderer
    {
        void StartRecording();
        void StopRecording();
    }
}
