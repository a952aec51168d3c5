/*
 * Runs a burglary-alarm callout at a commercial location. Before display it checks that the
 * callout is enabled and picks the point. On acceptance it rolls one of three suspect behaviours
 * and spawns the suspect, a crowbar prop and a route blip. Process is called repeatedly while the
 * callout runs and moves through arrival, clearing the building on foot with Y,
 * HandleSuspectReaction, and then watching for arrest, death, the player leaving or the suspect
 * vanishing. Each ending Process reaches records a statistic and calls End, which clears the blip,
 * dismisses the suspect and deletes the prop.
 */
namespace WeldaNia.Callouts
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using LSPD_First_Response.Mod.API;
    using LSPD_First_Response.Mod.Callouts;
    using Rage;
    using WeldaNia.Utils;

    [CalloutInfo("[OC] Burglary Alarm", CalloutProbability.Medium)]
    public class BurglaryAlarm : Callout
    {
        /// <summary>
        /// Serves as the enable key, the displayed message and every statistics and history key, so
        /// changing it changes all of them together.
        /// </summary>
        private const string CalloutName = "[OC] Burglary Alarm";

        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Blip _blip;
        private Rage.Object _evidenceCrowbar;
        /// <summary>
        /// True from acceptance until End; Process does nothing while it is false.
        /// </summary>
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set only by the compliant branch of HandleSuspectReaction; it switches Process into a
        /// branch that only watches for leaving, arrest or death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// 0 is compliant, 1 is fleeing and 2 is aggressive; it is chosen once at acceptance.
        /// </summary>
        private int _burglaryScenario;
        /// <summary>
        /// Set on the Y press. It stops the 5-minute timeout and allows the suspect-gone
        /// completion.
        /// </summary>
        private bool _checkedBuilding;
        /// <summary>
        /// Set at the start of HandleSuspectReaction so the final block of Process starts checking
        /// for arrest or death.
        /// </summary>
        private bool _suspectReacted;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled(CalloutName))
            {
                return false;
            }
            _spawnPoint = CalloutHelpers.GetCommercialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // Asks LSPDFR not to offer the callout while the player is within 50 units of the
            // point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_BURGLARY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            // Thresholds are checked in order, so a roll of 72 fails "< 60", passes "< 85" and
            // gives the fleeing scenario.
            int roll = CalloutHelpers.RandomPercent();
            if (roll < 60)
            {
                _burglaryScenario = 0; // compliant
            }
            else if (roll < 85)
            {
                _burglaryScenario = 1; // fleeing
            }
            else
            {
                _burglaryScenario = 2; // aggressive
            }

            Vector3 suspectPos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(5f));
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), suspectPos, MathHelper.GetRandomSingle(0f, 360f));
            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                // Blocking permanent events keeps the ped in the kneeling scenario instead of
                // reacting on its own until HandleSuspectReaction clears its tasks.
                _suspect.BlockPermanentEvents = true;
                Rage.Native.NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_suspect, "CODE_HUMAN_MEDIC_TEND_TO_DEAD", 0, true);
            }

            // The crowbar is placed within 2 units of the point and the suspect within 5.
            Vector3 propPos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(2f));
            _evidenceCrowbar = CalloutHelpers.SpawnEvidenceProp("prop_tool_crowbar", propPos);

            _blip = new Blip(_spawnPoint, 30f)
            {
                Color = Color.Red,
                Alpha = 0.5f
            };
            if (_blip != null && _blip.Exists())
            {
                _blip.IsRouteEnabled = true;
            }

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~r~Burglary Alarm", "Alarm activated at business. Possible forced entry. Use caution approaching.");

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

            // Safety timeout: 5 minutes
            if (!_checkedBuilding && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                // The timer only runs before the building is cleared. For example, 301 seconds
                // after acceptance with no Y press ends as failed. After clearing, Process has no
                // time limit.
                Game.DisplaySubtitle("~y~Suspects have fled the area. Unable to locate. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // If suspect entity does not exist (never spawned or deleted), complete the callout
            if (_suspect == null || !_suspect.Exists())
            {
                // If the suspect is missing before clearing, nothing ends here, and the arrival
                // and clearing steps still run. HandleSuspectReaction then skips ped actions
                // through its existence checks.
                if (_checkedBuilding)
                {
                    // Player cleared the building and suspect is gone - call completes
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Gone");
                    End();
                    return;
                }
            }

            if (_waitingForPlayer)
            {
                // Reached only in the compliant scenario. Moving beyond 200 units counts as a
                // completed call.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }

                // Check if player arrested the suspect
                if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
                {
                    Game.DisplaySubtitle("~g~Suspect arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }

                // Check if suspect is dead
                if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                {
                    Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                    End();
                    return;
                }

                // Returns so the arrival and clearing steps below are skipped once the player is
                // in control of a compliant suspect.
                return;
            }

            // On-scene detection
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f))
            {
                // Runs once: the flag stops the arrival message from repeating every tick.
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Arriving at location. Signs of forced entry visible. Door pried open. Press ~b~Y~y~ to enter and clear.", 6000);
            }

            // Building clearance check
            if (_onScene && !_checkedBuilding && CalloutHelpers.IsPlayerNear(_spawnPoint, 8f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to clear the building.");
                // The key is read only on this tick and only while on foot within 8 units, so
                // pressing Y in a vehicle or from farther away does nothing.
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    // Set before the waits so the timeout and this prompt stop applying even
                    // though the rest of this call pauses.
                    _checkedBuilding = true;
                    Game.DisplaySubtitle("~w~Clearing the building... entry point shows tool marks on the door frame.", 4000);
                    // These waits pause the current fiber for 5 seconds in total, so the reaction
                    // starts only after both messages.
                    GameFiber.Wait(3000);
                    Game.DisplaySubtitle("~r~Movement detected! Suspect located inside!", 3000);
                    GameFiber.Wait(2000);

                    // Suspect reaction based on scenario
                    HandleSuspectReaction();
                }
            }

            // Continue checking for arrest/death after suspect has reacted and player is waiting
            if (_checkedBuilding && _suspectReacted && !_waitingForPlayer && _suspect != null && _suspect.Exists())
            {
                // Covers the fleeing and aggressive scenarios, which never set _waitingForPlayer,
                // and so the waiting branch above does not handle them.
                if (Functions.IsPedArrested(_suspect))
                {
                    Game.DisplaySubtitle("~g~Suspect arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }

                if (_suspect.IsDead)
                {
                    Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                    End();
                    return;
                }
            }
        }

        private void HandleSuspectReaction()
        {
            _suspectReacted = true;

            // Any other scenario value matches no case and only sets _suspectReacted.
            switch (_burglaryScenario)
            {
                case 0: // compliant
                    Game.DisplaySubtitle("~y~Suspect sees you and stands up with hands raised!", 4000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.Tasks.Clear();
                        // The 500 ms pause lets the turn toward the player start before the
                        // hands-up task replaces it. The -1 duration keeps the hands up.
                        _suspect.Face(Game.LocalPlayer.Character);
                        GameFiber.Wait(500);
                        _suspect.Tasks.PutHandsUp(-1, Game.LocalPlayer.Character);
                    }
                    GameFiber.Wait(3000);
                    Game.DisplaySubtitle("~b~Suspect: ~w~Don't shoot! I give up! I'm sorry, I just needed money!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    // Only this case hands control to the waiting branch of Process. The other
                    // cases rely on the final arrest or death check.
                    _waitingForPlayer = true;
                    break;

                case 1: // fleeing
                    Game.DisplaySubtitle("~r~Suspect sees you and bolts for the exit!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.Tasks.Clear();
                        // Unblocking events lets the pursuit take control of the ped after its
                        // kneeling task is cleared.
                        _suspect.BlockPermanentEvents = false;
                        GameFiber.Wait(1000);
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                        Game.DisplaySubtitle("~r~Suspect fleeing on foot! Pursuing!", 3000);
                    }
                    break;

                case 2: // aggressive
                    Game.DisplaySubtitle("~r~Suspect is armed with a weapon! Taking aggressive stance!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.Tasks.Clear();
                        _suspect.BlockPermanentEvents = false;
                        // Roll(60) true gives a knife and false gives a crowbar.
                        string weaponModel = CalloutHelpers.Roll(60) ? "WEAPON_KNIFE" : "WEAPON_CROWBAR";
                        _suspect.Inventory.GiveNewWeapon(weaponModel, 1, true);
                        GameFiber.Wait(1000);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                        Game.DisplaySubtitle("~r~SUSPECT ATTACKING! Defend yourself!", 3000);
                    }
                    break;
            }
        }

        public override void End()
        {
            // Clearing both flags makes any later Process call return at the first guard.
            _isActive = false;
            _waitingForPlayer = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);

            if (_suspect != null && _suspect.Exists())
            {
                // Dismiss hands the suspect back to the game, while the prop is deleted outright.
                _suspect.Dismiss();
            }
            if (_evidenceCrowbar != null && _evidenceCrowbar.Exists())
            {
                _evidenceCrowbar.Delete();
            }

            base.End();
        }
    }
}
