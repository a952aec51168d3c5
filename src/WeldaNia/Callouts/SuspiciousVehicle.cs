/*
 * Runs a suspicious-vehicle call in a residential area. Acceptance spawns a persistent car with a
 * male occupant warped into the driver's seat, puts an orange route blip on the car and picks one
 * of three outcomes from a percent roll. Process polls for a five-minute timeout and for a missing
 * or dead occupant. It marks arrival within 20 m of the spawn point and offers a knock within 4 m
 * of the car. HandleScenario then either closes the call at once (outcomes 0 and 2) or sends the
 * wanted occupant out of the car, after which Process waits for an arrest. _isActive and _resolved
 * gate Process, and End dismisses both entities.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using WeldaNia.Utils;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Suspicious Vehicle", CalloutProbability.Low)]
    public class SuspiciousVehicle : Callout
    {
        private Vector3 _spawnPoint;
        private Vehicle _vehicle;
        private Ped _occupant;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        /// <summary>
        /// Outcome 0 is a sleeping occupant, 1 an occupant with warrants, 2 an occupant waiting for
        /// someone.
        /// </summary>
        private int _scenario;
        private bool _isActive;
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled("[OC] Suspicious Vehicle"))
                return false;

            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();

            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = "[OC] Suspicious Vehicle";
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Suspicious Vehicle");
            Main.TrackCalloutStarted("[OC] Suspicious Vehicle");

            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            int roll = CalloutHelpers.RandomPercent();
            // The percent roll falls into three bands: below 33 gives 0, 33 to 65 gives 1, 66 and
            // above gives 2. A roll of 65 gives 1 and a roll of 66 gives 2.
            _scenario = roll < 33 ? 0 : roll < 66 ? 1 : 2;

            Vector3 safe = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint);
            // The heading comes from a helper for that spot, and IsPersistent keeps the car from
            // being cleaned up.
            _vehicle = new Vehicle("EMPEROR", safe, CalloutHelpers.GetHeadingForVehicleAt(safe)) { IsPersistent = true };
            // The occupant is created at the world origin and then warped into seat -1, the
            // driver's seat in RAGE Plugin Hook, but only when both the ped and the car exist.
            _occupant = new Ped(CalloutHelpers.GetRandomMaleModel(), Vector3.Zero, 0f);
            if (_occupant != null && _occupant.Exists() && _vehicle != null && _vehicle.Exists())
                _occupant.WarpIntoVehicle(_vehicle, -1);

            if (_occupant != null && _occupant.Exists())
            {
                _occupant.IsPersistent = true;
                _occupant.BlockPermanentEvents = true;
            }

            // Only the sleeping outcome gets a looping animation, as the visual for the occupant
            // found asleep.
            if (_scenario == 0)
            {
                _occupant.Tasks.PlayAnimation("anim@gangops@morgue@table@", "body_search", 4f, AnimationFlags.Loop);
            }

            _blip = new Blip(_vehicle) { Color = Color.Orange };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Suspicious Vehicle", "Vehicle parked in residential area with occupant inside. Check it out.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();

            if (!_isActive || _resolved)
                return;

            // The timeout applies only before the knock; a tick 301 s after acceptance ends the
            // call as failed. After the knock only outcome 1 keeps the call open, and it has no
            // time limit.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Vehicle has left the area. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Suspicious Vehicle");
                End();
                return;
            }

            // A missing or dead occupant at any stage counts as failed, including during the
            // outcome 1 arrest phase.
            if (_occupant == null || !_occupant.Exists() || _occupant.IsDead)
            {
                _resolved = true;
                Game.DisplaySubtitle("~r~Occupant is unresponsive. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Suspicious Vehicle");
                End();
                return;
            }

            if (!_onScene)
            {
                // Arrival is measured from the spawn point, while the knock prompt uses the car's
                // current position.
                if (CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
                {
                    _onScene = true;
                    if (_blip != null && _blip.Exists())
                        _blip.IsRouteEnabled = false;

                    Game.DisplaySubtitle("~y~Approach the vehicle and press ~b~Y~y~ to make contact.", 5000);
                }
            }

            if (_onScene && !_spoke && _vehicle != null && _vehicle.Exists() && CalloutHelpers.IsPlayerNear(_vehicle.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to knock on the window.");

                if (Game.IsKeyDown(Keys.Y))
                {
                    // A Y press from inside a vehicle is ignored. _spoke is set before
                    // HandleScenario so the knock cannot repeat and the timeout stops.
                    if (!Game.LocalPlayer.Character.IsInAnyVehicle(false))
                    {
                        _spoke = true;
                        HandleScenario();
                    }
                }
            }

            // Only outcome 1 is still open after the knock; an arrest of the occupant completes
            // it.
            if (_spoke && _scenario == 1)
            {
                if (_occupant != null && _occupant.Exists() && Functions.IsPedArrested(_occupant))
                {
                    _resolved = true;
                    Game.DisplaySubtitle("~g~Suspect with warrants in custody. Code 4.", 4000);
                    Statistics.RecordCompleted("[OC] Suspicious Vehicle");
                    End();
                }
            }
        }

        /// <summary>
        /// Outcomes 0 and 2 play blocking dialogue (9 s of waits for 0, 4.5 s for 2) and end the
        /// call as completed inside this call. Outcome 1 orders the occupant out and returns with
        /// the call still open.
        /// </summary>
        private void HandleScenario()
        {
            switch (_scenario)
            {
                case 0:
                    Game.DisplaySubtitle("~w~The occupant appears to be sleeping. They wake up startled.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Occupant: ~w~Huh? Oh! Sorry officer... I was just resting. Long shift.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~g~Welfare check complete. Individual is fine. Code 4.", 4000);
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Suspicious Vehicle");
                    End();
                    break;

                case 1:
                    Game.DisplaySubtitle("~b~Occupant: ~w~Uh... what's the problem, officer?", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~y~Running plates... Vehicle registered to individual with active warrants.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~r~Arrest the suspect. They have outstanding warrants.", 4000);
                    if (_occupant != null && _occupant.Exists())
                    {
                        // Lifting event blocking and ordering the occupant out leaves the arrest
                        // to the player, which Process watches for.
                        _occupant.BlockPermanentEvents = false;
                        _occupant.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                    }
                    break;

                case 2:
                    Game.DisplaySubtitle("~b~Occupant: ~w~Hey officer. Just waiting for my girlfriend, she's inside.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~g~No issues found. Advised resident to let neighbors know. Code 4.", 4000);
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Suspicious Vehicle");
                    End();
                    break;
            }
        }

        public override void End()
        {
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Occupant and car are both dismissed, not deleted, which hands them back to the game.
            if (_occupant != null && _occupant.Exists())
                _occupant.Dismiss();
            if (_vehicle != null && _vehicle.Exists())
                _vehicle.Dismiss();
            base.End();
        }
    }
}
