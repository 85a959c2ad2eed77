using System.Threading.Tasks;
using TelroVel.BackgroudProcess.Messages;
using Xamarin.Forms;

namespace TelroVel
{
    public class App : Application
    {
        /// <summary>Whether the back button closes the app's screen (true) or sends the user home (false).</summary>
        public static bool DoBack { get; set; }

        /// <summary>The link the app was launched with.</summary>
        public System.Uri LaunchUri { get; private set; }

        public Task HandleURL(System.Uri uri)
        {
            LaunchUri = uri;
            return Task.CompletedTask;
        }

        protected override void OnSleep()
        {
            MessagingCenter.Send(new StartSyncInBackgroundOnAppSleepMessage(), "StartSync");
        }
    }
}
