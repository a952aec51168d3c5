/*
 * Keeps three in-memory counters per callout name: dispatched, completed and failed. Callouts
 * record dispatch on acceptance and then record one outcome. A name appears in a counter only
 * after its first record. Readers get zero for unknown names, and the All properties return
 * copies, so callers cannot change the stored counts.
 */
using System.Collections.Generic;

namespace WeldaNia.Utils
{
    public static class Statistics
    {
        private static Dictionary<string, int> _dispatched = new Dictionary<string, int>();
        private static Dictionary<string, int> _completed = new Dictionary<string, int>();
        private static Dictionary<string, int> _failed = new Dictionary<string, int>();

        public static void RecordDispatched(string calloutName)
        {
            // The first record for a name creates its entry at zero before incrementing, so the
            // result is 1.
            if (!_dispatched.ContainsKey(calloutName)) _dispatched[calloutName] = 0;
            _dispatched[calloutName]++;
        }

        public static void RecordCompleted(string calloutName)
        {
            if (!_completed.ContainsKey(calloutName)) _completed[calloutName] = 0;
            _completed[calloutName]++;
        }

        public static void RecordFailed(string calloutName)
        {
            if (!_failed.ContainsKey(calloutName)) _failed[calloutName] = 0;
            _failed[calloutName]++;
        }

        /// <summary>
        /// Unrecorded names read as 0 instead of throwing.
        /// </summary>
        public static int GetDispatched(string calloutName) => _dispatched.ContainsKey(calloutName) ? _dispatched[calloutName] : 0;
        public static int GetCompleted(string calloutName)  => _completed.ContainsKey(calloutName)  ? _completed[calloutName]  : 0;
        public static int GetFailed(string calloutName)     => _failed.ContainsKey(calloutName)     ? _failed[calloutName]     : 0;

        /// <summary>
        /// Each access builds a new copy, so later records do not show up in a copy already taken.
        /// </summary>
        public static Dictionary<string, int> AllDispatched => new Dictionary<string, int>(_dispatched);
        public static Dictionary<string, int> AllCompleted  => new Dictionary<string, int>(_completed);
        public static Dictionary<string, int> AllFailed     => new Dictionary<string, int>(_failed);
    }
}
