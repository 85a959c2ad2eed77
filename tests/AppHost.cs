using System;
using System.Linq;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: TelroVel.Tests.NoLooperErrors]

namespace TelroVel.Tests
{
    /// <summary>Boots the stand-in Android once per process and launches the app's launcher activity, as the system does.</summary>
    public static class AppHost
    {
        static readonly object gate = new object();
        static TelroVel.Droid.MainActivity activity;

        /// <summary>The link the app is launched with (the README's start command passes the same).</summary>
        public const string LaunchUri = "telrovel://open?x=1";

        public static TelroVel.Droid.MainActivity Start()
        {
            lock (gate)
            {
                if (activity != null) return activity;
                Stubs.Host.Boot();
                var launcher = typeof(TelroVel.Droid.MainActivity).Assembly.GetTypes()
                    .Single(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
                var intent = new Android.Content.Intent(Android.Content.Intent.ActionMain).AddCategory("android.intent.category.LAUNCHER").PutExtra("LaunchUri", LaunchUri);
                activity = (TelroVel.Droid.MainActivity)Stubs.Host.Launch(launcher, intent);
                return activity;
            }
        }

        public static void OnMain(Action action) => Stubs.Host.RunOnMain(action);

        public static T OnMain<T>(Func<T> func)
        {
            T result = default;
            Stubs.Host.RunOnMain(() => result = func());
            return result;
        }

        /// <summary>Shows the page as the app's main page and waits until it is rendered.</summary>
        public static void SetPage(Xamarin.Forms.Page page)
        {
            Start();
            OnMain(() => Xamarin.Forms.Application.Current.MainPage = page);
            OnMain(() => { });
        }
    }

    /// <summary>Fails every test during which an exception escaped a looper message (Android would have killed the app); a test that expects one clears it.</summary>
    public sealed class NoLooperErrorsAttribute : Xunit.Sdk.BeforeAfterTestAttribute
    {
        public override void After(MethodInfo methodUnderTest)
        {
            var errors = Stubs.Host.Errors.ToArray();
            Stubs.Host.Errors.Clear();
            Xunit.Assert.True(errors.Length == 0, "Uncaught on a looper: " + string.Join<Exception>("\n", errors));
        }
    }
}
