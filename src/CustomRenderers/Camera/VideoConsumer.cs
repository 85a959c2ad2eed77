/*
 * Takes each recording event, keeps state changes (every event but Status) on the fragment,
 * refreshes the fragment's UI, then turns Start, Status and Finalize into renderer calls. When the
 * fragment has no renderer, only the fragment is updated.
 */
using AndroidX.Camera.Video;
using AndroidX.Core.Util;
using TelroVel.CustomControls.Camera;

namespace TelroVel.Droid.CustomRenderers.Camera
{
    /// <summary>
    /// Receives the recording events of one recording on the main thread and passes them to the
    /// fragment and its renderer.
    /// </summary>
    public class VideoConsumer : Java.Lang.Object, IConsumer
    {
        private readonly RBCaptureFragment fragment;
        /// <summary>
        /// The path handed to the renderer when the recording finalizes without error.
        /// </summary>
        private readonly string recordingFileName;

        public VideoConsumer(RBCaptureFragment fragment, string recordingFileName)
        {
            this.fragment = fragment;
            this.recordingFileName = recordingFileName;
        }

        public void Accept(Java.Lang.Object t)
        {
            var ev = (VideoRecordEvent)t;
            // Status events only report progress; the fragment keeps the last state change.
            if (!(ev is VideoRecordEvent.Status))
            {
                fragment.recordingState = ev;
            }

            // Every event reaches the UI, Status included, so progress is shown as well as state.
            fragment.UpdateUI(ev);

            var renderer = fragment.Renderer;
            if (ev is VideoRecordEvent.Start)
            {
                renderer?.UpdateIsRecording(true);
            }
            else if (ev is VideoRecordEvent.Status)
            {
                // Nanoseconds become whole seconds, truncated: 2,500,000,000 ns shows as 2.
                renderer?.UpdateVideoTimerSeconds((int)(ev.RecordingStats.RecordedDurationNanos / 1000000000L));
            }
            else if (ev is VideoRecordEvent.Finalize finalize)
            {
                renderer?.UpdateIsRecording(false);
                // Recording stops either way; an error reports its code and cause instead of the
                // file.
                if (finalize.HasError)
                {
                    renderer?.RaiseMediaCaptureFailed($"Video capture failed with error {finalize.Error}: {finalize.Cause?.Message}");
                }
                else
                {
                    renderer?.RaiseMediaCaptured(new RBCameraMediaCapturedEventArgs(recordingFileName));
                }
            }
        }
    }
}
