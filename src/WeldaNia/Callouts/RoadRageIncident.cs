/*
 * An LSPD First Response callout in which two drivers argue beside their cars until the player
 * steps in. OnBeforeCalloutDisplayed picks a street point and can refuse the offer.
 * OnCalloutAccepted spawns two vehicles and two drivers, stamps the start time and rolls a
 * reaction value. Process runs every tick and moves through shared flags in order: arrival within
 * 20 units, a Y press within 5 units that plays the rolled outcome, then, for the fight or flight
 * outcomes, a wait for driver 1's arrest or death. End releases everything back to the game.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;
using WeldaNia.Utils;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Road Rage Incident", CalloutProbability.Medium)]
    public class RoadRageIncident : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _driver1, _driver2;
        private Vehicle _vehicle1, _vehicle2;
        private Blip _blip;
        /// <summary>
        /// _onScene and _spoke each flip from false to true only once; _resolved and a cleared
        /// _isActive make Process return at its top.
        /// </summary>
        private bool _onScene, _spoke, _resolved, _isActive;
        private DateTime _calloutStartTime;
        /// <summary>
        /// Chooses the switch branch in Process: 0 to 2 end peacefully, 3 starts a pursuit, 4 arms
        /// driver 1.
        /// </summary>
        private int _scenario;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here, before any setup, keeps a disabled callout from being offered
            // at all.
            if (!Main.IsEnabled("[OC] Road Rage Incident")) return false;
            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // The offer is skipped when the player is already within 50 units of the point.
            AddMinimumDistanceCheck(50.0f, _spawnPoint);
            CalloutMessage = "[OC] Road Rage Incident";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Road Rage Incident");
            Main.TrackCalloutStarted("[OC] Road Rage Incident");
            _isActive = true;
            // UTC time feeds the 300-second timeout in Process.
            _calloutStartTime = DateTime.UtcNow;
            _scenario = CalloutHelpers.GetSuspectReaction();

            // Both cars share this heading; driver 2 later gets heading + 180 so the two men face
            // each other.
            float heading = MathHelper.GetRandomSingle(0.0f, 360.0f);
            Vector3 safeSpawn = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint);
            _vehicle1 = new Vehicle("ORACLE", safeSpawn, heading);
            if (_vehicle1 != null && _vehicle1.Exists()) _vehicle1.IsPersistent = true;
            // Vehicle 2 sits 6 units along vehicle 1's forward vector, or along the unit front
            // vector if vehicle 1 failed to spawn.
            Vector3 v2Spawn = safeSpawn + (_vehicle1 != null && _vehicle1.Exists() ? _vehicle1.ForwardVector : Vector3.RelativeFront) * 6f;
            _vehicle2 = new Vehicle("TAILGATER", v2Spawn, heading);
            if (_vehicle2 != null && _vehicle2.Exists()) _vehicle2.IsPersistent = true;

            // Each driver starts within 2 units of his own car, moved through
            // GetSafePedSpawnPoint.
            Vector3 p1Spawn = CalloutHelpers.GetSafePedSpawnPoint(safeSpawn.Around(2f));
            _driver1 = new Ped(CalloutHelpers.GetRandomMaleModel(), p1Spawn, heading);
            // Blocking permanent events keeps the drivers on their scripted tasks instead of
            // reacting to the world; cases 3 and 4 lift it for driver 1.
            if (_driver1 != null && _driver1.Exists()) { _driver1.IsPersistent = true; _driver1.BlockPermanentEvents = true; }
            Vector3 p2Spawn = CalloutHelpers.GetSafePedSpawnPoint(v2Spawn.Around(2f));
            _driver2 = new Ped(CalloutHelpers.GetRandomMaleModel(), p2Spawn, heading + 180f);
            if (_driver2 != null && _driver2.Exists()) { _driver2.IsPersistent = true; _driver2.BlockPermanentEvents = true; }

            // The impatient-standing scenario loops in place until the intervention clears both
            // task lists.
            NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_driver1, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
            NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_driver2, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);

            // The blip follows driver 1; its route is switched off once the player arrives.
            _blip = new Blip(_driver1) { Color = Color.Orange };
            _blip.IsRouteEnabled = true;
            CalloutHelpers.DisplayNotification("~b~Dispatch", "~o~Road Rage Incident", "Two drivers involved in a road rage altercation. Respond and de-escalate.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;
            // The timeout only applies before the player intervenes: after 300 seconds with no Y
            // press the callout counts as failed.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300) { Game.DisplaySubtitle("~y~Subjects left the area. Code 4.", 4000); Statistics.RecordFailed("[OC] Road Rage Incident"); End(); return; }
            // Ending needs both drivers to be missing or dead; losing just one does not stop the
            // callout.
            if ((_driver1 == null || !_driver1.Exists() || _driver1.IsDead) && (_driver2 == null || !_driver2.Exists() || _driver2.IsDead)) { Statistics.RecordFailed("[OC] Road Rage Incident"); End(); return; }

            // Arrival is judged from driver 1's position only.
            if (!_onScene && _driver1 != null && _driver1.Exists() && CalloutHelpers.IsPlayerNear(_driver1.Position, 20))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Two drivers are arguing in the road. Press ~b~Y~y~ to intervene.", 5000);
            }

            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_driver1.Position, 5))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to intervene.");
                // The key is read each tick, and the player must be on foot for it to count.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    _driver1.Tasks.Clear();
                    if (_driver2 != null && _driver2.Exists()) _driver2.Tasks.Clear();
                    _driver1.Face(Game.LocalPlayer.Character);
                    if (_driver2 != null && _driver2.Exists()) _driver2.Face(Game.LocalPlayer.Character);

                    // GameFiber.Wait pauses this fiber, so one Process call plays a whole
                    // dialogue; case 0 waits 4000 + 4000 + 5000 ms, about 13 seconds, before End.
                    switch (_scenario)
                    {
                        case 0:
                            Game.DisplaySubtitle("~b~Driver 1: ~w~Fine, fine... it's not worth it. I'm leaving.", 3500);
                            GameFiber.Wait(4000);
                            Game.DisplaySubtitle("~b~Driver 2: ~w~Yeah, whatever man. Sorry officer.", 3500);
                            GameFiber.Wait(4000);
                            // Seat index -1 is the driver's seat.
                            _driver1.Tasks.EnterVehicle(_vehicle1, -1);
                            if (_driver2 != null && _driver2.Exists()) _driver2.Tasks.EnterVehicle(_vehicle2, -1);
                            GameFiber.Wait(5000);
                            Game.DisplaySubtitle("~g~Both drivers have calmed down and are leaving. Code 4.", 4000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Road Rage Incident");
                            End();
                            break;
                        case 1:
                            Game.DisplaySubtitle("~b~Driver 1: ~w~He cut me off! But... yeah, I shouldn't have gotten out. I'll go.", 3500);
                            GameFiber.Wait(4000);
                            _driver1.Tasks.EnterVehicle(_vehicle1, -1);
                            if (_driver2 != null && _driver2.Exists()) _driver2.Tasks.EnterVehicle(_vehicle2, -1);
                            GameFiber.Wait(5000);
                            Game.DisplaySubtitle("~g~Drivers returning to vehicles. Code 4.", 4000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Road Rage Incident");
                            End();
                            break;
                        case 2:
                            Game.DisplaySubtitle("~r~Driver 1: ~w~This idiot nearly killed me! I want him arrested!", 3500);
                            GameFiber.Wait(4000);
                            Game.DisplaySubtitle("~b~You: ~w~Nobody is getting arrested for a traffic dispute. Both of you, back in your cars. NOW.", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~b~Driver 1: ~w~...fine. But he's a maniac.", 3000);
                            GameFiber.Wait(3500);
                            _driver1.Tasks.EnterVehicle(_vehicle1, -1);
                            if (_driver2 != null && _driver2.Exists()) _driver2.Tasks.EnterVehicle(_vehicle2, -1);
                            GameFiber.Wait(5000);
                            Game.DisplaySubtitle("~g~Both parties complied. Code 4.", 4000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Road Rage Incident");
                            End();
                            break;
                        case 3:
                            // Cases 3 and 4 neither resolve nor end here; the check after the
                            // switch finishes them on later ticks.
                            Game.DisplaySubtitle("~r~Driver 1: ~w~This idiot cut me off! I'm gonna—", 3500);
                            GameFiber.Wait(4000);
                            Game.DisplaySubtitle("~r~The driver throws a punch at the other driver then runs!", 3000);
                            _driver1.BlockPermanentEvents = false;
                            // The pursuit belongs to LSPD First Response, which then drives the
                            // chase of driver 1.
                            LHandle p = Functions.CreatePursuit();
                            Functions.AddPedToPursuit(p, _driver1);
                            Functions.SetPursuitIsActiveForPlayer(p, true);
                            break;
                        case 4:
                            Game.DisplaySubtitle("~r~Driver 1: ~w~I'll teach you to cut me off!", 3000);
                            GameFiber.Wait(2000);
                            Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                            _driver1.BlockPermanentEvents = false;
                            // Roll(50) picks between a knife and a pistol, given with 100 rounds
                            // and equipped at once.
                            _driver1.Inventory.GiveNewWeapon(CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                            // Driver 1 attacks the player, not the other driver.
                            _driver1.Tasks.FightAgainst(Game.LocalPlayer.Character);
                            break;
                    }
                }
            }

            // Only the pursuit and armed outcomes reach this point after the intervention; driver
            // 1's arrest or death both count as completed.
            if (_spoke && (_scenario == 3 || _scenario == 4) && !_resolved)
            {
                if (_driver1 != null && _driver1.Exists() && Functions.IsPedArrested(_driver1)) { _resolved = true; Game.DisplaySubtitle("~g~Aggressor arrested. Code 4.", 4000); Statistics.RecordCompleted("[OC] Road Rage Incident"); End(); }
                else if (_driver1 != null && _driver1.Exists() && _driver1.IsDead) { _resolved = true; Statistics.RecordCompleted("[OC] Road Rage Incident"); End(); }
            }
        }

        /// <summary>
        /// End can be reached from the timeout, the both-drivers-gone check, any peaceful case or
        /// the arrest or death check, so each entity is checked for existence before release.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            // Clearing the shared name tells Main that no callout is running.
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss ends the persistence set at spawn and hands the peds and cars back to the
            // game.
            if (_driver1 != null && _driver1.Exists()) _driver1.Dismiss();
            if (_driver2 != null && _driver2.Exists()) _driver2.Dismiss();
            if (_vehicle1 != null && _vehicle1.Exists()) _vehicle1.Dismiss();
            if (_vehicle2 != null && _vehicle2.Exists()) _vehicle2.Dismiss();
            // The base End runs last, after the local cleanup.
            base.End();
        }
    }
}
