/*
 * Android IStatusBarStyleManager that keeps a reference to the MainActivity given at construction.
 */
using TelroVel.Interfaces;

namespace TelroVel.Droid
{
    public class StatusBarStyleManager : IStatusBarStyleManager
    {
        private readonly MainActivity activity;

        public StatusBarStyleManager(MainActivity activity)
        {
            this.activity = activity;
        }
    }
}
