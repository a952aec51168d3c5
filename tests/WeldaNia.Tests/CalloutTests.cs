/*
 * Drives WeldaNia callouts through GameHost the way a player would: go on duty, have a callout
 * offered by name, tick, then talk, wait, move, kill or arrest. The tests check Host.Output,
 * Host.RunningCallout, Statistics counts and Main.CalloutHistory. Counts are read before each run
 * and compared as increments, so counts left by earlier tests do not matter. The history is read
 * newest first, at index 0.
 */
using System.Linq;
using System.Windows.Forms;
using GameHost;
using Rage;
using WeldaNia.Utils;
using Xunit;

namespace WeldaNia.Tests
{
    public class CalloutTests
    {
        // Each callout from dispatch to Code 4: talk (Y) to the spawned entities in the order the
        // callout asks (indexes in creation order), let five minutes pass (the call does not time
        // out once the player deals with it), then, whichever reaction came up, leave the
        // scene when told to observe and decide, else arrest the suspect.
        [Theory]
        [InlineData("[OC] Domestic Disturbance", new[] { 0 }, 0)]
        [InlineData("[OC] Suspicious Vehicle", new[] { 0 }, 1)]
        [InlineData("[OC] Noise Complaint", new[] { 0 }, 0)]
        [InlineData("[OC] Shoplifting In Progress", new[] { 0, 1 }, 1)]
        [InlineData("[OC] Traffic Accident", new[] { 2 }, 2)]
        [InlineData("[OC] Welfare Check", new[] { 0 }, 0)]
        [InlineData("[OC] Trespassing Report", new[] { 0 }, 0)]
        [InlineData("[OC] Drug Possession", new[] { 1, 0 }, 1)]
        [InlineData("[OC] Drunken Disorderly", new[] { 0 }, 0)]
        [InlineData("[OC] Suspicious Person", new[] { 0 }, 0)]
        [InlineData("[OC] Vehicle Theft", new[] { 0 }, 2)]
        [InlineData("[OC] Vandalism", new[] { 0 }, 0)]
        [InlineData("[OC] Prowler Report", new[] { 0 }, 0)]
        [InlineData("[OC] Hit And Run", new[] { 1 }, 3)]
        [InlineData("[OC] Assault In Progress", new[] { 2 }, 1)]
        [InlineData("[OC] Burglary Alarm", new[] { 0 }, 0)]
        [InlineData("[OC] Mental Health Crisis", new[] { 0, 0, 0 }, 0)]
        [InlineData("[OC] Animal Complaint", new[] { 1 }, 0)]
        [InlineData("[OC] Disabled Vehicle", new[] { 1 }, 1)]
        [InlineData("[OC] Parking Dispute", new[] { 2 }, 2)]
        [InlineData("[OC] Road Rage Incident", new[] { 2 }, 2)]
        [InlineData("[OC] Wellness Check Business", new[] { 0 }, 0)]
        [InlineData("[OC] Stolen Plate Report", new[] { 0 }, 1)]
        [InlineData("[OC] Illegal Dumping", new[] { 1 }, 1)]
        [InlineData("[OC] Disturbance At Bar", new[] { 2, 0, 1 }, 1)]
        [InlineData("[OC] Suspicious Package", new[] { 0 }, 0)]
        [InlineData("[OC] Panhandler Complaint", new[] { 0 }, 0)]
        [InlineData("[OC] Juvenile Curfew", new[] { 0 }, 0)]
        [InlineData("[OC] Abandoned Vehicle", new[] { 0 }, 0)]
        [InlineData("[OC] Loitering Report", new[] { 0 }, 0)]
        public void Callout_runs_from_dispatch_to_code_4(string name, int[] talkTo, int suspect)
        {
            // 23:00 makes night-only calls such as Juvenile Curfew display, which they refuse by
            // day (see Juvenile_curfew_is_not_displayed_by_day).
            Play.OnDuty();
            Host.SetHour(23);
            int dispatched = Statistics.GetDispatched(name);
            int completed = Statistics.GetCompleted(name);

            // True only when the call was displayed and accepted, which also requires the player
            // to be at least the callout's minimum distance away.
            Assert.True(Host.OfferCallout(name));
            // One tick lets Process run once after acceptance before the dispatch count is
            // checked.
            Host.Tick();
            Assert.Equal(dispatched + 1, Statistics.GetDispatched(name));

            // talkTo and suspect index this list, so they depend on each callout spawning its
            // entities in a fixed order. In Traffic Accident, for example, index 2 is both the one
            // talked to and the one arrested.
            var spawned = Host.Entities.ToList();
            Play.TalkTo(spawned, talkTo);
            Play.FiveMinutesPass();
            // A call still running after five minutes is waiting for the player, either to leave
            // or to make an arrest.
            if (Host.RunningCallout != null)
            {
                if (Play.LastSubtitle.Contains("Observe the scene")) Play.LeaveScene();
                else
                {
                    // The tick after the arrest lets Process see it and end the call.
                    Host.Arrest(spawned[suspect].Id);
                    Host.Tick();
                }
            }

            Assert.Null(Host.RunningCallout);
            Assert.Contains("[lspdfr] Callout ended: " + name, Host.Output);
            Assert.Equal(completed + 1, Statistics.GetCompleted(name));
            // Stolen Plate Report's fleeing driver ends the call as the pursuit starts.
            Assert.Matches("Code 4|fleeing!", Play.LastSubtitle);
        }

