/*
 * Runs one abandoned-vehicle call. Before the offer, it picks a street point near the player. On
 * acceptance, it rolls one of three hidden scenarios, spawns a persistent sedan shaped to match
 * and routes the player to it. Process then moves through fixed stages held in the private flags:
 * arrival within 20 units, then an on-foot inspection within 4 units with Y, then a scripted
 * result and End. A five-minute limit from acceptance, or loss of the vehicle, ends the call as
 * failed instead. Every outcome is counted through Statistics under the same callout name, and End
 * releases the blip and the vehicle.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;
using Rage.Native;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Abandoned Vehicle", CalloutProbability.Medium)]
    public class AbandonedVehicle : Callout
    {
        private Vector3 _spawnPoint;
        private Vehicle _vehicle;
        private Blip _blip;
        /// <summary>
        /// _onScene, _checked and _resolved only ever change from false to true, so each stage of
        /// Process runs at most once per call.
        /// </summary>
        private bool _onScene    = false;
        private bool _checked    = false;
        private bool _resolved   = false;
        /// <summary>
        /// True only between acceptance and End; Process does nothing outside that window.
        /// </summary>
        private bool _isActive   = false;
        private DateTime _calloutStartTime;
        /// <summary>
        /// Fixed at acceptance to 0, 1 or 2; it decides both the damage applied at spawn and the
        /// result text shown at inspection.
        /// </summary>
        private int _scenario;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false keeps this callout from being offered while Main reports this name
            // as disabled.
            if (!Main.IsEnabled("[OC] Abandoned Vehicle")) return false;

            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // The callout is not offered if the player is already within 50 units of the chosen
            // point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage  = "[OC] Abandoned Vehicle";
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_GRAND_THEFT_AUTO IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // Dispatch is counted only on acceptance, so a declined offer leaves no trace in
            // Statistics.
            Statistics.RecordDispatched("[OC] Abandoned Vehicle");
            Main.TrackCalloutStarted("[OC] Abandoned Vehicle");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            // 0 = accident damage, 1 = stolen/warrant hit, 2 = just broken down
            int roll = CalloutHelpers.RandomPercent();
            // RandomPercent gives 0–99, so 0–32 picks 0, 33–65 picks 1 and 66–99 picks 2 (33/33/34
            // percent). For example, a roll of 50 gives the stolen case.
            _scenario = roll < 33 ? 0 : roll < 66 ? 1 : 2;

            string[] models  = { "EMPEROR", "PRIMO", "STANIER", "WASHINGTON", "ASEA" };
            // A new Random picks one of the five models with equal chance, separate from the
            // helpers' shared generator.
            string modelName = models[new Random().Next(models.Length)];

            _vehicle = new Vehicle(modelName, _spawnPoint, MathHelper.GetRandomSingle(0f, 360f));
            // Persistent so the game keeps the car until the player arrives; End hands it back
            // with Dismiss.
            _vehicle.IsPersistent = true;

            if (_scenario == 0)
            {
                // Heavy exterior damage - looks like a hit and run
                _vehicle.Health = _vehicle.Health / 3;
                _vehicle.EngineHealth = 200f;
                NativeFunction.Natives.SET_VEHICLE_DOOR_BROKEN(_vehicle, 0, false);
                NativeFunction.Natives.SMASH_VEHICLE_WINDOW(_vehicle, 0);
                NativeFunction.Natives.SMASH_VEHICLE_WINDOW(_vehicle, 1);
            }
            else if (_scenario == 2)
            {
                // Broken down - dead engine
                _vehicle.EngineHealth = 0;
                _vehicle.IsEngineOn = false;
            }

            _blip = new Blip(_vehicle) { Color = Color.Yellow };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Abandoned Vehicle",
                "Vehicle reported abandoned on the roadside for several days. Investigate.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();
            // Before acceptance, or once the inspection has resolved the call, every tick returns
            // here.
            if (!_isActive || _resolved) return;

            // The 300-second limit is checked first. It ends the call as failed even when the
            // player is standing at the car and has not pressed Y.
            if ((DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Unable to investigate vehicle. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Abandoned Vehicle");
                End();
                return;
            }

            // If the vehicle no longer exists, the call cannot continue and is counted as failed.
            if (_vehicle == null || !_vehicle.Exists())
            {
                Statistics.RecordFailed("[OC] Abandoned Vehicle");
                End();
                return;
            }

            if (!_onScene && CalloutHelpers.IsPlayerNear(_vehicle.Position, 20f))
            {
                _onScene = true;
                // The route is turned off once, on first arrival within 20 units; the blip itself
                // stays until End.
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~You've located the abandoned vehicle. Press ~b~Y~y~ to check it.", 5000);
            }

            if (_onScene && !_checked && CalloutHelpers.IsPlayerNear(_vehicle.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to inspect the vehicle.");
                // The key is read only within 4 units and on foot, so pressing Y from inside a car
                // does nothing.
                if (Game.IsKeyDown(System.Windows.Forms.Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _checked = true;
                    Game.DisplaySubtitle("~y~Inspecting vehicle and running plates...", 3000);
                    // GameFiber.Wait pauses the fiber that runs Process, so the timeout and
                    // existence checks are not re-run during the roughly 8.5 seconds of scripted
                    // messages.
                    GameFiber.Wait(4000);

                    switch (_scenario)
                    {
                        case 0: // Hit and run / accident
                            Game.DisplaySubtitle("~y~Vehicle has heavy damage consistent with an accident. No occupants.", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~g~Hit and run likely. Plates come back clean. Calling tow. Code 4.", 4000);
                            break;

                        case 1: // Stolen vehicle
                            // The stolen case leaves the spawned car undamaged; only the text
                            // tells it apart.
                            Game.DisplaySubtitle("~r~Plates come back as STOLEN! Flagging vehicle for evidence collection.", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                                "~r~Stolen Vehicle", "~y~Warrant Hit",
                                "Vehicle confirmed stolen. Crime scene unit notified.");
                            Game.DisplaySubtitle("~g~Vehicle flagged and secured. Detectives notified. Code 4.", 4000);
                            break;

                        case 2: // Just broke down
                            Game.DisplaySubtitle("~g~Vehicle appears to have broken down. Engine is dead. No signs of foul play.", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~g~Calling for a tow truck. Code 4.", 3000);
                            break;
                    }

                    // Set before End, so any later tick stops at the guard and completion is
                    // counted only once.
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Abandoned Vehicle");
                    End();
                }
            }
        }

        public override void End()
        {
            // Both failure branches and the success path end here, so this cleanup covers every
            // exit.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss rather than delete leaves the car in the world for the game to remove later.
            if (_vehicle != null && _vehicle.Exists()) _vehicle.Dismiss();
            base.End();
        }
    }
}
