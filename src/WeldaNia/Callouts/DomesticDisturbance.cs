/*
 * Runs an LSPD First Response callout in which a man and a woman argue at a residential spot, and
 * the call ends according to a reaction rolled when it is accepted. OnBeforeCalloutDisplayed picks
 * the location and plays scanner audio. OnCalloutAccepted spawns both peds, rolls the scenario and
 * routes the player to an area blip. Process then runs each tick and moves through the flags
 * _onScene, _spoke and _waitingForPlayer in that order; these decide which checks run. Each ending
 * path in Process calls End, which clears the flags, removes the blip and dismisses both peds.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Domestic Disturbance", CalloutProbability.Medium)]
    public class DomesticDisturbance : Callout
    {
        /// <summary>
        /// Centre of the call: the area blips, the arrival and leave distance checks and both ped
        /// spawns are all taken from this point.
        /// </summary>
        private Vector3 _spawnPoint;
        private Ped _male;
        private Ped _female;
        private Blip _blip;
        /// <summary>
        /// True only between acceptance and End; while it is false, Process does nothing.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// UTC time of acceptance, used for the 300 second no-contact timeout.
        /// </summary>
        private DateTime _calloutStartTime;
        /// <summary>
        /// Set once, when the player first comes within 25 units of the spawn point; it enables the
        /// talk prompt.
        /// </summary>
        private bool _onScene;
        /// <summary>
        /// Set only by the calm scenarios 0 to 2; from then on Process only watches for the player
        /// leaving, an arrest or the male's death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// Set when the player presses Y near the male; it stops the timeout and the talk prompt.
        /// </summary>
        private bool _spoke;
        /// <summary>
        /// Reaction index; HandleSuspectReaction handles 0 to 2 as calming down, 3 as fleeing and 4
        /// as fighting.
        /// </summary>
        private int _scenario;
        /// <summary>
        /// Used as the dispatch message and as the key for the enable check, statistics and
        /// history.
        /// </summary>
        private const string CalloutName = "[OC] Domestic Disturbance";

        public override bool OnBeforeCalloutDisplayed()
        {
            // If the callout is disabled, returning false keeps it from being offered.
            if (!Main.IsEnabled(CalloutName))
                return false;

            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // LSPDFR will not offer the call while the player is within 50 units of the spawn
            // point.
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);
            // The base result decides whether the callout is actually shown.
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // The reaction is fixed here, before the player talks, so the dialogue branch is
            // already decided on arrival.
            _scenario = CalloutHelpers.GetSuspectReaction();

            Vector3 maleSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _male = new Ped(CalloutHelpers.GetRandomMaleModel(), maleSpawn, 0f);
            // If the ped did not spawn, its setup is skipped; Process then treats a missing ped as
            // down.
            if (_male != null && _male.Exists())
            {
                // Persistence keeps the game from despawning the ped, and blocking events keeps it
                // in the argue loop rather than reacting to its surroundings.
                _male.IsPersistent = true;
                _male.BlockPermanentEvents = true;
                _male.Tasks.PlayAnimation("anim@gang@ambient@two_m_a_n", "walkleader_argue_b_player", 4.0f, AnimationFlags.Loop);
            }

            // The female spawns near a point offset by up to 1.5 units, with a heading opposite to
            // the male's (180 against 0).
            Vector3 femaleSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(1.5f));
            _female = new Ped(CalloutHelpers.GetRandomFemaleModel(), femaleSpawn, 180f);
            if (_female != null && _female.Exists())
            {
                _female.IsPersistent = true;
                _female.BlockPermanentEvents = true;
                _female.Tasks.PlayAnimation("anim@gang@ambient@two_m_a_n", "walk_a_argue_b_player", 4.0f, AnimationFlags.Loop);
            }

            // A 30-unit, half-transparent red area blip whose GPS route stays on until arrival.
            _blip = new Blip(_spawnPoint, 30f);
            _blip.Color = Color.Red;
            _blip.Alpha = 0.5f;
            if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Domestic Disturbance",
                "Neighbors report shouting at location. Respond Code " + Main.ResponseCode + ".");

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

            // The timeout applies only before speaking: 300 seconds after acceptance with no
            // conversation, the call fails; once _spoke is set, it can no longer time out.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Parties have dispersed from the area. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // A ped counts as down if it is null, gone or dead; only both down ends the call, as a
            // failure.
            bool maleDown = _male == null || !_male.Exists() || _male.IsDead;
            bool femaleDown = _female == null || !_female.Exists() || _female.IsDead;
            if (maleDown && femaleDown)
            {
                Game.DisplaySubtitle("~r~Both subjects are down. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Both Down");
                End();
                return;
            }

            // Waiting for player decision (non-hostile scenarios)
            if (_waitingForPlayer)
            {
                // Leaving is checked first: 200 units or more from the spawn point ends the call
                // as completed, even if the male is still free.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }
                // Check if player arrests suspect
                if (_male != null && _male.Exists() && Functions.IsPedArrested(_male))
                {
                    Game.DisplaySubtitle("~g~Subject arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }
                // Check if suspect is down
                if (_male != null && _male.Exists() && _male.IsDead)
                {
                    Game.DisplaySubtitle("~r~Subject is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Subject Down");
                    End();
                    return;
                }
                return;
            }

            // Player arrives on scene
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Two people arguing loudly. Approach and press ~b~Y~y~ to speak with them.", 5000);
            }

            // Player approaches the male
            if (_onScene && !_spoke && _male != null && _male.Exists() && !_male.IsDead
                && CalloutHelpers.IsPlayerNear(_male.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to the couple.");
                if (Game.IsKeyDown(System.Windows.Forms.Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    // _spoke is set before the waits, so the timeout check cannot fire on a later
                    // tick while the dialogue plays.
                    _spoke = true;
                    // Clearing tasks stops the looping argue animation so that Face can turn the
                    // ped toward the player.
                    _male.Tasks.Clear();
                    if (_female != null && _female.Exists() && !_female.IsDead) _female.Tasks.Clear();
                    _male.Face(Game.LocalPlayer.Character);
                    if (_female != null && _female.Exists() && !_female.IsDead) _female.Face(Game.LocalPlayer.Character);

                    Game.DisplaySubtitle("~b~Male: ~w~Officer, she won't stop nagging me! I didn't do anything!", 4000);
                    // GameFiber.Wait pauses this fiber, so Process does not tick during the
                    // dialogue; each wait runs 500 ms past its subtitle's 4000 ms so the lines do
                    // not overlap.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~p~Female: ~w~He's been screaming for an hour! The whole block can hear him!", 4000);
                    GameFiber.Wait(4500);

                    // Afterward either _waitingForPlayer is true (scenarios 0 to 2) or the hostile
                    // block below takes over (3 and 4).
                    HandleSuspectReaction();
                }
            }

            // Monitor for hostile scenarios
            if (_spoke && !_waitingForPlayer)
            {
                // For the flee and fight scenarios, an arrest or the male's death ends the call as
                // completed; if the male no longer exists, the call is closed as "Subject Gone".
                if (_scenario == 3 || _scenario == 4)
                {
                    if (_male != null && _male.Exists())
                    {
                        if (Functions.IsPedArrested(_male))
                        {
                            Game.DisplaySubtitle("~g~Suspect in custody. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Arrest");
                            End();
                            return;
                        }
                        if (_male.IsDead)
                        {
                            Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Subject Down");
                            End();
                            return;
                        }
                    }
                    else
                    {
                        Statistics.RecordCompleted(CalloutName);
                        Main.RecordCalloutHistory(CalloutName, "Subject Gone");
                        End();
                    }
                }
            }
        }

        /// <summary>
        /// Handles what the suspect(s) do after the player addresses them.
        /// </summary>
        private void HandleSuspectReaction()
        {
            // Cases 0 to 2 play dialogue, put the peds into idle scenarios and switch Process to
            // waiting. Cases 3 and 4 instead unblock the male's events so that the pursuit or
            // fight AI can drive him.
            switch (_scenario)
            {
                case 0: // Complies - calms down
                    Game.DisplaySubtitle("~b~Male: ~w~Alright, alright... I'll cool down. Sorry officer. It won't happen again.", 4000);
                    GameFiber.Wait(4500);
                    CalloutHelpers.SetPedIdleScenario(_male, "WORLD_HUMAN_STAND_IMPATIENT");
                    if (_female != null && _female.Exists() && !_female.IsDead)
                        CalloutHelpers.SetPedIdleScenario(_female, "WORLD_HUMAN_STAND_MOBILE");
                    // The callout does not end here; the player decides how to proceed, and the
                    // outcome comes from the checks in Process.
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 1: // Complains but eventually calms
                    Game.DisplaySubtitle("~b~Male: ~w~I... look, it's been a rough week. I didn't mean to yell like that...", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~I understand, but you need to keep it civil. I can still hear you from the street.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Male: ~w~You're right. I'm sorry. I'll go cool off.", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_male, "WORLD_HUMAN_STAND_IMPATIENT");
                    if (_female != null && _female.Exists() && !_female.IsDead)
                        CalloutHelpers.SetPedIdleScenario(_female, "WORLD_HUMAN_STAND_MOBILE");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 2: // Gets very mouthy
                    Game.DisplaySubtitle("~r~Male: ~w~You can't tell me what to do in MY house! Get off my property!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~Sir, lower your voice or you're going to be detained. Last warning.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Male: ~w~...fine. Whatever.", 3000);
                    GameFiber.Wait(3500);
                    // The mouthy case leaves the male in an angry stance rather than an impatient
                    // one; otherwise it ends like cases 0 and 1.
                    CalloutHelpers.SetPedIdleScenario(_male, "WORLD_HUMAN_STAND_ANGRY");
                    if (_female != null && _female.Exists() && !_female.IsDead)
                        CalloutHelpers.SetPedIdleScenario(_female, "WORLD_HUMAN_STAND_MOBILE");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3: // Flees - starts a pursuit
                    Game.DisplaySubtitle("~r~Male: ~w~You know what? I'm done talking!", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~r~Suspect is running away!", 3000);
                    if (_male != null && _male.Exists() && !_male.IsDead)
                    {
                        _male.BlockPermanentEvents = false;
                        // The pursuit is created and handed to LSPDFR with the player active in
                        // it; the handle is not kept, so only the arrest or death checks in
                        // Process close the call.
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _male);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;

                case 4: // Gets violent - draws weapon
                    Game.DisplaySubtitle("~r~Male: ~w~I said get OUT!", 3000);
                    GameFiber.Wait(2000);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_male != null && _male.Exists() && !_male.IsDead)
                    {
                        _male.BlockPermanentEvents = false;
                        // Roll(50) chooses between a knife and a pistol; the weapon comes with 100
                        // ammo and is equipped at once.
                        _male.Inventory.GiveNewWeapon(
                            CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                        // The male attacks the player; the call ends only when he is arrested,
                        // dies or no longer exists.
                        _male.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        public override void End()
        {
            // Clearing these flags makes any later Process tick return early.
            _isActive = false;
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss hands the peds back to the game to clean up, instead of deleting them in
            // front of the player.
            if (_male != null && _male.Exists()) _male.Dismiss();
            if (_female != null && _female.Exists()) _female.Dismiss();
            base.End();
        }
    }
}
