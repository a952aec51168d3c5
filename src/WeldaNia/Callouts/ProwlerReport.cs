/*
 * Runs a prowler callout whose outcome is fixed at acceptance by a reaction roll stored in
 * _scenario. Acceptance spawns one smoking male near a residential point. Process checks the
 * timeout and the suspect's state, then arrival, then a Y-key confrontation within 5 units that
 * hands off to HandleReaction. Reactions 0 to 2 play an ID-check dialogue and set
 * _waitingForPlayer; after that, only an arrest or leaving 200 units ends the call. Reactions 3
 * and 4 start a pursuit or a fight, and Process watches for arrest or death. End clears state and
 * dismisses the suspect and blip.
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
    [CalloutInfo("[OC] Prowler Report", CalloutProbability.High)]
    public class ProwlerReport : Callout
    {
        // Prowler encounter near residential houses with five reaction branches,
        // ranging from a cooperative resident to fleeing or an armed attack.

        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Blip _blip;
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        private bool _waitingForPlayer;
        private bool _resolved;
        private bool _spoke;
        private int _scenario; // 3=flee, 4=armed

        private const string CalloutName = "[OC] Prowler Report";

        public override bool OnBeforeCalloutDisplayed()
        {
            // A disabled callout returns false so it is never offered. The shared name constant
            // keeps the toggle, statistics and history keys identical.
            if (!Main.IsEnabled(CalloutName)) return false;

            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            // The reaction is rolled once here, so it is fixed before the player arrives.
            // HandleReaction acts on values 0 through 4.
            _scenario = CalloutHelpers.GetSuspectReaction();

            // The suspect spawns at a point derived from _spawnPoint. The ped may still fail to
            // spawn, so the setup below is guarded, and Process treats a missing suspect as a
            // failure.
            Vector3 spawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), spawn, 0f);

            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                _suspect.BlockPermanentEvents = true;

                // The smoking scenario keeps the suspect loitering in place until confronted.
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(
                    _suspect, "WORLD_HUMAN_SMOKING", 0, true);
            }

            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Purple, Alpha = 0.5f };
            // Route guidance is only enabled if the blip was actually created.
            if (_blip.Exists()) _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Prowler Report",
                "Someone lurking around houses. Use caution approaching.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            if (!_isActive || _resolved) return;

            // The 300-second timeout applies only before the confrontation. Once the player has
            // spoken, the call runs until one of the outcomes below.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300.0)
            {
                Game.DisplaySubtitle("~y~Individual has left the area. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End(); return;
            }

            // A missing or dead suspect ends the call. After the confrontation it counts as
            // completed with a Subject Down history entry; before it, as failed.
            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
            {
                if (_spoke) { Statistics.RecordCompleted(CalloutName); Main.RecordCalloutHistory(CalloutName, "Subject Down"); }
                else { Statistics.RecordFailed(CalloutName); Main.RecordCalloutHistory(CalloutName, "Failed"); }
                End(); return;
            }

            // Reactions 0 to 2 end up here, leaving the handling to the player. The call closes as
            // completed when the player moves more than 200 units away, or as an arrest once the
            // subject is arrested. Everything below is skipped meanwhile.
            if (_waitingForPlayer)
            {
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End(); return;
                }
                if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
                {
                    Game.DisplaySubtitle("~g~Prowler arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End(); return;
                }
                return;
            }

            // Arrival within 20 units is recorded once, the route is turned off, and the player is
            // told to approach.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Individual spotted near a residence. Approach cautiously. Press ~b~Y~y~.", 5000);
            }

            // The prompt appears within 5 units of the suspect, and only until the first
            // confrontation.
            if (_onScene && !_spoke && _suspect != null && _suspect.Exists()
                && CalloutHelpers.IsPlayerNear(_suspect.Position, 5f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to confront the individual.");

                // Y only counts with the player on foot.
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _spoke = true;
                    // Clearing tasks stops the smoking scenario so the suspect can turn to face
                    // the player.
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);

                    Game.DisplaySubtitle("~b~You: ~w~Police. What are you doing out here this time of night?", 4000);
                    // The 4500 ms pause lets the 4000 ms line finish before the reaction's first
                    // line replaces it.
                    GameFiber.Wait(4500);
                    HandleReaction();
                }
            }

            // The flee and armed reactions never set _waitingForPlayer, so their outcomes are
            // polled here on each later tick.
            if (_spoke && !_waitingForPlayer)
            {
                if (_scenario == 3 || _scenario == 4)
                {
                    if (_suspect != null && _suspect.Exists())
                    {
                        if (Functions.IsPedArrested(_suspect))
                        {
                            Game.DisplaySubtitle("~g~Prowler suspect in custody. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Arrest");
                            End(); return;
                        }
                        if (_suspect.IsDead)
                        {
                            Game.DisplaySubtitle("~r~Subject is down. Code 4.", 3000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Subject Down");
                            End(); return;
                        }
                    }
                }
            }
        }

        private void HandleReaction()
        {
            // Each dialogue step waits 500 ms longer than its subtitle is shown, for example 5000
            // ms shown and then 5500 ms waited, so lines don't cut each other off. Case 0 spends
            // 13.5 seconds in waits before control returns to Process.
            switch (_scenario)
            {
                case 0:
                    Game.DisplaySubtitle("~b~Person: ~w~Officer! I live here! I locked myself out and I'm trying to get in through the back.", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~Alright. Can I see some ID to verify that?", 3500);
                    GameFiber.Wait(4000);
                    Game.DisplaySubtitle("~y~Checking ID... confirmed, this is the resident.", 3500);
                    GameFiber.Wait(4000);
                    // The impatient idle keeps the ped in place while the player decides what to
                    // do.
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    // This flag hands control to the waiting branch in Process on the next tick.
                    _waitingForPlayer = true;
                    break;

                case 1:
                    Game.DisplaySubtitle("~b~Person: ~w~I... I was just cutting through the yard. I live on the next street, shortcut home.", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~You: ~w~ID please. You're making residents nervous.", 3500);
                    GameFiber.Wait(4000);
                    Game.DisplaySubtitle("~y~ID checks out. Resident of adjacent street.", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 2:
                    Game.DisplaySubtitle("~r~Person: ~w~I don't have to explain myself to you! I'm just walking around!", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~You: ~w~At 2 AM in someone's backyard? Let me see some ID.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Person: ~w~...here. Happy now?", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~y~No warrants but suspicious behavior noted.", 3500);
                    GameFiber.Wait(4000);
                    // The uncooperative subject gets an angry idle instead. This case has one
                    // extra exchange, for 17 seconds of waits in all.
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3:
                    Game.DisplaySubtitle("~r~Suspect drops something and takes off running!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        // Re-enabling permanent events lets the ped react normally during the
                        // chase. A pursuit is then created holding only this suspect and made
                        // active for the player.
                        _suspect.BlockPermanentEvents = false;
                        var handle = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(handle, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(handle, true);
                    }
                    break;

                case 4:
                    Game.DisplaySubtitle("~r~Suspect pulls a weapon!", 2000);
                    GameFiber.Wait(2000);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        // Roll(50) picks between a knife and a pistol. The weapon comes with 100
                        // rounds and is equipped at once, and the suspect is then set to fight the
                        // player.
                        _suspect.Inventory.GiveNewWeapon(
                            CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        public override void End()
        {
            // _waitingForPlayer is cleared along with _isActive, so neither branch in Process runs
            // again. The suspect is dismissed back to the game, not deleted, and only if it still
            // exists.
            _isActive = false;
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            base.End();
        }
    }
}
