using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GameHost;
using Rage;
using Xunit;

// The game world and Main's settings are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldaNia.Tests
{
    // Plays the player's part through the host stand-in, as the console does.
    internal static class Play
    {
        /// <summary>
        /// Relative to the working directory of the test run.
        /// </summary>
        public const string SettingsPath = "Plugins/LSPDFR/WeldaNia/Settings.ini";

        // A new game: the plug-in loaded as LSPDFR loads it, Settings.ini holding these lines
        // (none: no file), then on duty.
        public static void OnDuty(params string[] settings)
        {
            Host.Reset();
            // Removed first so the plug-in never reads a file left by an earlier test.
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
            if (settings.Length > 0)
            {
                // WriteAllLines needs the folder to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllLines(SettingsPath, settings);
            }
            Host.LoadPlugin(typeof(Main).Assembly);
            Host.SetDuty(true);
            // The duty change is only handled on a tick.
            Host.Tick();
        }

        public static void Keys(params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                Host.PressKey(key);
                // One tick per key, so each press is handled before the next.
                Host.Tick();
            }
        }

        // Drives to the call, walks up to each entity in turn and presses Y.
        public static void TalkTo(IList<Entity> spawned, params int[] order)
        {
            // Reaching the call position first puts the player on scene before any entity is
            // approached.
            Host.Goto(Host.RunningCallout.CalloutPosition);
            Host.Tick();
            foreach (int i in order)
            {
                // A reply can end the call; later indexes are then skipped.
                if (Host.RunningCallout == null) return;
                Host.Goto(spawned[i].Id);
                Keys(System.Windows.Forms.Keys.Y);
            }
        }

        // Five minutes (and a second) pass since the running callout was accepted, then a tick.
        public static void FiveMinutesPass()
        {
            object callout = Host.RunningCallout;
            if (callout == null) return;
            // Moves the private start time back instead of waiting. 301 s is strictly past the
            // five minutes, and a renamed field makes GetField return null here.
            FieldInfo start = callout.GetType().GetField("_calloutStartTime", BindingFlags.NonPublic | BindingFlags.Instance);
            start.SetValue(callout, (DateTime)start.GetValue(callout) - TimeSpan.FromSeconds(301));
            Host.Tick();
        }

        // Drives 300 m away from the call.
        public static void LeaveScene()
        {
            // 300 m along x from the call position.
            Host.Goto(Host.RunningCallout.CalloutPosition + new Vector3(300f, 0f, 0f));
            Host.Tick();
        }

        /// <summary>
        /// Null when no subtitle has been shown.
        /// </summary>
        public static string LastSubtitle => Host.Output.LastOrDefault(l => l.StartsWith("[subtitle]"));

        // The title and the items of the menu last drawn.
        public static string MenuTitle => Host.Output.Last(IsMenuTitle);

        /// <summary>
        /// Items run from just after the last title to the first line that is not an item.
        /// </summary>
        public static List<string> Menu
            => Host.Output.Skip(Host.Output.FindLastIndex(IsMenuTitle) + 1).TakeWhile(IsMenuItem).ToList();

        /// <summary>
        /// Three spaces mark an item, "&gt; " the item under the cursor.
        /// </summary>
        private static bool IsMenuItem(string line) => line.StartsWith("[menu]   ") || line.StartsWith("[menu] > ");

        private static bool IsMenuTitle(string line) => line.StartsWith("[menu]") && !IsMenuItem(line) && !line.EndsWith(" closed");
    }
}
