/*
 * Runs one "drunken disorderly" callout from dispatch to Code 4. OnBeforeCalloutDisplayed picks a
 * street point and offers the call, OnCalloutAccepted spawns a drunk ped and rolls a reaction, and
 * Process, run each tick, moves through approach, conversation and outcome. HandleReaction plays
 * the dialogue for that reaction and either puts the callout into a waiting mode (reactions 0 to
 * 2) or starts a pursuit or fight (reactions 3 and 4). Every way out goes through End, which frees
 * the blip and ped.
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
    [CalloutInfo("[OC] Drunken Disorderly", CalloutProbability.Low)]
    public class DrunkenDisorderly : Callout
    {
        /// <summary>
        /// Street location picked before the offer; it is reused as the ped's spawn origin and as
        /// the centre for the leave-the-scene check.
        /// </summary>
        private Vector3 _spawnPoint;
        private Ped _drunk;
        private Blip _blip;
        /// <summary>
        /// Cleared by End, so any later Process call returns at once.
        /// </summary>
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set by the calm reactions 0 to 2; from then on Process only watches for the player
        /// leaving, an arrest or a death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// Set the moment the player presses Y; it stops the timeout and the talk prompt, and it
        /// gates the outcome checks for reactions 3 and 4.
        /// </summary>
        private bool _spoke;
        /// <summary>
        /// Reaction index from CalloutHelpers.GetSuspectReaction; HandleReaction handles 0 to 4,
        /// and any other value matches no case, so no outcome mode is entered.
        /// </summary>
        private int _scenario;
        private const string CalloutName = "[OC] Drunken Disorderly";

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here stops the callout from being offered when it is disabled in
            // Main's settings.
            if (!Main.IsEnabled(CalloutName)) return false;
            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // The offer needs the player to be at least 50 units from the spawn point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            _scenario = CalloutHelpers.GetSuspectReaction();

            // The ped is placed at a spot near the street point chosen by GetSafePedSpawnPoint,
            // with a random heading between 0 and 360 degrees.
            Vector3 drunkSafe = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _drunk = new Ped(CalloutHelpers.GetRandomMaleModel(), drunkSafe, MathHelper.GetRandomSingle(0f, 360f));
            // Ped creation can fail, so every later use of _drunk checks Exists first.
            if (_drunk != null && _drunk.Exists())
            {
                _drunk.IsPersistent = true;
                // Blocking permanent events keeps the ped in its idle scenario instead of reacting
                // to the world until a reaction frees it.
                _drunk.BlockPermanentEvents = true;
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_drunk, "WORLD_HUMAN_BUM_STANDING", 0, true);
            }

            // The blip is attached to the ped, so the route follows it if it moves; no blip is
            // made when the ped failed to spawn.
            _blip = (_drunk != null && _drunk.Exists()) ? new Blip(_drunk) { Color = Color.Yellow } : null;
            if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Drunken Disorderly",
                "Reports of intoxicated individual causing disturbance on sidewalk.");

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

            // The five-minute limit applies only before the conversation. For example, if the
            // player is still driving 301 seconds after accepting, the call ends as Timed Out and
            // counts as failed, but once Y is pressed the timer no longer matters.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Individual has wandered away from the area. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // A missing or dead ped ends the callout at any stage, before any other check runs.
            if (_drunk == null || !_drunk.Exists() || _drunk.IsDead)
            {
                Game.DisplaySubtitle("~r~Individual is down. Code 4.", 4000);
                Statistics.RecordCompleted(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Subject Down");
                End();
                return;
            }

            if (_waitingForPlayer)
            {
                // In waiting mode the player ends the call by driving more than 200 units from the
                // original street point, which counts as completed.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }

                if (_drunk != null && _drunk.Exists() && Functions.IsPedArrested(_drunk))
                {
                    Game.DisplaySubtitle("~g~Individual detained. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Detained");
                    End();
                    return;
                }

                if (_drunk != null && _drunk.Exists() && _drunk.IsDead)
                {
                    Game.DisplaySubtitle("~r~Individual is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Subject Down");
                    End();
                    return;
                }

                return;
            }

            // Being on scene is measured against the ped's current position, not the spawn point.
            // It triggers once within 20 units and switches off the route.
            if (!_onScene && _drunk != null && _drunk.Exists() &&
                CalloutHelpers.IsPlayerNear(_drunk.Position, 20f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Individual appears heavily intoxicated, stumbling around. Press ~b~Y~y~ to talk.", 5000);
            }

            if (_onScene && !_spoke && _drunk != null && _drunk.Exists() &&
                CalloutHelpers.IsPlayerNear(_drunk.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to speak with individual.");
                // The player must be on foot. _spoke is set before the dialogue so that a held key
                // does not start the conversation again on the next tick.
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _spoke = true;
                    _drunk.Tasks.Clear();
                    _drunk.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~Hey buddy, you doing alright? I got calls about you causing problems out here.", 4500);
                    // GameFiber.Wait pauses this fiber, so the dialogue and HandleReaction run
                    // over several seconds before Process returns.
                    GameFiber.Wait(5000);
                    HandleReaction();
                }
            }

            // Reactions 3 and 4 never set _waitingForPlayer, so their outcome is tracked here as
            // either death or arrest.
            if (_spoke && !_waitingForPlayer && (_scenario == 3 || _scenario == 4) &&
                _drunk != null && _drunk.Exists())
            {
                if (_drunk.IsDead)
                {
                    // _resolved is set before End so that no more Process work runs for this
                    // callout.
                    _resolved = true;
                    Game.DisplaySubtitle("~r~Subject is down. Code 4.", 4000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Subject Down");
                    End();
                    return;
                }

                if (Functions.IsPedArrested(_drunk))
                {
                    _resolved = true;
                    Game.DisplaySubtitle("~g~Suspect arrested for disorderly conduct. Code 4.", 4000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                }
            }
        }

        /// <summary>
        /// Plays the scripted exchange for _scenario with timed pauses. Each calm branch puts the
        /// ped back into an idle scenario and sets _waitingForPlayer. The hostile branches unblock
        /// events so the ped can react, then hand it to an LSPDFR pursuit or to a fight task
        /// against the player.
        /// </summary>
        private void HandleReaction()
        {
            switch (_scenario)
            {
                case 0:
                    Game.DisplaySubtitle("~b~Drunk: ~w~*slurring* Heyyyy offisherr... I'm jush waitin' for my ride... sorry 'bout that.", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~You: ~w~Alright. Sit tight and keep it together until your ride shows up.", 4000);
                    GameFiber.Wait(4500);
                    CalloutHelpers.SetPedIdleScenario(_drunk, "WORLD_HUMAN_BUM_STANDING");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 1:
                    Game.DisplaySubtitle("~b~Drunk: ~w~*slurring* Am I in trouble? I didn't mean to bother nobody... I just had too many...", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~You: ~w~You're scaring people. Got someone I can call for you?", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Drunk: ~w~...yeah... my sister lives close by...", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_drunk, "WORLD_HUMAN_BUM_STANDING");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 2:
                    Game.DisplaySubtitle("~r~Drunk: ~w~*slurring* I ain't doin' nothin' wrong! Free country, man! Leave me alone!", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~You: ~w~You're causing a disturbance. Either sit down and wait for a ride, or you're going in the back of my car.", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~b~Drunk: ~w~...alright, alright. I'll sit down. Jeez.", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_drunk, "WORLD_HUMAN_BUM_STANDING");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3:
                    Game.DisplaySubtitle("~r~Drunk: ~w~*slurring* You'll never take me alive!", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~r~Subject is running away!", 3000);
                    if (_drunk != null && _drunk.Exists())
                    {
                        _drunk.BlockPermanentEvents = false;
                        // The pursuit is made active for the player, so LSPDFR handles the chase;
                        // Process only checks for arrest or death afterwards.
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _drunk);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;

                case 4:
                    Game.DisplaySubtitle("~r~Drunk: ~w~Get away from me! *reaches into pocket*", 3000);
                    GameFiber.Wait(2500);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_drunk != null && _drunk.Exists())
                    {
                        _drunk.BlockPermanentEvents = false;
                        // CalloutHelpers.Roll(50) chooses between a knife and a bottle. The weapon
                        // is given with one round and equipped at once.
                        _drunk.Inventory.GiveNewWeapon(CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_BOTTLE", 1, true);
                        _drunk.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        public override void End()
        {
            // Clearing _waitingForPlayer together with _isActive leaves no mode active if Process
            // is called again.
            _isActive = false;
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // The ped is dismissed rather than deleted, so it stays in the world under the game's
            // own cleanup.
            if (_drunk != null && _drunk.Exists()) _drunk.Dismiss();
            base.End();
        }
    }
}
