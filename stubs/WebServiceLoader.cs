// Stand-in for the licence web service that Licensing.ServerLimits calls. That service can't be
// reached from here, so this stand-in makes no network call and always refuses: every call throws.
namespace WebServiceProxy
{
    using System;

    internal static class WebServiceLoader
    {
        public static object CallService(string url, string method, object[] args)
        {
            throw new InvalidOperationException("The licence web service is not available: the call is refused.");
        }
    }
}
