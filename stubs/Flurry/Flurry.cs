// Stand-in for the Flurry analytics service: prints each event it receives.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlurrySDK
{
    public static class Flurry
    {
        public static void LogEvent(string eventName, IDictionary<string, string> parameters)
        {
            Console.WriteLine("Flurry: " + eventName + string.Concat(parameters.Select(p => " " + p.Key + "=" + p.Value)));
        }
    }
}
