using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenmeVio.Shared.Debugging
{
    /// <summary>
    /// The on-screen log: the most recent lines, each shown for its duration (a negative duration
    /// keeps it until newer lines push it out), and sticky values that stay under their key. Every
    /// line and every changed sticky value is also written to the console.
    /// </summary>
    public static class OnScreenDebug
    {
        private const int k_MaxLines = 20;
        private const float k_DefaultDuration = 5f;

        private static readonly List<(string text, float until)> s_Lines = new();
        private static readonly Dictionary<string, string> s_Sticky = new();

        /// <summary>The lines on screen now, then the sticky values.</summary>
        public static IEnumerable<string> Lines
            => s_Lines.Where(l => l.until < 0f || l.until >= Time.time).Select(l => l.text)
                .Concat(s_Sticky.Select(s => s.Key + ": " + s.Value));

        /// <summary>With timestamp set, the line starts with the game time it was logged at.</summary>
        public static void Log(string message, bool timestamp = false, float duration = k_DefaultDuration)
        {
            Debug.Log(message);
            Add((timestamp ? $"[{Time.time:F2}] " : "") + message, duration);
        }

        public static void Log(string message, Color color)
        {
            Debug.Log(message);
            Add(Colored(message, color), k_DefaultDuration);
        }

        public static void LogWarning(string message)
        {
            Debug.LogWarning(message);
            Add(Colored(message, Color.yellow), k_DefaultDuration);
        }

        public static void LogError(string message)
        {
            Debug.LogError(message);
            Add(Colored(message, Color.red), k_DefaultDuration);
        }

        public static void LogSticky(string key, string value) => LogSticky(key, value, Color.white);

        public static void LogSticky(string key, string value, Color color)
        {
            value = Colored(value, color);
            if (s_Sticky.TryGetValue(key, out string old) && old == value)
                return;
            s_Sticky[key] = value;
            Debug.Log(key + ": " + value);
        }

        private static void Add(string text, float duration)
        {
            s_Lines.Add((text, duration < 0f ? -1f : Time.time + duration));
            if (s_Lines.Count > k_MaxLines)
                s_Lines.RemoveAt(0);
        }

        // Rich text, as the on-screen label draws it.
        private static string Colored(string text, Color color)
            => color.Equals(Color.white) ? text : $"<color=#{(int)(color.r * 255):X2}{(int)(color.g * 255):X2}{(int)(color.b * 255):X2}>{text}</color>";
    }
}
