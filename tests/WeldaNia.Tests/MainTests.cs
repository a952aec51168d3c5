/*
 * Checks the plug-in's start-up and duty handling through GameHost: loading, registering the 30
 * callouts, reading the settings file on duty, and binding the menu key. The settings lines passed
 * to Play.OnDuty are the file's contents, and the tests check their effect on Main's properties
 * and on which callouts display.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GameHost;
using WeldaNia.Utils;
using Xunit;

namespace WeldaNia.Tests
{
    public class MainTests
    {
        [Fact]
        public void The_host_loads_the_plugin()
        {
            // Reset first, because other tests leave entities, output and registrations behind.
            // LoadPlugin then creates the assembly's Plugin subclass and calls Initialize.
            Host.Reset();
            Host.LoadPlugin(typeof(Main).Assembly);

            Assert.IsType<Main>(Host.Plugin);
            Assert.Contains("[log] WeldaNia: Plugin loaded successfully.", Host.Output);
            Assert.Contains(Host.Output, l => l.StartsWith("[notification] Owl's Callouts | Plugin Loaded"));
        }

        [Fact]
        public void Going_on_duty_creates_the_settings_and_registers_all_30_callouts()
        {
            Play.OnDuty();

            Assert.True(File.Exists(Play.SettingsPath));
            Assert.Equal(Main.CalloutNames.OrderBy(n => n), Host.RegisteredCallouts.OrderBy(n => n));
            Assert.Contains(Host.Output, l => l.StartsWith("[notification]") && l.Contains("30 callouts active. Press F8"));
        }

        [Fact]
        public void Going_on_duty_again_keeps_one_menu_loop()
        {
            // Going off and on duty again must not start a second menu loop. With two loops, the
            // one F8 press would open the menu and close it again in the same tick, leaving a "
            // closed" line after the title.
            Play.OnDuty();
            Host.SetDuty(false);
            Host.SetDuty(true);
            Host.Tick();
            Play.Keys(Keys.F8);

            Assert.Equal("[menu] Owl's Callouts - Management Panel (30 Callouts)", Play.MenuTitle);
            Assert.DoesNotContain(Host.Output.Skip(Host.Output.LastIndexOf(Play.MenuTitle)), l => l.EndsWith(" closed"));
        }

        [Fact]
        public void Settings_are_applied_when_going_on_duty()
        {
            // SpawnDistance=2 maps to 400–600 m and CalloutFrequency=0 is stored as 0.
            // Vandalism=false switches that one call off while the others, such as Prowler Report,
            // still display. The menu key moves from F8 to F9.
            Play.OnDuty("[General]", "OpenMenuKey=F9", "DefaultResponseCode=2", "AutoEMS=true",
                "SpawnDistance=2", "CalloutFrequency=0", "[Callouts]", "Vandalism=false");

            Assert.Equal(2, Main.ResponseCode);
            Assert.True(Main.AutoEmsEnabled);
            Assert.Equal(400f, Main.SpawnDistMin);
            Assert.Equal(600f, Main.SpawnDistMax);
            Assert.Equal(0, Main.CalloutFrequencySetting);
            Assert.False(Host.OfferCallout("Vandalism"));
            Assert.True(Host.OfferCallout("Prowler Report"));
            Play.Keys(Keys.F8);
            Assert.DoesNotContain(Host.Output, l => l.StartsWith("[menu]"));
            Play.Keys(Keys.F9);
            Assert.Equal("[menu] Owl's Callouts - Management Panel (30 Callouts)", Play.MenuTitle);
        }

        [Fact]
        public void A_menu_key_that_is_no_key_name_keeps_the_previous_key()
        {
            // The second duty start reads a key name that does not parse, and F9 from the first
            // stays in force.
            Play.OnDuty("[General]", "OpenMenuKey=F9");
            Play.OnDuty("[General]", "OpenMenuKey=NotAKey");

            Assert.Contains(Host.Output, l => l.Contains("Press F9 to open menu."));
            Play.Keys(Keys.F9);
            Assert.Contains(Host.Output, l => l.StartsWith("[menu] Owl's Callouts"));
        }

        [Theory]
        [InlineData(0, 150f, 250f)]
        [InlineData(2, 400f, 600f)]
        public void Street_callouts_spawn_at_the_spawn_distance_setting(int setting, float min, float max)
        {
            Play.OnDuty("[General]", "SpawnDistance=" + setting);
            // Ten offers, because each spawn point is chosen at random within the range.
            for (int i = 0; i < 10; i++)
            {
                Host.OfferCallout("Traffic Accident");
                // GetSafeVehicleSpawnPoint moves the street point by 20 m.
                float distance = Host.Player.Position.DistanceTo(Host.RunningCallout.CalloutPosition);
                Assert.InRange(distance, min - 20f, max + 20f);
            }
        }
    }
}
