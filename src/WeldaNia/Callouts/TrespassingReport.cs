/*
 * Runs a trespassing callout around one homeless suspect who is placed at a residential point in a
 * standing scenario, with a blip that follows the suspect. A reaction number picked at acceptance
 * decides what happens when the player presses Y on foot within 4 units. Cases 0 to 2 leave the
 * suspect idling and switch to a waiting state, case 3 starts a pursuit, and case 4 arms the
 * suspect to fight. Each tick, Process checks in order the five-minute timeout, a missing or dead
 * suspect, the waiting state, arrival and the talk, and then the pursuit or fight outcome. Each of
 * its outcomes records statistics and history before End releases the blip and suspect.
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
    /// <summary>
    /// CalloutName holds the same text as the attribute and is used for the enable check, the
    /// statistics and the history records.
    /// </summary>
    [CalloutInfo("[OC] Trespassing Report", CalloutProbability.Medium)]
    public class TrespassingReport : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Blip _blip;
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set by the calm reactions 0 to 2; while it is true, Process skips the arrival and talk
        /// logic and only watches for the player leaving or an arrest.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        private bool _spoke;
        /// <summary>
        /// Reaction chosen at acceptance; HandleReaction switches on values 0 to 4, and Process
        /// treats 3 and 4 as the pursuit and fight outcomes.
        /// </summary>
        private int _scenario;
        private const string CalloutName = "[OC] Trespassing Report";

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled(CalloutName)) return false;

            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_TRESPASSING IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // Picked before the suspect spawns, so the reaction is fixed before the player
            // arrives.
            _scenario = CalloutHelpers.GetSuspectReaction();

            var suspectPos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _suspect = new Ped(CalloutHelpers.GetRandomHomelessModel(), suspectPos, 0f);
            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                _suspect.BlockPermanentEvents = true;
                // Runs a standing scenario in place; the talk clears it with Tasks.Clear before
                // the suspect turns to face the player.
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_suspect, "WORLD_HUMAN_BUM_STANDING", 0, true);
            }

            // The blip is attached to the suspect rather than the point, so it follows them; if
            // the suspect failed to spawn, it stays null, and later blip uses check for that.
            _blip = _suspect != null && _suspect.Exists() ? new Blip(_suspect) { Color = Color.Yellow } : null;
            if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Trespassing", "Property owner reports individual refusing to leave. Respond.");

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

            // The 300-second limit only runs until the player talks; a timeout is recorded as a
            // failure with the history entry "Timed Out".
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Subject has left the area on their own. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // Checked before every other state: a gone or dead suspect counts as completed if the
            // talk already happened, for example after a fight, and as failed otherwise.
            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
            {
                if (_spoke)
                {
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Subject Down");
                }
                else
                {
                    Statistics.RecordFailed(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Failed");
                }
                End();
                return;
            }

            // In the waiting state, the call ends only when the player moves beyond 200 units of
            // the spawn point or arrests the suspect; both are recorded as completed, with
            // different history entries.
            if (_waitingForPlayer)
            {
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
                    Game.DisplaySubtitle("~g~Subject arrested for trespassing. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }
                // Returning here keeps the arrival, talk and outcome blocks below from running
                // while in the waiting state.
                return;
            }

            // Arrival within 20 units happens once: it is tracked, the route is turned off and the
            // approach prompt is shown.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Individual spotted on private property. Press ~b~Y~y~ to approach.", 5000);
            }

            if (_onScene && !_spoke && _suspect != null && _suspect.Exists() &&
                CalloutHelpers.IsPlayerNear(_suspect.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to tell them to leave.");
                // The key is polled each tick while the player is within 4 units, and the talk
                // starts only if the on-foot helper agrees.
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _spoke = true;
                    // The scenario task is cleared first so that Face can turn the suspect toward
                    // the player.
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Sir, you're on private property. The owner wants you gone. You need to leave.", 4500);
                    // Pauses this fiber for 5 seconds so the officer's line stays readable before
                    // the reaction's own subtitles begin.
                    GameFiber.Wait(5000);
                    HandleReaction();
                }
            }

            // Only scenarios 3 and 4 reach this block, since 0 to 2 set _waitingForPlayer inside
            // HandleReaction; an arrest after the pursuit or fight ends the call as completed.
            if (_spoke && !_waitingForPlayer)
            {
                if (_scenario == 3 || _scenario == 4)
                {
                    if (_suspect != null && _suspect.Exists())
                    {
                        if (Functions.IsPedArrested(_suspect))
                        {
                            Game.DisplaySubtitle("~g~Suspect in custody. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Arrest");
                            End();
                            return;
                        }
                        else if (_suspect.IsDead)
                        {
                            Game.DisplaySubtitle("~r~Subject is down. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Subject Down");
                            End();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the reaction for _scenario on the calling fiber, blocking through its waits; cases
        /// 0 to 2 each end by setting an idle scenario and _waitingForPlayer, while 3 and 4 hand
        /// the suspect to a pursuit or a fight task.
        /// </summary>
        private void HandleReaction()
        {
            switch (_scenario)
            {
                case 0:
                    Game.DisplaySubtitle("~b~Trespasser: ~w~Alright, alright... I'm going. Didn't mean no harm. Just needed somewhere to sit.", 4500);
                    GameFiber.Wait(5000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;
                case 1:
                    Game.DisplaySubtitle("~b~Trespasser: ~w~I... I didn't know this was private. I was just resting, I'll go...", 4000);
                    GameFiber.Wait(4500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;
                case 2:
                    Game.DisplaySubtitle("~r~Trespasser: ~w~This is public land! You can't make me leave! I have rights!", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~You: ~w~It's private property, sir. I can show you the lot line. Last warning.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Trespasser: ~w~...fine. Whatever man.", 3000);
                    GameFiber.Wait(3500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;
                case 3:
                    Game.DisplaySubtitle("~r~The suspect takes off running!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        // Permanent events are unblocked so the suspect can respond to the world
                        // again once the pursuit takes over.
                        _suspect.BlockPermanentEvents = false;
                        // A new pursuit is created with the suspect as its only member and made
                        // active for the player.
                        var pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;
                case 4:
                    Game.DisplaySubtitle("~r~Trespasser: ~w~Back off!", 2000);
                    GameFiber.Wait(2000);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        // The Roll(50) result picks a knife or a pistol, given with 100 ammo and
                        // equipped at once, before the suspect is tasked to fight the player.
                        _suspect.Inventory.GiveNewWeapon(
                            CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL",
                            100, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        public override void End()
        {
            _isActive = false;
            // Cleared here as well, so the waiting state does not carry past the end of the call.
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            base.End();
        }
    }
}
