// Stand-in for the device and the system around the app: what a test or the example plays, and what the stand-ins kept.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Stubs
{
    public static partial class Host
    {
        /// <summary>Exceptions that escaped a message on a looper thread (Android would crash the app).</summary>
        public static readonly ConcurrentQueue<Exception> Errors = new ConcurrentQueue<Exception>();

        public static void Fail(Exception e)
        {
            Errors.Enqueue(e);
            Console.Error.WriteLine("Uncaught on looper: " + e);
        }

        /// <summary>Runs an action on the main looper and waits for it.</summary>
        public static void RunOnMain(Action action)
        {
            var main = Android.OS.Looper.PrepareMainLooper();
            if (Android.OS.Looper.MyLooper() == main) { action(); return; }
            var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
            main.Enqueue(() => { try { action(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
            done.Task.GetAwaiter().GetResult();
        }
    }
}

namespace Stubs
{
    public static partial class Host
    {
        /// <summary>The app's generated R class (TelroVel.Droid.Resource), found among the loaded assemblies.</summary>
        static System.Type ResourceClass => System.AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(a.GetName().Name + ".Resource", false)).FirstOrDefault(t => t != null && t.GetNestedType("Drawable") != null);

        /// <summary>Kind ("drawable", "layout", "id", ...) and name of a resource id, as aapt assigned it.</summary>
        public static (string Kind, string Name) ResourceName(int id)
        {
            foreach (var nested in ResourceClass?.GetNestedTypes() ?? System.Type.EmptyTypes)
                foreach (var f in nested.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    if (f.FieldType == typeof(int) && (int)f.GetValue(null) == id) return (nested.Name.ToLowerInvariant(), f.Name);
            return (null, null);
        }

        /// <summary>The file of a resource under the app's Resources folder (copied beside the program), any extension.</summary>
        public static string ResourceFile(int id)
        {
            var (kind, name) = ResourceName(id);
            var dir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resources", kind ?? "");
            return kind == null || !System.IO.Directory.Exists(dir) ? null
                : System.IO.Directory.GetFiles(dir, name + ".*").FirstOrDefault();
        }
    }
}
