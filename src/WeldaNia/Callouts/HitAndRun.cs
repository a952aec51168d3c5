/*
 * Runs a hit-and-run callout: the player reaches a struck pedestrian, questions a witness, then
 * chases the driver. OnCalloutAccepted spawns the victim, the witness, and a suspect who is
 * already driving away about 100 units off. Process, run each tick, handles the timeout, the
 * arrival, the witness talk that starts the pursuit, and arrest or loss of the suspect. _pursuit
 * is the flag that links the talk step to the end checks, and End releases all spawned blips and
 * entities.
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
    [CalloutInfo("[OC] Hit And Run", CalloutProbability.Medium)]
    public class HitAndRun : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _victim;
        private Ped _witness;
        private Ped _suspect;
        private Vehicle _suspectVehicle;
        private Blip _blip;
        private Blip _suspectBlip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        /// <summary>
        /// Set once the witness has been questioned; it turns on the checks for a lost, dead or
        /// arrested suspect.
        /// </summary>
        private bool _pursuit;
        private bool _isActive;
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Disabled callouts are never offered; the offer also needs the player to be at least
            // 50 units away.
            if (!Main.IsEnabled("[OC] Hit And Run")) return false;
            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Hit And Run";
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_RECKLESS_DRIVER IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Hit And Run");
            Main.TrackCalloutStarted("[OC] Hit And Run");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            Vector3 victimSafe = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _victim = new Ped(CalloutHelpers.GetRandomFemaleModel(), victimSafe, 0f);
            if (_victim != null && _victim.Exists())
            {
                _victim.IsPersistent = true;
                _victim.BlockPermanentEvents = true;
                // The victim holds the last frame of the dead animation, so it lies on the ground
                // without being killed.
                _victim.Tasks.PlayAnimation("dead", "dead_a", 4.0f, AnimationFlags.StayInEndFrame);
            }

            // The witness is placed near a random point within 3 units of the scene, so it stands
            // close to the victim.
            Vector3 witSafe = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(3f));
            _witness = new Ped(CalloutHelpers.GetRandomMaleModel(), witSafe, 0f);
            if (_witness != null && _witness.Exists())
            {
                _witness.IsPersistent = true;
                _witness.BlockPermanentEvents = true;
            }

            // The getaway car spawns near a random point within 100 units, facing the heading that
            // GetHeadingForVehicleAt returns for that spot.
            Vector3 suspectPos = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint.Around(100f));
            _suspectVehicle = new Vehicle("FUGITIVE", suspectPos, CalloutHelpers.GetHeadingForVehicleAt(suspectPos));
            if (_suspectVehicle != null && _suspectVehicle.Exists())
            {
                _suspectVehicle.IsPersistent = true;
            }

            // The suspect is made at the origin and then warped into the driver seat (index -1).
            // This only happens when both the ped and the vehicle exist.
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), Vector3.Zero, 0f);
            if (_suspect != null && _suspect.Exists() && _suspectVehicle != null && _suspectVehicle.Exists())
            {
                _suspect.WarpIntoVehicle(_suspectVehicle, -1);
                _suspect.IsPersistent = true;
                // Unlike the victim and the witness, the suspect is left free to react to world
                // events while driving.
                _suspect.BlockPermanentEvents = false;
                _suspect.Tasks.CruiseWithVehicle(_suspectVehicle, 20f, (VehicleDrivingFlags)183);
            }

            // A translucent 30-unit area blip marks the scene instead of a single entity.
            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Red, Alpha = 0.5f };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Hit And Run",
                "Pedestrian struck, suspect vehicle fled. Witness on scene.");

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

            // The 300-second limit runs only until the witness is questioned, and reaching it
            // counts as a failure.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Suspect vehicle has fled the area. Unable to locate. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Hit And Run");
                End();
                return;
            }

            if (_pursuit)
            {
                // During the pursuit, a suspect who is dead or no longer exists ends the call as
                // failed; the subtitle tells these two cases apart.
                if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
                {
                    _resolved = true;
                    if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                        Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 4000);
                    else
                        Game.DisplaySubtitle("~y~Lost visual on suspect vehicle. Code 4.", 4000);
                    Statistics.RecordFailed("[OC] Hit And Run");
                    End();
                    return;
                }
            }

            // Arrival is measured against the scene point at 20 units, and the route to the area
            // blip is switched off there.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~r~Victim on the ground. Witness nearby. Press ~b~Y~y~ to talk to witness.", 5000);
            }

            if (_onScene && !_spoke && _witness != null && _witness.Exists() &&
                CalloutHelpers.IsPlayerNear(_witness.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to witness.");
                // The witness talk needs the player on foot within 4 units. _spoke is set first so
                // the talk runs only once.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    Game.DisplaySubtitle("~b~Witness: ~w~It was a dark sedan! They blew through the crosswalk and kept going!", 5000);
                    // This wait pauses the fiber until the witness line has been shown.
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~y~Suspect vehicle located on GPS. Pursue!", 4000);

                    if (_suspectVehicle != null && _suspectVehicle.Exists())
                    {
                        _suspectBlip = new Blip(_suspectVehicle) { Color = Color.Red };
                        _suspectBlip.IsRouteEnabled = true;
                    }

                    if (_suspect != null && _suspect.Exists())
                    {
                        // The pursuit is handed to LSPDFR and made active for the player; the red
                        // vehicle blip with its route guides the player to the car.
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }

                    _pursuit = true;
                }
            }

            // An arrest is only counted once the pursuit step has started.
            if (_pursuit && _suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
            {
                _resolved = true;
                Game.DisplaySubtitle("~g~Hit and run suspect in custody. Code 4.", 4000);
                Statistics.RecordCompleted("[OC] Hit And Run");
                End();
            }
        }

        /// <summary>
        /// Releases both blips and dismisses the victim, the witness, the suspect and the vehicle,
        /// leaving them to the game's own cleanup.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            CalloutHelpers.CleanupBlip(_suspectBlip);
            if (_victim != null && _victim.Exists()) _victim.Dismiss();
            if (_witness != null && _witness.Exists()) _witness.Dismiss();
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            if (_suspectVehicle != null && _suspectVehicle.Exists()) _suspectVehicle.Dismiss();
            base.End();
        }
    }
}
