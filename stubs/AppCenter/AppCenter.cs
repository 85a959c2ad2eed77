// Stand-in for Microsoft.AppCenter and Microsoft.AppCenter.Crashes: keeps the start call and the errors tracked; nothing is sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public class AppCenter
    {
        public static Type[] Services { get; private set; }

        public static void Start(string appSecret, params Type[] services) => Services = services;
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static readonly ConcurrentQueue<Exception> TrackedErrors = new ConcurrentQueue<Exception>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments) =>
            TrackedErrors.Enqueue(exception);
    }

    public class ErrorAttachmentLog { }
}
