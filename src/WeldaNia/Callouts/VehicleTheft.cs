/*
 * Runs a vehicle-theft callout: a victim waits at an urban location while a suspect drives a
 * stolen ORACLE that spawns near the scene and cruises with traffic from acceptance onward. The
 * player arrives within 15 m and speaks to the victim on foot within 4 m by pressing Y. That puts
 * a red blip on the car and starts an LSPDFR pursuit for the suspect. Process then watches for
 * arrest, death or loss of the suspect, with a 300-second timeout until the victim has been spoken
 * to. End dismisses the three entities and clears both blips.
 */
using System;
using System.Drawing;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Vehicle Theft", CalloutProbability.Medium)]
    public class VehicleTheft: Callout
    {
        private Vector3 _spawnPoint;
        /// <summary>
        /// Spawned with the suspect already driving it; the red blip follows it once the chase
        /// begins.
        /// </summary>
        private Vehicle _stolenVehicle;
        private Ped _suspect;
        private Ped _victim;
        private Blip _blip;
        /// <summary>
        /// Created only after the victim talks, so it may still be null when End runs.
        /// </summary>
        private Blip _suspectBlip;
        private bool _onScene;
        private bool _spoke;
        /// <summary>
        /// Set before End on arrest or loss, so any later tick returns at once.
        /// </summary>
        private bool _resolved;
        /// <summary>
        /// Set after the pursuit is created; it turns on the arrest check and the suspect-gone
        /// check.
        /// </summary>
        private bool _chaseStarted;
        private bool _isActive;
        private DateTime _calloutStartTime;
        public override bool OnBeforeCalloutDisplayed()
        {
            // The callout name is repeated as a literal here and in every statistics call, so all
            // copies must match.
            if (!Main.IsEnabled("[OC] Vehicle Theft")) return false;
            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Vehicle Theft";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_GRAND_THEFT_AUTO IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Vehicle Theft");
            Main.TrackCalloutStarted("[OC] Vehicle Theft");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            Vector3 victimSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _victim = new Ped(CalloutHelpers.GetRandomFemaleModel(), victimSpawn, 0f);
            if (_victim != null && _victim.Exists())
            {
                _victim.IsPersistent = true;
                _victim.BlockPermanentEvents = true;
            }

            // The vehicle point is taken from a random spot about 80 m from the scene, so the car
            // starts away from the victim.
            Vector3 vehicleSpawn = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint.Around(80f));
            _stolenVehicle = new Vehicle("ORACLE", vehicleSpawn, CalloutHelpers.GetHeadingForVehicleAt(vehicleSpawn));
            if (_stolenVehicle != null && _stolenVehicle.Exists()) _stolenVehicle.IsPersistent = true;

            // The suspect is created at the origin and then warped into the driver seat (-1).
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), Vector3.Zero, 0f);
            if (_suspect != null && _suspect.Exists() && _stolenVehicle != null && _stolenVehicle.Exists())
            {
                _suspect.WarpIntoVehicle(_stolenVehicle, -1);
                _suspect.IsPersistent = true;
                // Unlike the victim, the suspect reacts to world events normally, like ordinary
                // traffic.
                _suspect.BlockPermanentEvents = false;
                // Cruises at 15 with traffic-following flags, so it drives calmly away until the
                // pursuit starts.
                _suspect.Tasks.CruiseWithVehicle(_stolenVehicle, 15f,
                    VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToCrossingPedestrians |
                    VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds |
                    VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.RespectIntersections);
            }

            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Orange, Alpha = 0.5f };
            _blip.IsRouteEnabled = true;
            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Vehicle Theft",
                "Citizen reports vehicle just stolen. Victim on scene.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;

            // The timeout applies only before the victim is spoken to; once _spoke is set, the
            // chase has no time limit.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Suspect vehicle has fled the area. Unable to locate. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Vehicle Theft");
                End();
                return;
            }

            // Check if chasing and resolved
            if (_chaseStarted)
            {
                // During a chase, a dead suspect counts as completed, while a suspect that no
                // longer exists counts as failed ("lost visual").
                if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
                {
                    _resolved = true;
                    if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                    {
                        Game.DisplaySubtitle("~r~Suspect is down. Vehicle recovered. Code 4.", 4000);
                        Statistics.RecordCompleted("[OC] Vehicle Theft");
                    }
                    else
                    {
                        Game.DisplaySubtitle("~y~Lost visual on suspect. Code 4.", 4000);
                        Statistics.RecordFailed("[OC] Vehicle Theft");
                    }
                    End();
                    return;
                }
            }

            // Player arrives at scene
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 15f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Victim is flagging you down. Press ~b~Y~y~ to speak.", 5000);
            }

            if (_onScene && !_spoke && _victim != null && _victim.Exists() && CalloutHelpers.IsPlayerNear(_victim.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to victim.");
                // IsInAnyVehicle(false) requires the player to be fully on foot before talking.
                if (Game.IsKeyDown(System.Windows.Forms.Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    Game.DisplaySubtitle("~p~Victim: ~w~Someone just took my car! A white sedan! He went that way!", 4000);
                    // Holds the fiber so the victim's line is readable before the pursuit notice.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~y~Suspect vehicle spotted on GPS. Pursue!", 4000);

                    if (_stolenVehicle != null && _stolenVehicle.Exists())
                    {
                        // The blip is attached to the vehicle, so it tracks the car as it moves.
                        _suspectBlip = new Blip(_stolenVehicle) { Color = Color.Red };
                        _suspectBlip.IsRouteEnabled = true;
                    }
                    if (_suspect != null && _suspect.Exists())
                    {
                        LHandle p = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(p, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(p, true);
                    }
                    _chaseStarted = true;
                }
            }

            // Check if suspect arrested
            if (_chaseStarted && _suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
            {
                _resolved = true;
                Game.DisplaySubtitle("~g~Suspect in custody. Vehicle recovered. Code 4.", 4000);
                Statistics.RecordCompleted("[OC] Vehicle Theft");
                End();
            }
        }

        /// <summary>
        /// Stops further processing, clears the shared active-callout name and releases every
        /// spawned entity before calling the base End.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            CalloutHelpers.CleanupBlip(_suspectBlip);
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            if (_victim != null && _victim.Exists()) _victim.Dismiss();
            if (_stolenVehicle != null && _stolenVehicle.Exists()) _stolenVehicle.Dismiss();
            base.End();
        }
    }
}
