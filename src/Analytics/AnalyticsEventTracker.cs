/*
 * Sends a named event to Flurry under the enum member's name. Track copies the key-value pairs
 * into a dictionary, so a repeated key keeps its last value. With no parameters, the dictionary is
 * empty.
 */
using FlurrySDK;
using System.Collections.Generic;

namespace Analytics
{
    public enum FlurryEvent
    {
        CAR_QUEST_COMPLETED,
        SINGPLEPLAYER_RACE_ENTER,
        SINGPLEPLAYER_RACE_FINISH,
        MULTIPLAYER_RACE_ENTER,
        MULTIPLAYER_RACE_START,
        MULTIPLAYER_RACE_FINISH
    }

    public static class AnalyticsEventTracker
    {
        /// <summary>
        /// Hands the event's name and parameters to the analytics service.
        /// </summary>
        public static void Track(FlurryEvent flurryEvent, params KeyValuePair<string, string>[] parameters)
        {
            var values = new Dictionary<string, string>();
            foreach (var parameter in parameters)
            {
                values[parameter.Key] = parameter.Value;
            }
            Flurry.LogEvent(flurryEvent.ToString(), values);
        }
    }
}
