/*
 * Runs a two-car collision callout. When offered, it picks a street point and plays scanner audio.
 * Once accepted, it spawns two damaged persistent cars, a male and a female driver beside them,
 * and a route blip. Process then moves through arrival within 25 units, a keyed talk with driver
 * 1, and then either an immediate Code 4 or, when the DUI roll at acceptance came up, a wait until
 * driver 1 is arrested or lost. A five-minute limit ends the call as failed if the talk never
 * happens, and every ending path goes through End, which clears the shared callout name and
 * releases the blip, drivers and vehicles.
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
    /// <summary>
    /// The name in the attribute is the same literal passed to Main.IsEnabled, Statistics and
    /// Main.TrackCalloutStarted, so renaming it means changing every one of them.
    /// </summary>
    [CalloutInfo("[OC] Traffic Accident", CalloutProbability.Low)]
    public class TrafficAccident : Callout
    {
        private Vector3 _spawnPoint;
        private Vehicle _vehicle1;
        private Vehicle _vehicle2;
        private Ped _driver1;
        private Ped _driver2;
        private Blip _blip;
        private bool _onScene;
        /// <summary>
        /// Set once the player presses Y near driver 1; it stops the five-minute timeout, makes the
        /// dialogue play a single time and enables the DUI outcome checks.
        /// </summary>
        private bool _spoke;
        /// <summary>
        /// Together with _isActive, makes Process return at once after a talk or DUI outcome has
        /// been reached.
        /// </summary>
        private bool _resolved;
        /// <summary>
        /// Decided once at acceptance and read only after the conversation, to choose the arrest
        /// branch over the immediate Code 4.
        /// </summary>
        private bool _isDUI;
        private bool _isActive;
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false keeps the callout from being offered while it is switched off.
            if (!Main.IsEnabled("[OC] Traffic Accident")) return false;

            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // The callout is not offered while the player is closer than 50 units to the point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Traffic Accident";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_RECKLESS_DRIVER IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Traffic Accident");
            Main.TrackCalloutStarted("[OC] Traffic Accident");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            _isDUI = CalloutHelpers.Roll(30);

            Vector3 safeSpawn = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint);

            _vehicle1 = new Vehicle("PREMIER", safeSpawn, CalloutHelpers.GetHeadingForVehicleAt(safeSpawn));
            _vehicle1.IsPersistent = true;

            // If the first car failed to spawn, the second falls back to heading 0 and a random
            // point within 3 units of the spawn instead of reading from a missing entity.
            var offsetHeading = _vehicle1 != null && _vehicle1.Exists() ? _vehicle1.Heading : 0f;
            var offsetPos = _vehicle1 != null && _vehicle1.Exists()
                ? _vehicle1.GetOffsetPosition(new Vector3(1.5f, 3f, 0f))
                : safeSpawn.Around(3f);
            // Example: with vehicle 1 at heading 90, vehicle 2 sits 1.5 units along its X axis and
            // 3 along its Y axis, turned to heading 125, so the two cars sit angled against each
            // other.
            _vehicle2 = new Vehicle("STANIER", offsetPos, offsetHeading + 35f);
            _vehicle2.IsPersistent = true;

            if (_vehicle1 != null && _vehicle1.Exists())
            {
                _vehicle1.Health = 200;
                // Health 200 and a dent placed 2.5 units along each car's Y axis give both cars
                // the same damaged look.
                _vehicle1.Deform(_vehicle1.GetOffsetPosition(new Vector3(0f, 2.5f, 0f)), 500f, 300f);
            }
            if (_vehicle2 != null && _vehicle2.Exists())
            {
                _vehicle2.Health = 200;
                _vehicle2.Deform(_vehicle2.GetOffsetPosition(new Vector3(0f, 2.5f, 0f)), 500f, 300f);
            }

            // Drivers are placed around the spawn point rather than the cars' current positions,
            // each passed through the safe ped point helper.
            var driver1Spawn = CalloutHelpers.GetSafePedSpawnPoint(safeSpawn.Around(2f));
            _driver1 = new Ped(CalloutHelpers.GetRandomMaleModel(), driver1Spawn, 0f);
            var driver2Spawn = CalloutHelpers.GetSafePedSpawnPoint(safeSpawn.Around(3f));
            _driver2 = new Ped(CalloutHelpers.GetRandomFemaleModel(), driver2Spawn, 90f);

            if (_driver1 != null && _driver1.Exists())
            {
                _driver1.IsPersistent = true;
                // BlockPermanentEvents stops the drivers reacting to world events on their own, so
                // they stay in place for the dialogue.
                _driver1.BlockPermanentEvents = true;
            }
            if (_driver2 != null && _driver2.Exists())
            {
                _driver2.IsPersistent = true;
                _driver2.BlockPermanentEvents = true;
            }

            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Orange, Alpha = 0.5f };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Traffic Accident", "Two-vehicle collision reported. Check for injuries and investigate.");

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

            // The 300-second limit only applies until the talk starts; once _spoke is set, the
            // call can run as long as the arrest takes.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Scene has been cleared by other units. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Traffic Accident");
                End();
                return;
            }

            bool driver1Down = _driver1 == null || !_driver1.Exists() || _driver1.IsDead;
            bool driver2Down = _driver2 == null || !_driver2.Exists() || _driver2.IsDead;
            // Requires _onScene, so drivers who fail to spawn or die before the player arrives do
            // not end the call from this check.
            if (driver1Down && driver2Down && _onScene)
            {
                Game.DisplaySubtitle("~r~Both drivers are down. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Traffic Accident");
                End();
                return;
            }

            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Two vehicles involved. Drivers are outside arguing. Press ~b~Y~y~ to speak.", 5000);
            }

            if (_onScene && !_spoke && _driver1 != null && _driver1.Exists() && !_driver1.IsDead &&
                CalloutHelpers.IsPlayerNear(_driver1.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to speak with drivers.");
                // Talking is refused while the player is in any vehicle; the key is polled each
                // tick only while the player is within 4 units of driver 1.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    Game.DisplaySubtitle("~b~Driver 1: ~w~She ran right through the stop sign! Look at my car!", 4000);
                    // GameFiber.Wait pauses this Process fiber, so each 4.5-second gap keeps a
                    // subtitle on screen before the next one replaces it.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~p~Driver 2: ~w~That's not true! He wasn't paying attention!", 4000);
                    GameFiber.Wait(4500);

                    if (_isDUI)
                    {
                        Game.DisplaySubtitle("~y~You notice Driver 1 is slurring words and smells of alcohol.", 4000);
                        GameFiber.Wait(4500);
                        Game.DisplaySubtitle("~r~Possible DUI. Arrest Driver 1.", 4000);
                    }
                    else
                    {
                        Game.DisplaySubtitle("~g~No injuries. Exchange info advised. Calling tow truck. Code 4.", 4000);
                        _resolved = true;
                        Statistics.RecordCompleted("[OC] Traffic Accident");
                        End();
                    }
                }
            }

            // Checked every tick after the DUI dialogue: driver 1 missing or dead ends the call as
            // failed, and an arrest ends it as completed; until one of these happens, there is no
            // time limit.
            if (_isDUI && _spoke)
            {
                if (_driver1 == null || !_driver1.Exists() || _driver1.IsDead)
                {
                    _resolved = true;
                    Game.DisplaySubtitle("~r~DUI suspect is down. Code 4.", 4000);
                    Statistics.RecordFailed("[OC] Traffic Accident");
                    End();
                }
                else if (Functions.IsPedArrested(_driver1))
                {
                    _resolved = true;
                    Game.DisplaySubtitle("~g~DUI suspect in custody. Tow trucks dispatched. Code 4.", 4000);
                    Statistics.RecordCompleted("[OC] Traffic Accident");
                    End();
                }
            }
        }

        public override void End()
        {
            _isActive = false;
            // Clears the shared active-callout name before the blip and entities are released.
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss hands each persistent ped and car back to the game; existence is checked
            // first because any of them may already be gone.
            if (_driver1 != null && _driver1.Exists()) _driver1.Dismiss();
            if (_driver2 != null && _driver2.Exists()) _driver2.Dismiss();
            if (_vehicle1 != null && _vehicle1.Exists()) _vehicle1.Dismiss();
            if (_vehicle2 != null && _vehicle2.Exists()) _vehicle2.Dismiss();
            base.End();
        }
    }
}
