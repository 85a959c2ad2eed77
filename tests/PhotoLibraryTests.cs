/*
 * Exercises the photo library service through its interface: saving a video into the album, and
 * picking a video through a chooser that copies it into a temporary file while a progress popup
 * shows. Each test resolves the service with Service, which starts the app host first. Await runs
 * the async call on the main thread and fails after ten seconds. Test files live under a fresh
 * temporary folder for each test instance. Pick answers the chooser through Host and keeps posting
 * a probe to the main looper until the progress popup appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Stubs;
using TelroVel.Droid.Popup;
using TelroVel.Interfaces;
using TelroVel.Popups;
using Xamarin.Forms;
using Xunit;

namespace TelroVel.Tests
{
    public class PhotoLibraryTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "photolib-" + Guid.NewGuid().ToString("N"))).FullName;

        static IPhotoLibraryService Service()
        {
            AppHost.Start();
            return DependencyService.Get<IPhotoLibraryService>();
        }

        /// <summary>
        /// If the task faults, task.Wait throws an AggregateException wrapping the real error,
        /// which is why the failure tests expect that type and inspect InnerException. A false
        /// return from Wait means the timeout ran out.
        /// </summary>
        static T Await<T>(Func<Task<T>> start)
        {
            var task = AppHost.OnMain(start);
            Assert.True(task.Wait(Wait), "timed out");
            return task.Result;
        }

        string NewFile(string name, int size)
        {
            // Each file goes into its own GUID subfolder, so two files with the same name can
            // exist side by side, as SaveVideo's duplicate-name case needs.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, Guid.NewGuid().ToString("N"))).FullName, name);
            var bytes = new byte[size];
            // Seeding Random with the size makes the contents repeatable for each size. The 1000-
            // and 2000-byte files therefore differ, and an overwrite would show up.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void SaveVideoCopiesIntoTheAlbumAndScansItOnce()
        {
            var service = Service();
            var name = "clip-" + Guid.NewGuid().ToString("N") + ".mp4";
            var first = NewFile(name, 1000);
            var second = NewFile(name, 2000);

            Await(async () => { await service.SaveVideo(first); return 0; });
            // A name already in the album is not overwritten, and the caller is told.
            var error = Assert.Throws<AggregateException>(() => Await(async () => { await service.SaveVideo(second); return 0; }));
            Assert.IsType<IOException>(error.InnerException);

            // The expected album location is Movies/Telrovel Videos under external storage,
            // keeping the picked name.
            var saved = Path.Combine(Host.ExternalStorageDirectory, "Movies", "Telrovel Videos", name);
            // The album copy still matches the first file, so the rejected second save left it
            // untouched.
            Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(saved));
            // Exactly one scan entry equals the saved path, even though SaveVideo was called
            // twice.
            Assert.Single(Host.ScannedFiles, saved);
        }

        /// <summary>Picks the file in the chooser; onShown runs on the main thread once the progress popup shows, before it is hidden.</summary>
        VideoTempFileResult Pick(string picked, Action<ProgressPopupView> onShown, out bool shown, string into = null)
        {
            var service = Service();
            AppHost.SetPage(new ContentPage());
            // The picked file is registered as content named race.mov, and the chooser is answered
            // with Ok and an intent carrying its uri.
            var uri = Host.AddContent(picked, "race.mov");
            Host.ActivityResultAnswer = chooser => (Result.Ok, new Intent().SetData(uri));
            // Probe captures seen and done. Setting done in finally stops any further reposting
            // after the pick returns.
            bool seen = false, done = false;
            var main = new Android.OS.Handler(Android.OS.Looper.MainLooper);
            var deadline = DateTime.UtcNow + Wait;
            // Takes the newest popup window holding a ProgressPopupView and calls onShown once on
            // the main thread. Otherwise it reposts itself until the deadline passes or the pick
            // finishes.
            void Probe()
            {
                var popup = Host.PopupWindows.Select(w => (w.ContentView as IGViewContainer)?.View).OfType<ProgressPopupView>().LastOrDefault();
                if (popup != null) { seen = true; onShown(popup); }
                else if (!done && DateTime.UtcNow < deadline) main.Post(Probe);
            }
            try
            {
                // Posted before the pick starts, so probing runs alongside the copy.
                main.Post(Probe);
                // A null target uses the test folder. The failure test passes a folder that does
                // not exist.
                var result = Await(() => service.PickVideoAndSaveToTemporaryFile(into ?? dir));
                shown = seen;
                return result;
            }
            finally { Host.ActivityResultAnswer = null; done = true; }
        }

        /// <summary>
        /// Polls for up to ten seconds, checking on the main thread each time, until no popup
        /// window holds a ProgressPopupView.
        /// </summary>
        static void AssertPopupClosed() => Assert.True(SpinWait.SpinUntil(
            () => AppHost.OnMain(() => !Host.PopupWindows.Any(w => (w.ContentView as IGViewContainer)?.View is ProgressPopupView)), Wait));

        [Fact]
        public void PickedVideoIsCopiedToATemporaryFileWithProgress()
        {
            var picked = NewFile("race.mov", 700_000);
            ProgressPopupView popup = null;

            var result = Pick(picked, p => popup = p, out var shown);

            Assert.True(shown);
            // The popup captured at first show reports 1.0 once the copy completes.
            Assert.Equal(1.0, popup.Progress);
            AssertPopupClosed();
            Assert.Equal("race.mov", result.OriginalFileName);
            // The temp name is fixed and keeps the picked file's .mov extension, joined to the
            // folder with "/".
            Assert.Equal(dir + "/tmp-video-import.mov", result.TempFilePath);
            Assert.Equal(File.ReadAllBytes(picked), File.ReadAllBytes(result.TempFilePath));
            var chooser = Host.StartedActivities.Last();
            var target = (Intent)chooser.GetParcelableExtra("android.intent.extra.INTENT");
            Assert.Equal(("android.intent.action.GET_CONTENT", "video/*"), (target.Action, target.Type));
        }

        [Fact]
        public void CancelFromThePopupReturnsNullAndLeavesNoFile_AFailedCopyClosesThePopupToo()
        {
            // 32 << 20 is 33,554,432 bytes, so there is still copying left when the first Progress
            // change arrives.
            var picked = NewFile("race.mov", 32 << 20);

            var result = Pick(picked, p => p.PropertyChanged += (s, e) =>
            {
                // Cancels on the first Progress change, while the copy is still under way.
                if (e.PropertyName == "Progress") p.CancelOperationCommand.Execute(null);
            }, out var shown);

            Assert.True(shown);
            Assert.Null(result);
            // Cancelling leaves no partial temp file behind.
            Assert.False(File.Exists(Path.Combine(dir, "tmp-video-import.mov")));
            AssertPopupClosed();

            // A copy that fails (no such folder) closes the popup and reaches the caller.
            var error = Assert.Throws<AggregateException>(() => Pick(picked, p => { }, out _, Path.Combine(dir, "missing")));
            Assert.IsType<DirectoryNotFoundException>(error.InnerException);
            AssertPopupClosed();
        }

        [Fact]
        public void ChooserClosedWithoutAPickReturnsNull()
        {
            var service = Service();
            // Closing the chooser is answered as Canceled with no intent.
            Host.ActivityResultAnswer = chooser => (Result.Canceled, null);
            try { Assert.Null(Await(() => service.PickVideoAndSaveToTemporaryFile(dir))); }
            finally { Host.ActivityResultAnswer = null; }
        }
    }
}
