/*
 * Runs one bar-fight callout from offer to close. When accepted, it spawns a victim, a suspect and
 * a witness around a commercial spawn point, routes the player there, and records the start for a
 * five-minute timeout. Each tick, Process makes the player speak to the witness, then the victim,
 * then the suspect, in that order. The pre-rolled suspect reaction then decides how the scene
 * closes: through the player's own handling (reactions 0 to 2) or through a pursuit or a fight (3
 * and 4). Every exit records statistics and history and then calls End, which removes the blip and
 * dismisses the spawned peds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;
using Rage.Native;

namespace WeldaNia.Callouts
{
    /// <summary>
    /// LSPDFR lists the callout under this name and offers it at medium probability.
    /// </summary>
    [CalloutInfo("[OC] Disturbance At Bar", CalloutProbability.Medium)]
    public class DisturbanceAtBar : Callout
    {
        /// <summary>
        /// Centre of the scene, picked before the offer; it places the blip, drives the distance
        /// checks and is the base for all three ped spawns.
        /// </summary>
        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Ped _victim;
        private Ped _witness;
        private Blip _blip;
        /// <summary>
        /// Set on acceptance and cleared in End; Process does nothing while it is false.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// UTC time of acceptance, used for the 300-second timeout.
        /// </summary>
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set only by reactions 0 to 2; from then on Process only watches for the player leaving,
        /// an arrest or the suspect's death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// Holds only peds that existed right after creation, so End dismisses nothing that failed
        /// to spawn.
        /// </summary>
        private List<Ped> _allPeds = new List<Ped>();
        /// <summary>
        /// These three flags keep the talk order fixed, because each interaction block requires the
        /// flag before it.
        /// </summary>
        private bool _spokeToWitness;
        private bool _spokeToVictim;
        private bool _spokeToSuspect;
        /// <summary>
        /// Rolled once on acceptance; it picks the branch in HandleSuspectReaction and decides
        /// whether the last block of Process watches the suspect.
        /// </summary>
        private int _suspectReaction;

        private const string CalloutName = "[OC] Disturbance At Bar";

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here stops LSPDFR from offering the callout at all.
            if (!Main.IsEnabled(CalloutName)) return false;
            _spawnPoint = CalloutHelpers.GetCommercialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30.0f);
            // LSPDFR does not offer the callout while the player is within 50 units of the point.
            AddMinimumDistanceCheck(50.0f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_ASSAULT IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            _suspectReaction = CalloutHelpers.GetSuspectReaction();

            // One random base heading turns the three peds relative to each other, e.g. 100 gives
            // victim 100, suspect 190 and witness 145.
            float heading = MathHelper.GetRandomSingle(0f, 360f);

            Vector3 victimSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _victim = new Ped(CalloutHelpers.GetRandomMaleModel(), victimSpawn, heading);
            // Setup runs only if the ped really spawned, so a failed spawn leaves that role unset.
            if (_victim != null && _victim.Exists()) {
                _victim.IsPersistent = true;
                _victim.BlockPermanentEvents = true;
                // StayInEndFrame holds the victim in the animation's last pose instead of letting
                // it return to idle.
                _victim.Tasks.PlayAnimation(new AnimationDictionary("random@drunk_driver_1"), "yourewasted", 4.0f, AnimationFlags.StayInEndFrame);
                _allPeds.Add(_victim);
            }

            // The suspect's spawn is offset up to 3 units from the scene (the witness's up to 5)
            // before being passed through GetSafePedSpawnPoint.
            Vector3 suspectSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(3f));
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), suspectSpawn, heading + 90f);
            if (_suspect != null && _suspect.Exists()) {
                _suspect.IsPersistent = true;
                _suspect.BlockPermanentEvents = true;
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_suspect, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
                _allPeds.Add(_suspect);
            }

            Vector3 witnessSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(5f));
            _witness = new Ped(CalloutHelpers.GetRandomFemaleModel(), witnessSpawn, heading + 45f);
            if (_witness != null && _witness.Exists()) {
                _witness.IsPersistent = true;
                _witness.BlockPermanentEvents = true;
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_witness, "WORLD_HUMAN_STAND_MOBILE", 0, true);
                _allPeds.Add(_witness);
            }

            // A 30-unit, half-transparent red area blip with a GPS route; the route is turned off
            // once the player is on scene.
            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Red, Alpha = 0.5f };
            if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~r~Disturbance At Bar",
                "Fight outside a bar. One person is on the ground. Multiple subjects involved. Respond Code " + Main.ResponseCode + ".");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        /// <summary>
        /// LSPDFR calls this every tick. The checks run in a fixed order: timeout, suspect missing,
        /// the waiting phase, arrival, then the three talks, then the pursuit or fight watch. Each
        /// End call is followed by return, so nothing runs after the callout closes.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;

            // The timeout applies only until the witness has been spoken to; once that talk
            // starts, the callout can no longer time out.
            if (!_spokeToWitness && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300) {
                Game.DisplaySubtitle("~y~Subjects dispersed. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End(); return;
            }

            // If the suspect is gone after being confronted, the callout counts as completed;
            // before that, the tick simply stops here.
            if (_suspect == null || !_suspect.Exists()) {
                if (_spokeToSuspect) {
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Gone");
                    End(); return;
                }
                return;
            }

            // Only reactions 0 to 2 reach this phase, and it returns on every tick, so the talk
            // blocks below never run again.
            if (_waitingForPlayer) {
                // Moving more than 200 units away counts as handling the scene and closes the
                // callout as completed.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f)) {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End(); return;
                }
                if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect)) {
                    Game.DisplaySubtitle("~g~Suspect arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End(); return;
                }
                if (_suspect != null && _suspect.Exists() && _suspect.IsDead) {
                    Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                    End(); return;
                }
                return;
            }

            // When arriving on scene
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f)) {
                // The flag makes the arrival message and route removal happen once, on the first
                // tick within 25 units.
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Fight scene outside a bar. One person is down. Talk to the ~b~witness~y~ first (press ~b~Y~y~).", 6000);
            }

            // Interact with witness
            if (_onScene && !_spokeToWitness && _witness != null && _witness.Exists() && CalloutHelpers.IsPlayerNear(_witness.Position, 4f)) {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to the witness.");
                // The key press counts only while the player is on foot and within 4 units. The
                // GameFiber.Wait calls hold up this whole Process tick for about 11 seconds while
                // the lines show.
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot()) {
                    _spokeToWitness = true;
                    // Clearing the scenario task lets the witness turn to face the player.
                    _witness.Tasks.Clear();
                    _witness.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~p~Witness: ~w~I saw the whole thing! That guy in the shirt just punched him for no reason! The victim didn't do anything!", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~p~Witness: ~w~They were arguing about something and then he just swung on him. Dropped him right there.", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~y~Talk to the ~r~victim~y~ on the ground (press ~b~Y~y~ near them).", 4000);
                }
            }

            // Interact with victim
            if (_onScene && _spokeToWitness && !_spokeToVictim && _victim != null && _victim.Exists() && CalloutHelpers.IsPlayerNear(_victim.Position, 4f)) {
                Game.DisplayHelp("Press ~b~Y~w~ to check on the victim.");
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot()) {
                    // Setting the flag before the dialogue keeps the block from starting again on
                    // a later tick.
                    _spokeToVictim = true;
                    Game.DisplaySubtitle("~b~Victim: ~w~*groaning* He just attacked me man... I didn't do anything! We were just talking and he snapped!", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~Victim: ~w~I think my jaw is broken... please just arrest that psycho.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~y~Now talk to the ~r~suspect~y~ (press ~b~Y~y~ near them).", 4000);
                }
            }

            // Interact with suspect
            if (_onScene && _spokeToVictim && !_spokeToSuspect && _suspect != null && _suspect.Exists() && CalloutHelpers.IsPlayerNear(_suspect.Position, 4f)) {
                Game.DisplayHelp("Press ~b~Y~w~ to confront the suspect.");
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot()) {
                    // The same ordering rule applies here: the flag is set before the waits, then
                    // HandleSuspectReaction runs inside this tick after the opening line.
                    _spokeToSuspect = true;
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Police. I need to talk to you about what happened here.", 3500);
                    GameFiber.Wait(4000);
                    HandleSuspectReaction();
                }
            }

            // Monitor non-talk resolution
            if (_spokeToSuspect && !_waitingForPlayer) {
                // Reactions 3 and 4 never set _waitingForPlayer, so this block is their only way
                // to end the callout, by arrest or by the suspect's death.
                if (_suspectReaction == 3 || _suspectReaction == 4) {
                    if (_suspect != null && _suspect.Exists()) {
                        if (Functions.IsPedArrested(_suspect)) {
                            Game.DisplaySubtitle("~g~Suspect arrested. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Arrest");
                            End(); return;
                        }
                        if (_suspect.IsDead) {
                            Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                            End(); return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the dialogue for the rolled reaction and sets up what follows. Values 0 to 2 end
        /// in an idle scenario and the waiting phase, and 2 adds an exchange and an angry idle.
        /// Value 3 starts a pursuit, and 4 arms the suspect and makes them attack. Values outside 0
        /// to 4 match no case and leave the flags as they are.
        /// </summary>
        private void HandleSuspectReaction()
        {
            switch (_suspectReaction) {
                case 0:
                    Game.DisplaySubtitle("~b~Suspect: ~w~I'm sorry officer, I lost my temper. He was talking trash about my girl and I snapped. I'll go quietly.", 5000);
                    GameFiber.Wait(5500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true; break;
                case 1:
                    Game.DisplaySubtitle("~b~Suspect: ~w~Look, he started it! He was in my face! But fine... whatever you say officer. I didn't mean to hurt him that bad.", 5000);
                    GameFiber.Wait(5500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true; break;
                case 2:
                    Game.DisplaySubtitle("~r~Suspect: ~w~He had it coming! You should be arresting HIM! I'm not apologizing for defending myself!", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~Sir, multiple witnesses say you threw the first punch. Calm down.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~r~Suspect: ~w~Whatever man... I'm not going anywhere though.", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true; break;
                case 3:
                    Game.DisplaySubtitle("~r~Suspect: ~w~No way, I'm not getting arrested for this!", 3000);
                    GameFiber.Wait(3000);
                    Game.DisplaySubtitle("~r~Suspect is running away!", 3000);
                    if (_suspect != null && _suspect.Exists()) {
                        // Lifting the block lets the suspect react to world events again during
                        // the pursuit or fight, instead of keeping only scripted tasks.
                        _suspect.BlockPermanentEvents = false;
                        var pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _suspect);
                        // The pursuit is made active for the player, so LSPDFR's pursuit handling
                        // takes over; Process only watches for arrest or death.
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;
                case 4:
                    Game.DisplaySubtitle("~r~Suspect: ~w~I'll kill him! And you too if you try to stop me!", 3000);
                    GameFiber.Wait(2500);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists()) {
                        _suspect.BlockPermanentEvents = false;
                        // Roll(50) picks between the knife and the bottle; the weapon is given
                        // with 1 round and equipped at once before the fight task starts.
                        _suspect.Inventory.GiveNewWeapon(CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_BOTTLE", 1, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        /// <summary>
        /// Called from every exit in Process and by LSPDFR. It clears both flags first so a late
        /// tick of Process returns at once.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            _waitingForPlayer = false;
            // Resets the shared active-callout name that other code reads.
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismissing releases each spawned ped back to the game instead of deleting it, so
            // they may stay in the world for a while.
            foreach (var ped in _allPeds) {
                if (ped != null && ped.Exists()) ped.Dismiss();
            }
            base.End();
        }
    }
}
