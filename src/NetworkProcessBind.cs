using System.Threading.Tasks;
using Android.Content;
using Android.Net;

namespace TelroVel.Droid
{
    /// <summary>
    /// Routes the process's traffic over a given network (a Wi-Fi without internet) and back to the default.
    /// </summary>
    public class NetworkProcessBind
    {
        private static ConnectivityManager Manager =>
            (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);

        protected Task BindProcessToWiFi(Network network)
        {
            Manager.BindProcessToNetwork(network);
            return Task.CompletedTask;
        }

        protected void UnbindProcessFromWiFi()
        {
            Manager.BindProcessToNetwork(null);
        }
    }
}
