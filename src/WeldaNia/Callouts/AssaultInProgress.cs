/*
 * Runs a street assault callout in which one suspect reaction is rolled at acceptance and decides
 * how the scene plays out when the player arrives. OnCalloutAccepted spawns a victim, an attacker
 * tasked to fight him, and a witness on her phone, and sets a route blip. Process polls for a
 * timeout before arrival, then on entering 15 m calls HandleAttackerNoticesPolice once, which
 * stops the fight in one of three ways. After that Process watches for arrest or death of the
 * attacker. Only the calm-down branch sets _waitingForPlayer, which switches Process into a mode
 * that also allows leaving the area and talking to the witness. End resets the flags and dismisses
 * all three peds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;
using Rage.Native;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Assault In Progress", CalloutProbability.Medium)]
    public class AssaultInProgress : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _attacker;
        private Ped _victim;
        private Ped _witness;
        private Blip _blip;
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        private bool _waitingForPlayer;
        private bool _resolved;
        private bool _fightStopped;
        private bool _spokeToWitness;
        /// <summary>
        /// Only 0, 3 and 4 are assigned, and the switch in HandleAttackerNoticesPolice has a case
        /// for each.
        /// </summary>
        private int _suspectReaction; // 0=calmDown, 3=flee, 4=aggressive

        /// <summary>
        /// Used for the enable check, the callout message, statistics and history, so all records
        /// share one key.
        /// </summary>
        private const string CalloutName = "[OC] Assault In Progress";

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled(CalloutName)) return false;
            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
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

            // Determine suspect reaction
            int roll = CalloutHelpers.RandomPercent();
            // Below 50 gives calm-down, 50 to 79 flee, and 80 and up aggressive; a roll of 65, for
            // example, makes the attacker flee.
            if (roll < 50) _suspectReaction = 0; // calmDown
            else if (roll < 80) _suspectReaction = 3; // flee
            else _suspectReaction = 4; // aggressive

            // Victim
            var victimSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            // Each ped is null- and existence-checked before setup, so a failed spawn skips its
            // configuration instead of throwing.
            _victim = new Ped(CalloutHelpers.GetRandomMaleModel(), victimSpawn, 0f);
            if (_victim != null && _victim.Exists())
            {
                _victim.IsPersistent = true;
                _victim.BlockPermanentEvents = true;
            }

            // Attacker
            var attackerSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(1.5f));
            _attacker = new Ped(CalloutHelpers.GetRandomMaleModel(), attackerSpawn, 180f);
            if (_attacker != null && _attacker.Exists())
            {
                _attacker.IsPersistent = true;
                // Unlike the victim and witness, the attacker keeps reacting to world events so it
                // can respond to the fight and to the player.
                _attacker.BlockPermanentEvents = false;
                if (_suspectReaction == 4)
                    _attacker.Inventory.GiveNewWeapon(CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                // The attacker and victim each get their own group so the hate relationship can be
                // set one way only; the attack starts only if the victim spawned.
                _attacker.RelationshipGroup = new RelationshipGroup("OC_ATTACKER");
                if (_victim != null && _victim.Exists())
                {
                    _victim.RelationshipGroup = new RelationshipGroup("OC_VICTIM");
                    _attacker.RelationshipGroup.SetRelationshipWith(_victim.RelationshipGroup, Relationship.Hate);
                    _attacker.Tasks.FightAgainst(_victim);
                }
            }

            // Witness
            var witnessSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(8f));
            _witness = new Ped(CalloutHelpers.GetRandomFemaleModel(), witnessSpawn, 0f);
            if (_witness != null && _witness.Exists())
            {
                _witness.IsPersistent = true;
                _witness.BlockPermanentEvents = true;
                // The phone scenario keeps the witness busy and looping until the player talks to
                // her and clears her tasks.
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_witness, "WORLD_HUMAN_STAND_MOBILE", 0, true);
            }

            // Blip — keep at spawn point
            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Red, Alpha = 0.5f };
            if (_blip != null && _blip.Exists())
                _blip.IsRouteEnabled = true;

            // Dispatch warns of a weapon only when the aggressive reaction was rolled, which is
            // also the only case where one was given.
            string desc = _suspectReaction == 4
                ? "Two individuals fighting. Reports of a weapon. Use caution."
                : "Two individuals fighting on the street. Break it up.";
            CalloutHelpers.DisplayNotification("~b~Dispatch", "~r~Assault In Progress", desc);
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
            // The timeout applies only before arrival, so once the player reaches the scene the
            // callout can run as long as needed.
            if (!_onScene && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Subjects have left the area. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // If the attacker is gone before arrival, Process just returns and the callout waits
            // for the timeout; after arrival, it counts as completed.
            if (_attacker == null || !_attacker.Exists())
            {
                if (_onScene)
                {
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Attacker Gone");
                    End();
                }
                return;
            }

            // Player already on scene — waiting for them
            if (_waitingForPlayer)
            {
                // In waiting mode, moving more than 200 m from the spawn point closes the call as
                // completed, letting the player decide to leave.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }
                if (_attacker != null && _attacker.Exists() && Functions.IsPedArrested(_attacker))
                {
                    Game.DisplaySubtitle("~g~Attacker arrested. Victim receiving aid. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }
                if (_attacker != null && _attacker.Exists() && _attacker.IsDead)
                {
                    Game.DisplaySubtitle("~r~Attacker is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Attacker Down");
                    End();
                    return;
                }

                // Witness dialogue is only reachable here, that is, in the calm-down branch, and
                // _spokeToWitness limits it to once.
                if (!_spokeToWitness && _witness != null && _witness.Exists()
                    && CalloutHelpers.IsPlayerNear(_witness.Position, 4f))
                {
                    Game.DisplayHelp("Press ~b~Y~w~ to talk to the witness.");
                    if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                    {
                        _spokeToWitness = true;
                        // Clearing tasks stops the phone scenario so Face can turn her toward the
                        // player.
                        _witness.Tasks.Clear();
                        _witness.Face(Game.LocalPlayer.Character);
                        Game.DisplaySubtitle("~p~Witness: ~w~He just started hitting him out of nowhere! The victim was just standing there minding his own business!", 5000);
                        // Pauses this fiber so the first 5-second line finishes before the second
                        // is shown.
                        GameFiber.Wait(5500);
                        Game.DisplaySubtitle("~p~Witness: ~w~I got the whole thing on my phone if you need it for evidence, officer.", 4000);
                    }
                }
                // Waiting mode returns here every tick, so the arrival and outcome checks below
                // run only for the flee and aggressive reactions.
                return;
            }

            // Player just arrived on scene
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 15f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                HandleAttackerNoticesPolice();
            }

            // For the flee and aggressive reactions, arrest or death of the attacker ends the
            // call; these mirror the checks in waiting mode.
            if (_onScene && !_waitingForPlayer && _attacker != null && _attacker.Exists())
            {
                if (Functions.IsPedArrested(_attacker))
                {
                    Game.DisplaySubtitle("~g~Attacker in custody. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }
                if (_attacker.IsDead)
                {
                    Game.DisplaySubtitle("~r~Attacker is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Attacker Down");
                    End();
                    return;
                }
            }

            if (_victim != null && _victim.Exists() && _victim.IsDead && _onScene && !_fightStopped)
            {
                Game.DisplaySubtitle("~r~Victim is down! Stop the attacker immediately!", 5000);
            }
        }

        /// <summary>
        /// Called once on arrival. Every case sets _fightStopped, and each case that touches the
        /// victim first checks that he is alive before playing the end-frame animation, which keeps
        /// him down in place.
        /// </summary>
        private void HandleAttackerNoticesPolice()
        {
            switch (_suspectReaction)
            {
                case 0: // calmDown — puts hands up
                    Game.DisplaySubtitle("~y~Attacker sees police and stops! Putting hands up!", 4000);
                    if (_attacker != null && _attacker.Exists())
                    {
                        // Blocking events and clearing the fight task keeps the attacker from
                        // resuming; the half-second wait lets Face turn him before PutHandsUp with
                        // -1, which holds the pose with no time limit.
                        _attacker.BlockPermanentEvents = true;
                        _attacker.Tasks.Clear();
                        _attacker.Face(Game.LocalPlayer.Character);
                        GameFiber.Wait(500);
                        _attacker.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                    }
                    if (_victim != null && _victim.Exists() && !_victim.IsDead)
                    {
                        _victim.Tasks.PlayAnimation("random@drunk_driver_1", "yourewasted", 4f, AnimationFlags.StayInEndFrame);
                    }
                    _fightStopped = true;
                    // The 3-second pause lets the surrender subtitle show before the prompt; only
                    // then does _waitingForPlayer switch Process into waiting mode.
                    GameFiber.Wait(3000);
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3: // flee
                    Game.DisplaySubtitle("~r~Attacker sees police and runs!", 3000);
                    if (_victim != null && _victim.Exists() && !_victim.IsDead)
                    {
                        _victim.BlockPermanentEvents = true;
                        _victim.Tasks.PlayAnimation("random@drunk_driver_1", "yourewasted", 4f, AnimationFlags.StayInEndFrame);
                    }
                    if (_attacker != null && _attacker.Exists())
                    {
                        // Events are re-enabled so the pursuit can drive the attacker; the pursuit
                        // handles the chase from here, and Process only watches for arrest or
                        // death.
                        _attacker.BlockPermanentEvents = false;
                        _attacker.Tasks.Clear();
                        GameFiber.Wait(500);
                        var pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _attacker);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    _fightStopped = true;
                    break;

                case 4: // aggressive
                    Game.DisplaySubtitle("~r~CAUTION: Attacker is turning on you! Armed and aggressive!", 4000);
                    if (_victim != null && _victim.Exists() && !_victim.IsDead)
                    {
                        _victim.BlockPermanentEvents = true;
                        _victim.Tasks.PlayAnimation("random@drunk_driver_1", "yourewasted", 4f, AnimationFlags.StayInEndFrame);
                    }
                    if (_attacker != null && _attacker.Exists())
                    {
                        _attacker.Tasks.Clear();
                        // Turning the attacker's group hostile to the player's group before
                        // FightAgainst makes the attack on the player hold instead of being a
                        // one-off task.
                        _attacker.RelationshipGroup.SetRelationshipWith(Game.LocalPlayer.Character.RelationshipGroup, Relationship.Hate);
                        GameFiber.Wait(500);
                        _attacker.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    _fightStopped = true;
                    break;
            }
        }

        public override void End()
        {
            _isActive = false;
            // Clearing _waitingForPlayer with _isActive stops Process from taking either branch
            // after the call ends.
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_attacker != null && _attacker.Exists()) _attacker.Dismiss();
            if (_victim != null && _victim.Exists()) _victim.Dismiss();
            if (_witness != null && _witness.Exists()) _witness.Dismiss();
            base.End();
        }
    }
}
