// Stand-in for the Facebook SDK for Unity (Facebook.Unity, not available here): records what it gets.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Facebook.Unity
{
    public sealed record FBAppEvent(string Name, float? Value, Dictionary<string, object> Parameters);

    public static class FB
    {
        public static readonly List<FBAppEvent> LoggedEvents = new List<FBAppEvent>();

        public static bool IsInitialized { get; private set; }

        public static void Init(Action onInitComplete = null)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            var copy = parameters == null ? new Dictionary<string, object>() : new Dictionary<string, object>(parameters);
            // Events are kept in LoggedEvents and printed to the console, whereas the real SDK
            // sends them to Facebook.
            LoggedEvents.Add(new FBAppEvent(logEvent, valueToSum, copy));
            Debug.Log("[FB] " + logEvent + (valueToSum.HasValue ? " value=" + valueToSum.Value : "") + " params=" + copy.Count);
        }
    }
}
