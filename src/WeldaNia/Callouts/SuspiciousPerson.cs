/*
 * Runs a suspicious-person call. Acceptance spawns a male ped idling at a safe point near an urban
 * spawn, tags it with an orange route blip and takes a reaction scenario from a helper. Process
 * works as a per-tick state machine: timeout, existence and death checks come first. Then, once
 * the player is within 20 m and later within 4 m on foot, a Y press starts the questioning.
 * HandleSuspectReaction plays the scripted exchange. It either hands control to the player
 * (scenarios 0 to 2, which set _waitingForPlayer) or starts a pursuit or a fight (3 and 4), after
 * which Process waits for an arrest or death. Each outcome records statistics and history and
 * finishes through End.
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
    [CalloutInfo("[OC] Suspicious Person", CalloutProbability.Low)]
    public class SuspiciousPerson : Callout
    {
        /// <summary>
        /// One name serves the enable check, the call message and every statistics and history
        /// record, so they stay keyed alike.
        /// </summary>
        private const string CalloutName = "[OC] Suspicious Person";

        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Blip _blip;
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set by scenarios 0 to 2 after the ID check. From then on Process only watches for the
        /// player leaving, an arrest or death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// Set when questioning starts. It switches off the timeout and turns a vanished suspect
        /// into a completed call.
        /// </summary>
        private bool _spoke;
        /// <summary>
        /// Reaction scenario, matched against cases 0 to 4 in HandleSuspectReaction.
        /// </summary>
        private int _scenario;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled(CalloutName))
                return false;

            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();

            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);

            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            _scenario = CalloutHelpers.GetSuspectReaction();

            // The ped stands at a helper-chosen point near _spawnPoint, not on it. Proximity
            // checks follow the ped, but the 200 m leave check uses _spawnPoint.
            Vector3 safe = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), safe, 0f);
            // Setup and blip are guarded because no ped may exist. In that case no blip is made,
            // and Process simply runs into the timeout.
            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                // Keeps the ped on its idle scenario instead of reacting to the world, until
                // scenario 3 or 4 lifts it.
                _suspect.BlockPermanentEvents = true;
                Rage.Native.NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_suspect, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
            }

            _blip = (_suspect != null && _suspect.Exists()) ? new Blip(_suspect) { Color = Color.Orange } : null;
            if (_blip != null && _blip.Exists()) { _blip.IsRouteEnabled = true; }

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Suspicious Person",
                "Reports of someone looking into vehicles / casing homes. Investigate.");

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

            // The timeout applies only before contact. If the player needs 301 s to reach and
            // question the subject, the call fails as "Timed Out". Once questioning has begun
            // there is no time limit.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Subject has left the area. Unable to locate. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // Before contact a missing suspect is ignored until the timeout above. After contact
            // it counts as completed with "Subject Gone".
            if (_suspect == null || !_suspect.Exists())
            {
                if (_spoke) { Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Subject Gone"); End(); }
                return;
            }

            // Death at any stage, even before contact, is recorded as completed rather than
            // failed.
            if (_suspect.IsDead)
            {
                Game.DisplaySubtitle("~r~Subject is down. Code 4.", 4000);
                Statistics.RecordCompleted(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Subject Down");
                End();
                return;
            }

            // Waiting phase for scenarios 0 to 2: the player chooses how to proceed, and the call
            // closes on the first of the events below.
            if (_waitingForPlayer)
            {
                // Distance is measured from the original spawn point, not the ped. A player 250 m
                // from the spawn ends the call as "Completed".
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }

                if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
                {
                    Game.DisplaySubtitle("~g~Subject detained. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Detained");
                    End();
                    return;
                }
                if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                {
                    Game.DisplaySubtitle("~r~Subject is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Subject Down");
                    End();
                    return;
                }

                // Skips the arrival, contact and post-contact checks below while in this phase.
                return;
            }

            if (!_onScene)
            {
                // Arrival is tested against the ped's current position. TrackOnScene and switching
                // off the route happen only on this first transition.
                if (_suspect != null && _suspect.Exists() && CalloutHelpers.IsPlayerNear(_suspect.Position, 20f))
                {
                    _onScene = true;
                    Main.TrackOnScene();
                    if (_blip != null && _blip.Exists()) { _blip.IsRouteEnabled = false; }
                    Game.DisplaySubtitle("~y~Subject spotted. Press ~b~Y~y~ to make contact.", 5000);
                }
            }

            // Questioning needs 4 m and IsPlayerOnFoot. A Y press that fails the foot check is
            // ignored while the help text keeps showing.
            if (_onScene && !_spoke && _suspect != null && _suspect.Exists() && CalloutHelpers.IsPlayerNear(_suspect.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to question the subject.");

                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    // Set before the blocking dialogue, so this block is not entered again and the
                    // timeout stops applying.
                    _spoke = true;
                    // Clearing tasks ends the idle scenario so the ped can turn to face the
                    // player.
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Hey, police. I got a call about someone suspicious in this area. What are you doing here?", 4500);
                    // This wait and those in HandleSuspectReaction all run inside this single
                    // Process call.
                    GameFiber.Wait(5000);

                    HandleSuspectReaction();
                }
            }

            // Scenarios 3 and 4 leave _waitingForPlayer false, so this block checks the fleeing or
            // armed suspect for arrest or death each tick.
            if (_spoke && !_waitingForPlayer)
            {
                if (_scenario == 3 || _scenario == 4)
                {
                    if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
                    {
                        Game.DisplaySubtitle("~g~Suspect in custody. Code 4.", 3000);
                        Statistics.RecordCompleted(CalloutName);
                        Main.RecordCalloutHistory(CalloutName, "Arrest");
                        End();
                    }
                    else if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                    {
                        Game.DisplaySubtitle("~r~Subject is down. Code 4.", 3000);
                        Statistics.RecordCompleted(CalloutName);
                        Main.RecordCalloutHistory(CalloutName, "Subject Down");
                        End();
                    }
                }
            }
        }

        /// <summary>
        /// Plays the exchange for _scenario with blocking waits; case 0, for example, blocks 16 s
        /// (5.5 + 3.5 + 3.5 + 3.5). Scenarios 0 to 2 put the ped back in an idle scenario and set
        /// _waitingForPlayer. Scenarios 3 and 4 lift event blocking and hand the ped to a pursuit
        /// or a fight, leaving _waitingForPlayer false.
        /// </summary>
        private void HandleSuspectReaction()
        {
            switch (_scenario)
            {
                case 0: // Normal - legitimate
                    Game.DisplaySubtitle("~b~Person: ~w~Oh, sorry officer! I'm completely lost. My phone died and I'm trying to find my friend's apartment.", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~Alright. Can I see some ID?", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~b~Person: ~w~Sure, here you go.", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~y~ID comes back clean. No warrants.", 3000);
                    GameFiber.Wait(3500);
                    // Restores an idle activity, since the Tasks.Clear in Process removed the
                    // earlier one.
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 1: // Nervous
                    Game.DisplaySubtitle("~b~Person: ~w~I uh... I was just looking for my friend's car. He said it was parked around here somewhere.", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~You're making residents nervous. ID please.", 3500);
                    GameFiber.Wait(4000);
                    Game.DisplaySubtitle("~b~Person: ~w~*hands trembling* ...here.", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~y~ID checks out. No warrants. Subject is nervous but cooperative.", 4000);
                    GameFiber.Wait(4500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 2: // Angry
                    Game.DisplaySubtitle("~r~Person: ~w~I have every right to walk on a public street! This is harassment! Am I being detained?!", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~I'm responding to a call, sir. I need to see your ID.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~r~Person: ~w~...fine. Here. Are we done? I'm recording this.", 3500);
                    GameFiber.Wait(4000);
                    Game.DisplaySubtitle("~y~ID comes back clean. No warrants. Subject is hostile but compliant.", 4000);
                    GameFiber.Wait(4500);
                    // The hostile variant uses an angry idle scenario instead of the impatient one
                    // used by 0 and 1.
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3: // Fleeing
                    Game.DisplaySubtitle("~b~Person: ~w~What? I'm just walking! I haven't done anything!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~I need your ID sir. Standard procedure.", 3500);
                    GameFiber.Wait(4000);
                    Game.DisplaySubtitle("~y~Running ID... Subject has active warrant for burglary!", 3500);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~r~Suspect is fleeing! Pursue!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        // Lifting BlockPermanentEvents lets the ped respond to the pursuit and its
                        // surroundings instead of only scripted tasks.
                        _suspect.BlockPermanentEvents = false;
                        // Creates a new LSPDFR pursuit containing just this suspect and makes it
                        // active for the player. Process then waits for an arrest or death.
                        LHandle p = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(p, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(p, true);
                    }
                    break;

                case 4: // Armed
                    Game.DisplaySubtitle("~b~Person: ~w~Don't come any closer! Stay back!", 3000);
                    GameFiber.Wait(2500);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        // Roll(50) picks knife or pistol. The weapon gets 100 ammo, and the final
                        // true equips it at once.
                        _suspect.Inventory.GiveNewWeapon(
                            CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        public override void End()
        {
            // _waitingForPlayer is reset with _isActive, and "None" is written to the
            // active-callout name that Main holds.
            _isActive = false;
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // The ped is dismissed, handed back to the game rather than deleted.
            if (_suspect != null && _suspect.Exists())
                _suspect.Dismiss();
            base.End();
        }
    }
}
