/*
 * Runs a shoplifting callout. When offered, it picks a commercial location; on acceptance it
 * spawns a store employee, a nearby suspect and a case prop as evidence. Process is polled every
 * tick and moves through its flags in a fixed order: arrival sets _onScene, talking to the
 * employee sets _spokeToEmployee, and confronting the suspect sets _spokeToSuspect and runs
 * HandleSuspectReaction. Reactions 0 to 2 leave the suspect standing and set _waitingForPlayer,
 * while 3 and 4 start a pursuit or a fight that later ticks watch for an arrest or a death. Every
 * End call made from Process first records a Statistics result and a history entry.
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
    [CalloutInfo("[OC] Shoplifting In Progress", CalloutProbability.Medium)]
    public class ShopliftingInProgress : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Ped _employee;
        private Blip _blip;
        private Rage.Object _stolenGoods;
        /// <summary>
        /// True from acceptance until End; Process returns at once while it is false.
        /// </summary>
        private bool _isActive;
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set only by reactions 0 to 2; once true, Process checks just for the player leaving, an
        /// arrest or a death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        private bool _spokeToEmployee;
        private bool _spokeToSuspect;
        /// <summary>
        /// Rolled once on acceptance. HandleSuspectReaction acts on 0 to 4, and values 3 and 4 also
        /// turn on the post-confrontation watch in Process.
        /// </summary>
        private int _suspectReaction;

        /// <summary>
        /// One name serves as the enable key, the dispatch message and the key for statistics and
        /// history, so these stay in step.
        /// </summary>
        private const string CalloutName = "[OC] Shoplifting In Progress";

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here stops the callout from being offered at all when Main.IsEnabled
            // reports it off.
            if (!Main.IsEnabled(CalloutName))
                return false;

            _spawnPoint = CalloutHelpers.GetCommercialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // LSPDFR does not offer the callout while the player is already within 50 units of the
            // point.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_THEFT IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
			Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // The reaction is fixed here, before the player arrives, so nothing the player does on
            // scene changes it.
            _suspectReaction = CalloutHelpers.GetSuspectReaction();

            // Setup store employee
            Vector3 employeePos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _employee = new Ped(CalloutHelpers.GetRandomFemaleModel(), employeePos, 0f);
            if (_employee != null && _employee.Exists())
            {
                // Persistence keeps the game from removing the ped while the callout runs.
                // Blocking permanent events keeps the ped in its scenario instead of reacting to
                // the world.
                _employee.IsPersistent = true;
                _employee.BlockPermanentEvents = true;
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_employee, "WORLD_HUMAN_STAND_MOBILE", 0, true);
            }

            // Setup suspect - stands nearby with stolen goods
            Vector3 suspectPos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(8f));
            // The suspect stands at a random point within 8 units of the spawn point, snapped to a
            // safe ped position, with heading 180.
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), suspectPos, 180f);
            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                _suspect.BlockPermanentEvents = true;
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(_suspect, "WORLD_HUMAN_STAND_IMPATIENT", 0, true);
            }

            // Spawn stolen goods prop near suspect
            Vector3 goodsPos = suspectPos.Around(1f);
            // The prop is placed within 1 unit of the suspect's snapped position and is deleted in
            // End.
            _stolenGoods = CalloutHelpers.SpawnEvidenceProp("prop_ld_case_01", goodsPos);

            // A 30-unit, half-transparent area blip with a route; the route is switched off on
            // arrival.
            _blip = new Blip(_spawnPoint, 30f)
            {
                Color = Color.Yellow,
                Alpha = 0.5f
            };
            if (_blip != null && _blip.Exists())
                _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Shoplifting In Progress",
                "Store employee reports a shoplifter still on premises. Respond.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();
            // Once the callout has ended, any further tick exits here.
            if (!_isActive || _resolved) return;

            // The 300-second (five-minute) limit applies only until the employee has been spoken
            // to. After that the callout has no time limit.
            if (!_spokeToEmployee && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Suspect has fled the area. Unable to locate. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
				Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // Check if suspect still exists
            if (_suspect == null || !_suspect.Exists())
            {
                // A missing suspect ends the callout only after the confrontation. Before that,
                // Process just returns on each tick.
                if (_spokeToSuspect)
                {
                    Statistics.RecordCompleted(CalloutName);
					Main.RecordCalloutHistory(CalloutName, "Suspect Gone");
                    End();
                }
                return;
            }

            // This is checked before any stage logic, so the suspect's death at any point ends the
            // callout.
            if (_suspect.IsDead)
            {
                Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 4000);
                Statistics.RecordCompleted(CalloutName);
				Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                End();
                return;
            }

            // Wait for player to decide
            if (_waitingForPlayer)
            {
                // Driving more than 200 units away after the reaction counts as a completed call.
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
                    Game.DisplaySubtitle("~g~Shoplifter arrested. Evidence collected. Code 4.", 3000);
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
                }
                return;
            }

            // Arrival check
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f))
            {
                // _onScene makes this block run once, the first time the player comes within 25
                // units of the spawn point.
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists())
                    _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Store employee is outside waving you down. " +
                    "Talk to the ~b~employee~y~ first (press ~b~Y~y~).", 6000);
            }

            // Talk to employee first
            if (_onScene && !_spokeToEmployee)
            {
                // Talking requires being within 4 units of the employee's current position,
                // pressing Y and being on foot.
                if (_employee != null && _employee.Exists() &&
                    CalloutHelpers.IsPlayerNear(_employee.Position, 4f))
                {
                    Game.DisplayHelp("Press ~b~Y~w~ to talk to the store employee.");
                    if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                    {
                        _spokeToEmployee = true;
                        _employee.Tasks.Clear();
                        _employee.Face(Game.LocalPlayer.Character);
                        Game.DisplaySubtitle("~p~Employee: ~w~Thank God you're here! That person stole " +
                            "merchandise and is still right over there!", 5000);
                        // GameFiber.Wait pauses the fiber running Process, so the subtitles appear
                        // in order and this tick returns only after about 11 seconds.
                        GameFiber.Wait(5500);
                        Game.DisplaySubtitle("~p~Employee: ~w~I saw them stuff items in their jacket " +
                            "and walk out. The stolen goods are right by them on the ground!", 5000);
                        GameFiber.Wait(5500);
                        Game.DisplaySubtitle("~y~Approach the ~r~suspect~y~ and press ~b~Y~y~ to confront them.", 4000);
                    }
                }
            }

            // Then talk to suspect
            if (_spokeToEmployee && !_spokeToSuspect)
            {
                // Gated on _spokeToEmployee, which enforces the employee-then-suspect order. The
                // same 4-unit, Y-key and on-foot rules apply.
                if (_suspect != null && _suspect.Exists() &&
                    CalloutHelpers.IsPlayerNear(_suspect.Position, 4f))
                {
                    Game.DisplayHelp("Press ~b~Y~w~ to confront the suspect.");
                    if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                    {
                        _spokeToSuspect = true;
                        _suspect.Tasks.Clear();
                        _suspect.Face(Game.LocalPlayer.Character);

                        Game.DisplaySubtitle("~b~You: ~w~Police. The store says you took merchandise " +
                            "without paying. What's going on?", 4500);
                        GameFiber.Wait(5000);

                        HandleSuspectReaction();
                    }
                }
            }

            // Check if suspect ran off after being confronted
            if (_spokeToSuspect && !_waitingForPlayer && (_suspectReaction == 3 || _suspectReaction == 4))
            {
                if (_suspect != null && _suspect.Exists())
                {
                    if (Functions.IsPedArrested(_suspect))
                    {
                        Game.DisplaySubtitle("~g~Shoplifter arrested. Code 4.", 3000);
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
        }

        /// <summary>
        /// Plays the dialogue for the rolled reaction using blocking waits. A value outside 0 to 4
        /// matches no case, so no flag changes.
        /// </summary>
        private void HandleSuspectReaction()
        {
            switch (_suspectReaction)
            {
                case 0: // Compliant - admits it
                    Game.DisplaySubtitle("~b~Suspect: ~w~Alright officer, I messed up. Here, it's all " +
                        "right there. I'm sorry, I won't do it again.", 5000);
                    GameFiber.Wait(5500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. " +
                        "Collect evidence if needed.", 5000);
                    // Reactions 0, 1 and 2 all end by setting this flag, which hands control to
                    // the waiting branch in Process.
                    _waitingForPlayer = true;
                    break;

                case 1: // Confused - didn't mean to, just confused
                    Game.DisplaySubtitle("~b~Suspect: ~w~I... I wasn't stealing! I forgot it was in my hand, " +
                        "I swear! I was going to pay!", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~Sir, the merchandise is on the ground next to you. " +
                        "Outside the store.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Suspect: ~w~...okay. Okay, I'm sorry. What do you need me to do?", 3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. " +
                        "Collect evidence if needed.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 2: // Refuses to cooperate
                    Game.DisplaySubtitle("~r~Suspect: ~w~This is profiling! I didn't do anything wrong! " +
                        "That employee has it out for me!", 5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle("~b~You: ~w~Sir, the stolen items are right there on the ground. " +
                        "I have a witness statement.", 4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle("~r~Suspect: ~w~...whatever. I want a lawyer. I'm not saying anything else.", 4000);
                    GameFiber.Wait(4500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. " +
                        "Collect evidence if needed.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3: // Attempts to flee
                    Game.DisplaySubtitle("~r~Suspect: ~w~I'm not going to jail for this!", 3000);
                    GameFiber.Wait(2500);
                    Game.DisplaySubtitle("~r~Suspect is fleeing! Stolen goods left behind as evidence!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        // Clearing BlockPermanentEvents lets the ped react to the world again
                        // before it is added to an LSPDFR pursuit made active for the player.
                        _suspect.BlockPermanentEvents = false;
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;

                case 4: // Hostile - pulls weapon
                    Game.DisplaySubtitle("~r~Suspect reaches into waistband!", 2500);
                    GameFiber.Wait(2000);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        // CalloutHelpers.Roll(50) picks the knife or the pistol. The weapon is
                        // given with 100 ammo and equipped at once, then the suspect attacks the
                        // player.
                        _suspect.Inventory.GiveNewWeapon(
                            CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL",
                            100, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears the flags so later ticks stop at the guard, then resets the active callout name
        /// and removes the blip. It dismisses the peds so the game can reclaim them and deletes the
        /// prop before calling base.End. Each entity is checked for existence first because it may
        /// already be gone.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            _waitingForPlayer = false;
			Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            if (_employee != null && _employee.Exists()) _employee.Dismiss();
            if (_stolenGoods != null && _stolenGoods.Exists()) _stolenGoods.Delete();
            base.End();
        }
    }
}
