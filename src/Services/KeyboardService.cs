/*
 * Android IKeyboardService that holds the MainActivity passed to its constructor.
 */
using TelroVel.Interfaces;

namespace TelroVel.Droid.Services
{
    public class KeyboardService : IKeyboardService
    {
        private readonly MainActivity activity;

        public KeyboardService(MainActivity activity)
        {
            this.activity = activity;
        }
    }
}
