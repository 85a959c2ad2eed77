// Stand-in for Xamarin.CommunityToolkit's XCT.Init: counts the calls.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        static int initCalls;
        public static int InitCalls => initCalls;
        public static void Init() => System.Threading.Interlocked.Increment(ref initCalls);
    }
}
