/*
 * Runs a vandalism callout in which a suspect, idling near a spray-can prop, reacts to the player
 * in one of several ways once confronted. OnBeforeCalloutDisplayed picks an urban location and
 * announces it. OnCalloutAccepted spawns the suspect, the prop and a route blip, and rolls the
 * reaction number into _scenario. Process then runs each tick and moves through timeout, arrival,
 * confrontation and resolution checks, all steered by the shared boolean flags.
 * HandleSuspectReaction plays out the rolled reaction, and each outcome in Process ends through
 * End, which releases the suspect, deletes the prop and clears the blip.
 */
using System;
using System.Drawing;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;

namespace WeldaNia.Callouts
{
    /// <summary>
    /// Registers the callout with LSPDFR under this display name at medium probability.
    /// </summary>
    [CalloutInfo("[OC] Vandalism", CalloutProbability.Medium)]
    public class Vandalism: Callout
    {
        /// <summary>
        /// Centre of the scene: used for the blips, the 20 m arrival check and the 200 m leaving
        /// check.
        /// </summary>
        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Blip _blip;
        /// <summary>
        /// A spawned object rather than a ped, so End deletes it instead of dismissing it.
        /// </summary>
        private Rage.Object _sprayCanProp;
        /// <summary>
        /// Cleared by End, so later Process ticks return at once.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Start time in UTC, used only for the 300-second timeout before the confrontation.
        /// </summary>
        private DateTime _calloutStartTime;
        /// <summary>
        /// Set once the player comes within 20 m; decides whether a vanished suspect counts as
        /// completed or failed.
        /// </summary>
        private bool _onScene;
        /// <summary>
        /// Set by the calm reactions (0–2); Process then only watches for the player leaving, an
        /// arrest or a death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// Set when the player presses Y to confront; from then on the timeout no longer applies.
        /// </summary>
        private bool _spoke;
        /// <summary>
        /// Reaction roll; HandleSuspectReaction handles values 0 to 4.
        /// </summary>
        private int _scenario;
        /// <summary>
        /// One string serves as the enable key, the displayed message and the statistics and
        /// history key.
        /// </summary>
        private const string CalloutName = "[OC] Vandalism";

        public override bool OnBeforeCalloutDisplayed()
        {
            // A disabled callout returns false, so it is never offered.
            if (!Main.IsEnabled(CalloutName)) return false;
            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // LSPDFR will not offer the callout if the player is already within 50 m of the spot.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_CRIMINAL_DAMAGE IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // Rolled at acceptance, so the reaction is fixed before the player arrives.
            _scenario = CalloutHelpers.GetSuspectReaction();

            Vector3 suspectSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), suspectSpawn, 0f);
            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                _suspect.BlockPermanentEvents = true;
                // The suspect smokes in place until confronted; BlockPermanentEvents keeps it from
                // reacting to world events until reaction 3 or 4 clears it.
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_suspect, "WORLD_HUMAN_SMOKING", 0, true);
            }

            // Dropped at a random point about 1 m from the suspect as evidence.
            _sprayCanProp = CalloutHelpers.SpawnEvidenceProp("prop_cs_spray_can", suspectSpawn.Around(1f));

            // The 30 m radius matches the area blip shown before acceptance.
            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Yellow, Alpha = 0.5f };
            if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Vandalism", "Reports of property damage / graffiti in progress.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;

            // For example, if the player accepts and has not pressed Y within 5 minutes, the
            // callout fails as timed out.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Suspect has fled the area. Unable to locate. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // If the suspect is gone or dead, the result depends on _onScene: completed as
            // "Suspect Down" if the player had arrived, otherwise failed.
            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
            {
                if (_onScene) { Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Suspect Down"); }
                else { Statistics.RecordFailed(CalloutName); Main.RecordCalloutHistory(CalloutName, "Failed"); }
                End();
                return;
            }

            if (_waitingForPlayer)
            {
                // After a calm reaction, moving more than 200 m from the scene closes the callout
                // as completed, whatever the player did with the suspect.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }
                if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
                {
                    Game.DisplaySubtitle("~g~Vandalism suspect arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }
                if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                {
                    Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                    End();
                    return;
                }
                // The player handles the compliant suspect with their own tools; nothing else in
                // Process runs while waiting.
                return; // Wait passively — player decides
            }

            // Fires only once, because _onScene stays true afterwards.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                Main.TrackOnScene();
                // The route is switched off on arrival; the area blip stays until End.
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Suspect spotted near graffiti on the wall. Spray can on the ground. Press ~b~Y~y~ to confront.", 5000);
            }

            if (_onScene && !_spoke && _suspect != null && _suspect.Exists() && CalloutHelpers.IsPlayerNear(_suspect.Position, 5f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to confront the vandal.");
                // The confrontation starts only when Y is pressed while the player is on foot and
                // within 5 m.
                if (Game.IsKeyDown(System.Windows.Forms.Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _spoke = true;
                    // Clears the smoking scenario so the suspect can turn to face the player.
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Police. Don't move. That spray can yours?", 3500);
                    // Pauses the current fiber so the line can be read before the suspect answers.
                    GameFiber.Wait(4000);
                    HandleSuspectReaction();
                }
            }

            // Flee or fight: watch for arrest or death
            if (_spoke && !_waitingForPlayer)
            {
                // Only flee (3) and fight (4) reach this point, since the other reactions set
                // _waitingForPlayer.
                if (_scenario == 3 || _scenario == 4)
                {
                    if (_suspect != null && _suspect.Exists())
                    {
                        if (Functions.IsPedArrested(_suspect)) { Game.DisplaySubtitle("~g~Vandalism suspect apprehended. Code 4.", 3000); Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Arrest"); End(); return; }
                        if (_suspect.IsDead) { Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000); Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Suspect Down"); End(); return; }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the rolled reaction. Reactions 0–2 speak, switch the suspect to an idle scenario
        /// and hand control to the player. Reaction 3 starts a pursuit and reaction 4 arms the
        /// suspect to fight, after which Process watches for arrest or death.
        /// </summary>
        private void HandleSuspectReaction()
        {
            switch (_scenario)
            {
                case 0:
                    Game.DisplaySubtitle("~b~Suspect: ~w~Okay, okay! I'm sorry. It was a dare, I'm so stupid...", 4000);
                    GameFiber.Wait(4500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;
                case 1:
                    Game.DisplaySubtitle("~b~Suspect: ~w~Please don't tell my parents... I'll clean it up, I swear!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~The damage is already done. I need your ID.", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;
                case 2:
                    Game.DisplaySubtitle("~r~Suspect: ~w~It's called ART, man! You wouldn't understand!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~It's called criminal damage. Hands behind your back.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Suspect: ~w~...this is such BS.", 3000);
                    GameFiber.Wait(3500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;
                // Permanent events are unblocked so the ped can respond to the LSPDFR pursuit.
                case 3:
                    Game.DisplaySubtitle("~r~Suspect drops the can and takes off running!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        LHandle p = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(p, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(p, true);
                    }
                    break;
                case 4:
                    Game.DisplaySubtitle("~r~Suspect: ~w~I'm not going to jail!", 2000);
                    GameFiber.Wait(2000);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        // Roll(50) chooses a knife or a pistol with 100 rounds, equipped at once.
                        _suspect.Inventory.GiveNewWeapon(CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        /// <summary>
        /// Resets the flags so Process stops, clears the shared active-callout name, then releases
        /// the callout's entities before handing over to the base class.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            if (_sprayCanProp != null && _sprayCanProp.Exists()) _sprayCanProp.Delete();
            base.End();
        }
    }
}
