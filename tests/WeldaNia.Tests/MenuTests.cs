/*
 * Steps through the F8 menu with key presses and checks the printed menu lines (Play.Menu,
 * Play.MenuTitle) together with the values they change in Main and Statistics. Each test opens the
 * menu from the first item, so the number of Down or Up presses picks the item. Back returns from
 * a submenu to the main list with the cursor on the item left, and a second F8 closes the menu.
 */
using System.Linq;
using System.Windows.Forms;
using GameHost;
using WeldaNia.Utils;
using Xunit;

namespace WeldaNia.Tests
{
    // Main's F8 menu: items in order Active Callout Info, Callout History, Callout Toggles,
    // Quick Actions, Settings, Statistics, Active Callout.
    public class MenuTests
    {
        [Fact]
        public void The_menu_key_opens_and_closes_the_main_menu()
        {
            Play.OnDuty();
            Play.Keys(Keys.F8);
            Assert.Equal("[menu] Owl's Callouts - Management Panel (30 Callouts)", Play.MenuTitle);
            // Seven entries, one for each main item.
            Assert.Equal(7, Play.Menu.Count);

            Play.Keys(Keys.F8);
            Assert.Equal("[menu] Owl's Callouts - Management Panel (30 Callouts) closed", Host.Output.Last());
        }

        [Fact]
        public void Unchecking_a_callout_toggle_stops_it_being_displayed()
        {
            Play.OnDuty();
            // Down twice reaches Callout Toggles. Enter opens it and the second Enter unchecks its
            // first entry, Domestic Disturbance, which then declines to display.
            Play.Keys(Keys.F8, Keys.Down, Keys.Down, Keys.Enter, Keys.Enter);
            Assert.Equal("[menu] > [ ] [OC] Domestic Disturbance", Play.Menu[0]);
            Assert.False(Host.OfferCallout("Domestic Disturbance"));

            Play.Keys(Keys.Enter);
            Assert.Equal("[menu] > [x] [OC] Domestic Disturbance", Play.Menu[0]);
            Assert.True(Host.OfferCallout("Domestic Disturbance"));
        }

        [Fact]
        public void Quick_actions_disable_and_enable_all_callouts()
        {
            Play.OnDuty();
            // Down three times reaches Quick Actions. Enter opens it and Enter on its first action
            // disables every callout.
            Play.Keys(Keys.F8, Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.Enter);
            Assert.Contains("[notification] All callouts disabled.", Host.Output);
            Assert.All(Main.CalloutNames, n => Assert.False(Main.IsEnabled(n)));
            // Back leaves the cursor on Quick Actions, so one Up reaches Callout Toggles, where
            // all 30 boxes now show unchecked.
            Play.Keys(Keys.Back, Keys.Up, Keys.Enter);
            Assert.Equal(30, Play.Menu.Count(l => l.Contains("[ ]")));

            // From Callout Toggles, one Down returns to Quick Actions, and its second action
            // enables every callout again.
            Play.Keys(Keys.Back, Keys.Down, Keys.Enter, Keys.Down, Keys.Enter);
            Assert.Contains("[notification] All callouts enabled.", Host.Output);
            Play.Keys(Keys.Back, Keys.Up, Keys.Enter);
            Assert.Equal(30, Play.Menu.Count(l => l.Contains("[x]")));
        }

