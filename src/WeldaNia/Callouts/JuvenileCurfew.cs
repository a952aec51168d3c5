/*
 * Runs a night-time curfew callout in which two teenagers are spawned at a residential point and
 * sent home once the player talks to them on foot. The offer is made only between 22:00 and 05:59
 * game time. Process moves through arrival and conversation stages kept in flags, and a
 * five-minute timeout applies for the whole call. Talking to the teens always ends the call as
 * completed, and End releases the blip and both teens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;
using Rage.Native;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Juvenile Curfew", CalloutProbability.Medium)]
    public class JuvenileCurfew : Callout
    {
        private const string CalloutName = "[OC] Juvenile Curfew";
        private Vector3 _spawnPoint;
        private Ped _teen1;
        private Ped _teen2;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;
        /// <summary>
        /// Seconds from acceptance; unlike the dumping callout, no confrontation flag stops it
        /// here.
        /// </summary>
        private const float CALLOUT_TIMEOUT = 300f;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled(CalloutName)) return false;
            // Uses the in-game clock, not the system clock.
            int gameHour = World.DateTime.Hour;
            // Hour 23 or 3 passes this check; hour 6 or 21 is rejected, so the offer only appears
            // between 22:00 and 05:59.
            if (gameHour >= 6 && gameHour < 22) return false;
            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            // Two teens with hoodies
            float heading = MathHelper.GetRandomSingle(0f, 360f);
            _teen1 = new Ped("a_m_y_skater_01", _spawnPoint, heading);
            _teen1.IsPersistent = true;
            _teen1.BlockPermanentEvents = true;
            // Each teen is given a standing scenario so the pair look idle until the player speaks
            // to them.
            NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_teen1, "WORLD_HUMAN_STAND_MOBILE", 0, true);

            // The offset is along the world axes, not the first teen's heading, so the second teen
            // stands 2 units east and 1 unit north of the first.
            _teen2 = new Ped("a_m_y_hipster_01", _spawnPoint + new Vector3(2f, 1f, 0f), heading + 90f);
            _teen2.IsPersistent = true;
            _teen2.BlockPermanentEvents = true;
            NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_teen2, "WORLD_HUMAN_SMOKING", 0, true);

            // Only the first teen is blipped, and every distance check below measures from that
            // teen.
            _blip = new Blip(_teen1) { Color = Color.Yellow };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Juvenile Curfew", "Teenagers reported out past curfew. Respond and send them home.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;

            // Conversation resolves and ends within the same tick, so this check only matters
            // before the player speaks.
            if ((DateTime.UtcNow - _calloutStartTime).TotalSeconds > CALLOUT_TIMEOUT)
            {
                Game.DisplaySubtitle("~y~Juveniles left the area. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                End();
                return;
            }

            // Only the first teen is checked, so the call carries on if the second teen
            // disappears.
            if (_teen1 == null || !_teen1.Exists())
            {
                Statistics.RecordFailed(CalloutName);
                End();
                return;
            }

            // Player arrives
            if (!_onScene && CalloutHelpers.IsPlayerNear(_teen1.Position, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~You see two teenagers hanging around. Press ~b~Y~y~ to tell them to go home.", 5000);
            }

            // Conversation
            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_teen1.Position, 5f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to speak with the juveniles.");
                // Y counts only while the player is on foot and within 5 units of the first teen.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    _teen1.Tasks.Clear();
                    _teen2.Tasks.Clear();
                    _teen1.Face(Game.LocalPlayer.Character);
                    _teen2.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Hey, you two. It's past curfew. You need to head home right now.", 4000);
                    // These waits block this call, pausing all checks until the dialogue finishes.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Teen: ~w~Aw man, really? Alright, we're going...", 3500);
                    GameFiber.Wait(4000);
                    // Wandering is assigned before End dismisses the teens, so they walk off
                    // rather than stand still.
                    _teen1.Tasks.Wander();
                    _teen2.Tasks.Wander();
                    Game.DisplaySubtitle("~g~Juveniles are heading home. Code 4.", 3000);
                    _resolved = true;
                    Statistics.RecordCompleted(CalloutName);
                    End();
                }
            }
        }

        public override void End()
        {
            // Cleared first so that any later Process tick returns early.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_teen1 != null && _teen1.Exists()) _teen1.Dismiss();
            if (_teen2 != null && _teen2.Exists()) _teen2.Dismiss();
            base.End();
        }
    }
}