        /// <summary>
        /// The player never moves, so the only way out is the timeout. The failed count rises by
        /// one and the newest history entry says "Timed Out".
        /// </summary>
        [Fact]
        public void A_call_nobody_reaches_in_five_minutes_times_out_as_failed()
        {
            Play.OnDuty();
            int failed = Statistics.GetFailed("[OC] Vandalism");
            Host.OfferCallout("Vandalism");
            Play.FiveMinutesPass();

            Assert.Null(Host.RunningCallout);
            Assert.Equal(failed + 1, Statistics.GetFailed("[OC] Vandalism"));
            Assert.Equal("[OC] Vandalism - Timed Out", Main.CalloutHistory[0]);
        }

        /// <summary>
        /// The first call's ped is dismissed but still exists, so it is skipped. Index 0 of the
        /// rest is then the business employee.
        /// </summary>
        [Fact]
        public void New_callouts_record_their_outcome_in_the_history()
        {
            Play.OnDuty();
            Host.OfferCallout("Welfare Check");
            Play.TalkTo(Host.Entities.ToList(), 0);
            Host.OfferCallout("Wellness Check Business");
            Play.TalkTo(Host.Entities.Skip(1).ToList(), 0);

            // The later call comes first, since the history is newest first.
            Assert.Equal("[OC] Wellness Check Business - Completed", Main.CalloutHistory[0]);
            Assert.Equal("[OC] Welfare Check - Completed", Main.CalloutHistory[1]);
        }

        [Fact]
        public void A_resident_who_is_down_fails_the_welfare_check()
        {
            // Killing the resident before the player arrives and ticking once ends the call as
            // "Subject Down", not as a timeout.
            Play.OnDuty();
            int failed = Statistics.GetFailed("[OC] Welfare Check");
            Host.OfferCallout("Welfare Check");
            Host.Kill(Host.Entities.First().Id);
            Host.Tick();

            Assert.Null(Host.RunningCallout);
            Assert.Equal(failed + 1, Statistics.GetFailed("[OC] Welfare Check"));
            Assert.Equal("[OC] Welfare Check - Subject Down", Main.CalloutHistory[0]);
        }

        [Fact]
        public void Juvenile_curfew_is_not_displayed_by_day()
        {
            Play.OnDuty();
            // No hour is set here, unlike the theory's 23:00. Declining means nothing is
            // dispatched and nothing spawns.
            int dispatched = Statistics.GetDispatched("[OC] Juvenile Curfew");

            Assert.False(Host.OfferCallout("Juvenile Curfew"));
            Assert.Equal(dispatched, Statistics.GetDispatched("[OC] Juvenile Curfew"));
            Assert.Empty(Host.Entities);
        }

        [Fact]
        public void A_drawn_weapon_makes_the_mental_health_subject_cower_and_Y_does_nothing()
        {
            Play.OnDuty();
            Host.OfferCallout("Mental Health Crisis");
            // Drawing the weapon before walking up means the subject is already cowering when Y is
            // pressed. No dialogue line appears and the call stays running.
            Ped subject = (Ped)Host.Entities.First();
            Host.Weapon("WEAPON_PISTOL");
            Host.Goto(subject.Id);
            Host.Tick();
            Play.Keys(Keys.Y);

            Assert.Contains(Host.Look(), l => l.StartsWith("#" + subject.Id) && l.EndsWith("task: cower"));
            Assert.DoesNotContain(Host.Output, l => l.Contains("I'm here to help"));
            Assert.NotNull(Host.RunningCallout);
        }
    }
}