        [Fact]
        public void Settings_change_response_code_auto_ems_spawn_distance_and_frequency()
        {
            Play.OnDuty();
            // Down four times opens Settings. The interaction-key and menu-key rows are shown but
            // marked disabled.
            Play.Keys(Keys.F8, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
            Assert.Contains("[menu]   Interaction Key  [Y]  (disabled)", Play.Menu);
            Assert.Contains("[menu]   Menu Key  [F8]  (disabled)", Play.Menu);

            // Left on the first row, Response Code, lowers it to 2 and Right raises it back to 3.
            // The change shows in the next offered call's dispatch line.
            Play.Keys(Keys.Left);
            Host.OfferCallout("Domestic Disturbance");
            Assert.Contains(Host.Output, l => l.EndsWith("Respond Code 2."));
            Play.Keys(Keys.Right);
            Host.OfferCallout("Domestic Disturbance");
            Assert.Contains(Host.Output, l => l.EndsWith("Respond Code 3."));

            // The second row toggles Auto EMS. Left on the third sets the lowest spawn distance,
            // 150–250 m. Right on the fourth raises Callout Frequency to 2, shown as High.
            Play.Keys(Keys.Down, Keys.Enter);
            Assert.True(Main.AutoEmsEnabled);
            Play.Keys(Keys.Down, Keys.Left);
            Assert.Equal(150f, Main.SpawnDistMin);
            Assert.Equal(250f, Main.SpawnDistMax);
            Play.Keys(Keys.Down, Keys.Right);
            Assert.Equal(2, Main.CalloutFrequencySetting);
            Assert.Equal("[menu] > Callout Frequency < High >", Play.Menu[3]);
        }

        [Fact]
        public void Statistics_show_the_counts_of_a_finished_callout()
        {
            Play.OnDuty();
            Host.OfferCallout("Suspicious Package");
            Play.TalkTo(Host.Entities.ToList(), 0);
            // From the first item, Up wraps to the last, Active Callout, and a second Up reaches
            // Statistics.
            Play.Keys(Keys.F8, Keys.Up, Keys.Up, Keys.Enter);

            string name = "[OC] Suspicious Package";
            // Each callout row shows dispatched/completed/failed, which makes it easy to compare
            // with the Statistics getters.
            string counts = Statistics.GetDispatched(name) + "/" + Statistics.GetCompleted(name) + "/" + Statistics.GetFailed(name);
            Assert.Contains("[menu]   " + name + "  [" + counts + "]", Play.Menu);
        }

        [Fact]
        public void Active_callout_info_follows_the_callout()
        {
            Play.OnDuty();
            Host.OfferCallout("Vandalism");
            // Enter on the first item shows the running call with 0m 0s elapsed and status En
            // Route.
            Play.Keys(Keys.F8, Keys.Enter);
            Assert.Equal(new[] { "[menu] > Callout  [[OC] Vandalism]", "[menu]   Time Since Accepted  [0m 0s]",
                "[menu]   Distance  [Active]", "[menu]   Status  [En Route]" }, Play.Menu);

            // Back then F8 closes the menu, so the move and tick happen with it shut before it is
            // reopened.
            Play.Keys(Keys.Back, Keys.F8);
            Host.Goto(Host.RunningCallout.CalloutPosition);
            Host.Tick();
            Play.Keys(Keys.F8, Keys.Enter);
            Assert.Equal("[menu]   Status  [On Scene]", Play.Menu[3]);

            Play.Keys(Keys.Back, Keys.F8);
            // Killing the call's first spawned entity ends the call. After that the info shows
            // None for both the call and the status.
            Host.Kill(Host.Entities.First().Id);
            Host.Tick();
            Play.Keys(Keys.F8, Keys.Enter);
            Assert.Equal("[menu] > Callout  [None]", Play.Menu[0]);
            Assert.Equal("[menu]   Status  [None]", Play.Menu[3]);
        }

        [Fact]
        public void Callout_history_lists_the_last_five_newest_first()
        {
            Play.OnDuty();
            // Cleared so the empty case shows "No history yet" whatever earlier tests recorded.
            Main.CalloutHistory.Clear();
            Play.Keys(Keys.F8, Keys.Down, Keys.Enter);
            Assert.Equal(new[] { "[menu] > No history yet" }, Play.Menu);
            Play.Keys(Keys.Back, Keys.F8);

            // Six calls are run, which is one more than the menu lists. Count − 1 picks the newest
            // entity each time, since earlier ones remain. Only five rows appear, newest first, so
            // the first Welfare Check falls off.
            foreach (string name in new[] { "Welfare Check", "Welfare Check", "Welfare Check", "Welfare Check", "Welfare Check", "Wellness Check Business" })
            {
                Host.OfferCallout(name);
                Play.TalkTo(Host.Entities.ToList(), Host.Entities.Count() - 1);
            }
            Play.Keys(Keys.F8, Keys.Enter);
            Assert.Equal(5, Play.Menu.Count);
            Assert.Equal("[menu] > #1: [OC] Wellness Check Business - Completed", Play.Menu[0]);
            Assert.Equal("[menu]   #5: [OC] Welfare Check - Completed", Play.Menu[4]);
        }
    }
}
