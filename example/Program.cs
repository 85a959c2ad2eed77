/*
 * Creation runs before start, as on a device. The console line after each step reports what that
 * step left behind: the launcher type, the intent sent, and then Application.Current with its
 * LaunchUri.
 */
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;

// Plays Android for the app: starts its process, then launches its launcher activity as the home screen does.
Stubs.Host.Boot();
Console.WriteLine("Booted: main looper running, Application created");

var launcher = typeof(TelroVel.Droid.MainActivity).Assembly.GetTypes()
    .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
Console.WriteLine($"Launcher activity: {launcher.FullName}");

var intent = new Intent(Intent.ActionMain).AddCategory("android.intent.category.LAUNCHER");
if (args.Length > 0)
    intent.PutExtra("LaunchUri", args[0]);
Console.WriteLine(args.Length > 0 ? $"Intent: MAIN/LAUNCHER with LaunchUri {args[0]}" : "Intent: MAIN/LAUNCHER without LaunchUri");

var activity = Stubs.Host.Create(launcher, intent);
Console.WriteLine($"OnCreate done: Application.Current is {Xamarin.Forms.Application.Current?.GetType().FullName}, launch link {((TelroVel.App)Xamarin.Forms.Application.Current).LaunchUri?.ToString() ?? "none"}");

Stubs.Host.Start(activity);
Console.WriteLine("OnStart done");
return 0;
