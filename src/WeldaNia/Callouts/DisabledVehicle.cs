/*
 * Runs a broken-down-vehicle callout at a street point. On acceptance a Roll(20) check decides
 * whether the minivan is stolen. It then spawns the van with a dead engine, a female driver beside
 * it and a green route blip. Process marks arrival within 20 units and lets the player speak to
 * the driver with Y within 4 units on foot. It then either ends at once for a genuine breakdown or
 * waits for the driver's arrest if the van is stolen. A timeout before speaking, or a dead or
 * missing driver, ends the call as failed. End dismisses both the driver and the vehicle.
 */
namespace WeldaNia.Callouts
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using LSPD_First_Response.Mod.API;
    using LSPD_First_Response.Mod.Callouts;
    using Rage;
    using WeldaNia.Utils;

    [CalloutInfo("[OC] Disabled Vehicle", CalloutProbability.Low)]
    public class DisabledVehicle : Callout
    {
        private Vector3 _spawnPoint;
        private Vehicle _vehicle;
        private Ped _driver;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        /// <summary>
        /// Decided once at acceptance; it selects the dialogue branch and whether an arrest is
        /// needed to finish.
        /// </summary>
        private bool _stolen;
        private bool _isActive;
        /// <summary>
        /// Marks acceptance time for the 300-second timeout in Process.
        /// </summary>
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled("[OC] Disabled Vehicle"))
            {
                return false;
            }
            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // Asks LSPDFR not to offer the callout while the player is within 50 units of the
            // point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Disabled Vehicle";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Disabled Vehicle");
            Main.TrackCalloutStarted("[OC] Disabled Vehicle");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            _stolen = CalloutHelpers.Roll(20);

            Vector3 vehPos = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint);
            // EngineHealth 0 leaves the engine dead to match the breakdown. The heading comes from
            // the helper for that position.
            _vehicle = new Vehicle("MINIVAN", vehPos, CalloutHelpers.GetHeadingForVehicleAt(vehPos))
            {
                IsPersistent = true,
                EngineHealth = 0f
            };

            Vector3 pedPos = CalloutHelpers.GetSafePedSpawnPoint(vehPos.Around(2f));
            _driver = new Ped(CalloutHelpers.GetRandomFemaleModel(), pedPos, 0f);
            if (_driver != null && _driver.Exists())
            {
                _driver.IsPersistent = true;
                _driver.BlockPermanentEvents = true;
            }

            // Attached to the vehicle rather than a fixed point, so the route follows the van.
            _blip = new Blip(_vehicle)
            {
                Color = Color.Green
            };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Disabled Vehicle", "Vehicle broken down on highway shoulder. Check on occupants.");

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
            {
                return;
            }

            // Safety timeout: 5 minutes
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Tow truck has arrived and handled the scene. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Disabled Vehicle");
                End();
                return;
            }

            // Checked every tick, even before arrival, so a driver who fails to spawn or later
            // dies ends the call as failed straight away.
            if (_driver == null || !_driver.Exists() || _driver.IsDead)
            {
                Game.DisplaySubtitle("~r~Driver is down. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Disabled Vehicle");
                End();
                return;
            }

            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Vehicle on shoulder with hood up. Driver outside. Press ~b~Y~y~ to assist.", 5000);
            }

            if (_onScene && !_spoke && _driver != null && _driver.Exists() && CalloutHelpers.IsPlayerNear(_driver.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to speak with driver.");
                // IsInAnyVehicle(false) counts only a vehicle the player is fully in, so the
                // prompt needs the player on foot beside the driver.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    // Set before the dialogue waits so the prompt and the timeout stop applying
                    // while this call is paused.
                    _spoke = true;
                    _driver.Face(Game.LocalPlayer.Character);
                    if (_stolen)
                    {
                        Game.DisplaySubtitle("~b~Driver: ~w~Oh um... it just died on me. I'm uh... waiting for a friend.", 4000);
                        GameFiber.Wait(4500);
                        Game.DisplaySubtitle("~y~Running plates... vehicle reported stolen 2 hours ago!", 4000);
                        GameFiber.Wait(4500);
                        Game.DisplaySubtitle("~r~Vehicle is stolen. Arrest the driver.", 4000);
                        // Unblocking events and a -1 duration hands-up task leave the driver
                        // surrendered and waiting for the player's arrest.
                        _driver.BlockPermanentEvents = false;
                        _driver.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                    }
                    else
                    {
                        Game.DisplaySubtitle("~b~Driver: ~w~Thank goodness you stopped! My engine just quit. Can you call a tow?", 4000);
                        GameFiber.Wait(4500);
                        Game.DisplaySubtitle("~b~You: ~w~Tow truck is on the way. Stay with your vehicle.", 4000);
                        GameFiber.Wait(4500);
                        Game.DisplaySubtitle("~g~Tow dispatched. Driver is safe. Code 4.", 4000);
                        // Setting _resolved together with End's reset of _isActive makes any later
                        // Process call return at the first guard.
                        _resolved = true;
                        Statistics.RecordCompleted("[OC] Disabled Vehicle");
                        End();
                    }
                }
            }

            // If stolen: check if driver is arrested to complete the callout
            if (_stolen && _spoke && _driver != null && _driver.Exists() && Functions.IsPedArrested(_driver))
            {
                // Checked only after the stolen dialogue has run, so an arrest made before
                // speaking to the driver does not end the call until the player presses Y.
                _resolved = true;
                Game.DisplaySubtitle("~g~Driver arrested. Stolen vehicle recovered. Code 4.", 4000);
                Statistics.RecordCompleted("[OC] Disabled Vehicle");
                End();
            }
        }

        public override void End()
        {
            // Clearing this flag makes later Process calls return immediately.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);

            if (_driver != null && _driver.Exists())
            {
                // Both entities are dismissed rather than deleted, which hands them back to the
                // game.
                _driver.Dismiss();
            }
            if (_vehicle != null && _vehicle.Exists())
            {
                _vehicle.Dismiss();
            }

            base.End();
        }
    }
}
