// Stand-in for the process around the app: an exception no code catches on any thread is kept in Host.Errors (Android would crash the app).
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Stubs
{
    public static partial class Host
    {
        [ModuleInitializer]
        internal static void KeepUncaught() => ExceptionHandling.SetUnhandledExceptionHandler(e => { Fail(e); return true; });
    }
}
