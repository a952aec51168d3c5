/*
 * Runs a stolen-plate callout. It picks a street location, spawns a vehicle there and rolls one of
 * three scenarios: a driver asleep inside, a driver at the wheel who flees, or no occupant.
 * Process moves through _onScene and _checked: coming near the vehicle allows the plate check, and
 * pressing Y on foot beside it plays out the scenario. The fleeing and abandoned scenarios finish
 * at that moment, while the sleeping one stays open until the driver is arrested or dies. A
 * five-minute timeout applies only before the check.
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
    [CalloutInfo("[OC] Stolen Plate Report", CalloutProbability.Medium)]
    public class StolenPlateReport : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _driver;
        private Vehicle _vehicle;
        private Blip _blip;
        private bool _onScene;
        private bool _checked;
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;
        private int _scenario; // 0=sleeping, 1=driving, 2=abandoned

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false stops the callout from being offered when Main.IsEnabled reports it
            // off.
            if (!Main.IsEnabled("[OC] Stolen Plate Report"))
                return false;

            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // LSPDFR does not offer the callout while the player is already within 50 units of the
            // point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Stolen Plate Report";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_GRAND_THEFT_AUTO IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Stolen Plate Report");
            Main.TrackCalloutStarted("[OC] Stolen Plate Report");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            // 0=parked/sleeping, 1=driving, 2=abandoned
            int roll = CalloutHelpers.RandomPercent();
            // For example, a roll of 50 is not below 33 but is below 66, giving scenario 1. If
            // RandomPercent yields 0 to 99, the three scenarios get 33, 33 and 34 values.
            _scenario = roll < 33 ? 0 : roll < 66 ? 1 : 2;

            // The vehicle gets a random heading between 0 and 360 degrees. It is made persistent
            // so the game does not remove it during the callout.
            _vehicle = new Vehicle("FUGITIVE", _spawnPoint,
                MathHelper.GetRandomSingle(0f, 360f));
            _vehicle.IsPersistent = true;

            if (_scenario != 2)
            {
                // The driver is created at Vector3.Zero and then warped into seat -1, the driver's
                // seat, so the creation point never matters.
                _driver = new Ped(CalloutHelpers.GetRandomMaleModel(), Vector3.Zero, 0f);
                _driver.IsPersistent = true;
                _driver.BlockPermanentEvents = true;
                _driver.WarpIntoVehicle(_vehicle, -1);
                if (_scenario == 0)
                {
                    // A looped slumped animation makes the driver look asleep. It is cleared when
                    // the plates are checked.
                    _driver.Tasks.PlayAnimation(
                        "amb@world_human_bum_slumped@male@laying_on_side@base", "base", 4f, AnimationFlags.Loop);
                }
            }

            // The blip is attached to the vehicle so it follows it, and its route is turned off on
            // arrival.
            _blip = new Blip(_vehicle) { Color = Color.Red };
            _blip.IsRouteEnabled = true;
            CalloutHelpers.DisplayNotification("~b~Dispatch", "~r~Stolen Plate Report",
                "Vehicle with stolen plates spotted parked on the street. Investigate.");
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

            // The 300-second limit runs only until the plates are checked.
            if (!_checked && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Vehicle has left the area. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Stolen Plate Report");
                End();
                return;
            }

            // The distance is measured from the vehicle's current position, and this block runs
            // once when the player comes within 20 units.
            if (!_onScene && _vehicle != null && _vehicle.Exists() && CalloutHelpers.IsPlayerNear(_vehicle.Position, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists())
                    _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~You've located the vehicle. Press ~b~Y~y~ to run the plates.", 5000);
            }

            if (_onScene && !_checked)
            {
                if (_vehicle != null && _vehicle.Exists() && CalloutHelpers.IsPlayerNear(_vehicle.Position, 5f))
                {
                    Game.DisplayHelp("Press ~b~Y~w~ to run plates.");
                    // Running the plates requires being within 5 units, pressing Y and not being
                    // in any vehicle.
                    if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                    {
                        // _checked is set before the blocking waits, so later ticks neither repeat
                        // the check nor hit the timeout.
                        _checked = true;
                        Game.DisplaySubtitle("~y~Running plates... confirmed stolen.", 3000);
                        GameFiber.Wait(3500);

                        switch (_scenario)
                        {
                            case 0:
                                Game.DisplaySubtitle("~y~Driver appears to be sleeping inside. Wake them up and detain.", 4000);
                                if (_driver != null && _driver.Exists())
                                {
                                    _driver.Tasks.Clear();
                                    // The driver is woken by clearing the animation and making
                                    // them leave the vehicle. Their arrest or death is then
                                    // watched below.
                                    _driver.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                                    GameFiber.Wait(3000);
                                    Game.DisplaySubtitle("~b~Driver: ~w~Huh? What? I... I didn't steal it, I swear!", 4000);
                                }
                                break;
                            case 1:
                                Game.DisplaySubtitle("~r~Driver has warrants! They're fleeing!", 3000);
                                if (_driver != null && _driver.Exists())
                                {
                                    _driver.BlockPermanentEvents = false;
                                    LHandle pursuit = Functions.CreatePursuit();
                                    Functions.AddPedToPursuit(pursuit, _driver);
                                    Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                                    // Pursuit is now active - player handles chase and arrest
                                    // Mark resolved so we don't wait specifically for arrest
                                }
                                _resolved = true;
                                Statistics.RecordCompleted("[OC] Stolen Plate Report");
                                End();
                                return;
                            case 2:
                                Game.DisplaySubtitle("~g~Vehicle is abandoned. No occupants. Calling for tow. Code 4.", 4000);
                                _resolved = true;
                                Statistics.RecordCompleted("[OC] Stolen Plate Report");
                                End();
                                return;
                        }
                    }
                }
            }

            // Detect arrest of driver for scenario 0
            if (_checked && _scenario == 0 && !_resolved)
            {
                // Only scenario 0 reaches this point unresolved, because scenarios 1 and 2 end
                // during the check.
                if (_driver != null && _driver.Exists() && Functions.IsPedArrested(_driver))
                {
                    _resolved = true;
                    Game.DisplaySubtitle("~g~Suspect arrested. Vehicle impounded. Code 4.", 4000);
                    Statistics.RecordCompleted("[OC] Stolen Plate Report");
                    End();
                    return;
                }
                if (_driver != null && _driver.Exists() && _driver.IsDead)
                {
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Stolen Plate Report");
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// Resets the active callout name and removes the blip. It dismisses the driver and
        /// vehicle, when they still exist, so the game can reclaim them, and then calls base.End.
        /// </summary>
        public override void End()
        {
            _isActive = false;
			Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_driver != null && _driver.Exists()) _driver.Dismiss();
            if (_vehicle != null && _vehicle.Exists()) _vehicle.Dismiss();
            base.End();
        }
    }
}
