/*
 * Runs a welfare-check callout from offer to close. OnBeforeCalloutDisplayed picks a residential
 * spot and declines the offer when the callout is switched off. OnCalloutAccepted spawns an idle
 * resident there under a yellow route blip. Process, called each tick, moves the call through
 * arrival, conversation and ending. Four flags carry state between ticks: _isActive gates Process,
 * _onScene and _spoke make each stage fire once, and _resolved stops work after the talk. Each of
 * the three endings in Process records statistics and history, then calls End, which removes the
 * blip and dismisses the resident.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Welfare Check", CalloutProbability.Medium)]
    public class WelfareCheck : Callout
    {
        /// <summary>
        /// Chosen before the offer is shown and reused for the area blip, the spawned resident and
        /// the 20-unit arrival check.
        /// </summary>
        private Vector3 _spawnPoint;
        private Ped _resident;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;
        private const string CalloutName = "[OC] Welfare Check";

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled(CalloutName))
                return false;
            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // LSPDFR does not offer this callout when the player is already within 50 units of the
            // spot.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            _resident = new Ped(CalloutHelpers.GetRandomMaleModel(), _spawnPoint, MathHelper.GetRandomSingle(0f, 360f));
            // Persistence keeps the game from cleaning the resident up, and blocked events keep it
            // from reacting to the world and leaving its idle scenario.
            _resident.IsPersistent = true;
            _resident.BlockPermanentEvents = true;
            CalloutHelpers.SetPedIdleScenario(_resident);
            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Yellow, Alpha = 0.5f };
            _blip.IsRouteEnabled = true;
            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Welfare Check", "Family has not heard from the resident in days. Check on their wellbeing.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;

            // The 300 seconds are counted from acceptance, so a call accepted at 12:00:00 UTC
            // times out on the first tick after 12:05:00. This check runs first, so it ends the
            // call even when the player is already on scene.
            if ((DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Unable to make contact with the resident. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // This runs before the resident's Position is read below, so a missing, deleted or
            // dead resident ends the call as a failure instead.
            if (_resident == null || !_resident.Exists() || _resident.IsDead)
            {
                Game.DisplaySubtitle("~r~Resident is down. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Subject Down");
                End();
                return;
            }

            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~The resident is outside the house. Press ~b~Y~y~ to check on them.", 5000);
            }

            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_resident.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to the resident.");
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _spoke = true;
                    _resident.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Police. Your family asked us to check on you. Are you alright?", 4000);
                    // The waits space the three subtitles 4.5 seconds apart, each shown for 4.
                    // They block inside Process, so this tick returns only after the whole
                    // conversation.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Resident: ~w~Oh... yes, I'm fine. My phone broke, I didn't know they were worried.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~g~Resident is safe. Family notified. Code 4.", 4000);
                    _resolved = true;
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                }
            }
        }

        public override void End()
        {
            // Cleared first so any later tick returns at once from Process.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss hands the resident back to the game rather than deleting it on the spot.
            if (_resident != null && _resident.Exists()) _resident.Dismiss();
            base.End();
        }
    }
}
