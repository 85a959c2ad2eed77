/*
 * Commits the current Android autofill session through the activity that Xamarin.Essentials
 * reports as current. It is registered with the Xamarin.Forms dependency service, so shared code
 * can reach it through its interface.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views.Autofill;
using AndroidX.AppCompat.App;
using TelroVel.Helpers;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(TelroVel.Droid.CustomRenderers.AndroidAutofillManager))]
namespace TelroVel.Droid.CustomRenderers
{
	public class AndroidAutofillManager : IAndroidAutofillManager
	{
		public void Commit()
		{
			// If there is no current activity, or it is not an AppCompatActivity, nothing is
			// committed.
			if (Platform.CurrentActivity is AppCompatActivity parent)
			{
				Java.Lang.Class systemServiceType = Java.Lang.Class.FromType(typeof(AutofillManager));
				IJavaObject systemService = parent.GetSystemService(systemServiceType);
				(systemService as AutofillManager)?.Commit();
			}
		}
	}
}
