/*
 * Runs a panhandler callout. One persistent homeless ped stands near a commercial point until the
 * player arrives on foot and tells them to move on, and a reaction rolled at acceptance decides
 * whether they leave, flee or attack. OnBeforeCalloutDisplayed chooses the point, and
 * OnCalloutAccepted spawns the ped with a blip attached to it. Process, called repeatedly by the
 * framework, handles the timeout, arrival, the Y-key talk, and the end of a chase or fight. Calm
 * outcomes end inside the talk step, while a chase or fight ends when the ped is arrested or dies.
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
    [CalloutInfo("[OC] Panhandler Complaint", CalloutProbability.Medium)]
    public class PanhandlerComplaint : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _panhandler;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        /// <summary>
        /// Set only when a talk outcome or the chase and fight checks finish the call, so those
        /// checks cannot record a result twice.
        /// </summary>
        private bool _resolved;
        private bool _isActive;
        /// <summary>
        /// UTC acceptance time, used only for the five-minute limit before the player speaks.
        /// </summary>
        private DateTime _calloutStartTime;
        /// <summary>
        /// Reaction rolled once on acceptance; the switch in Process covers 0 to 4, where 0 to 2
        /// end the call at once and 3 or 4 wait for arrest or death.
        /// </summary>
        private int _scenario;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled("[OC] Panhandler Complaint"))
                return false;

            _spawnPoint = CalloutHelpers.GetCommercialSpawnPoint();

            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Panhandler Complaint";
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Panhandler Complaint");
            Main.TrackCalloutStarted("[OC] Panhandler Complaint");

            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            _scenario = CalloutHelpers.GetSuspectReaction();

            // The ped is placed at the safe spot nearest the exact centre; after that, every
            // distance check follows the ped rather than _spawnPoint.
            Vector3 pedSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _panhandler = new Ped(CalloutHelpers.GetRandomHomelessModel(), pedSpawn,
                MathHelper.GetRandomSingle(0f, 360f));

            // Persistence keeps the ped in the world during the drive over, and blocking events
            // keeps them in the standing scenario.
            _panhandler.IsPersistent = true;
            _panhandler.BlockPermanentEvents = true;

            // Make them stand around near the business
            NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(
                _panhandler, "WORLD_HUMAN_BUM_STANDING", 0, true);

            // The blip is attached to the ped, so the marker and its route follow them if they
            // move.
            _blip = new Blip(_panhandler)
            {
                Color = Color.Yellow
            };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Panhandler Complaint",
                "Business owner reports aggressive panhandler bothering customers. Respond and move them along.");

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

            // Example: if the player still has not spoken 301 seconds after acceptance, the call
            // ends as failed. After the talk the limit no longer applies.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Individual left the area on their own. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Panhandler Complaint");
                End();
                return;
            }

            // Before the talk, a missing or dead ped ends the call as failed. Afterwards, a death
            // is left to the resolution block, but a ped that no longer exists still fails here,
            // because this test runs first.
            if (_panhandler == null || !_panhandler.Exists() || (_panhandler.IsDead && !_spoke))
            {
                Statistics.RecordFailed("[OC] Panhandler Complaint");
                End();
                return;
            }

            // Distances are measured from the ped's current position, so both prompts follow a ped
            // that has drifted.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_panhandler.Position, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;

                Game.DisplaySubtitle("~y~You see a panhandler outside the business. Press ~b~Y~y~ to talk to them.", 5000);
            }

            // The prompt repeats every tick within 4 units until Y is pressed outside any vehicle.
            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_panhandler.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to speak with the individual.");

                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    // Set first so the talk cannot restart on a later tick; the waits below hold
                    // this fiber, pausing Process until the dialogue ends.
                    _spoke = true;
                    // Clearing tasks ends the standing scenario so that Face and the later Wander,
                    // pursuit or fight take effect.
                    _panhandler.Tasks.Clear();
                    _panhandler.Face(Game.LocalPlayer.Character);

                    Game.DisplaySubtitle("~b~You: ~w~Hey, the business owner says you've been bothering customers. You need to move along.", 4000);
                    GameFiber.Wait(4500);

                    switch (_scenario)
                    {
                        // In the calm cases the ped wanders off and End runs at once; the
                        // resolution block below then finds _scenario outside 3 and 4 and does
                        // nothing.
                        case 0: // Leave peacefully
                            Game.DisplaySubtitle("~b~Panhandler: ~w~Yeah, yeah... I'm going. Just trying to get by, man.", 4000);
                            GameFiber.Wait(4500);
                            _panhandler.Tasks.Wander();
                            Game.DisplaySubtitle("~g~Individual is leaving peacefully. Code 4.", 3000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Panhandler Complaint");
                            End();
                            break;

                        case 1: // Leave peacefully
                            Game.DisplaySubtitle("~b~Panhandler: ~w~I... I'm sorry. I didn't mean to bother nobody. I'll go.", 4000);
                            GameFiber.Wait(4500);
                            _panhandler.Tasks.Wander();
                            Game.DisplaySubtitle("~g~Individual leaving without issue. Code 4.", 3000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Panhandler Complaint");
                            End();
                            break;

                        case 2: // Moves along
                            Game.DisplaySubtitle("~r~Panhandler: ~w~This is a free country! I'm on public property!", 3500);
                            GameFiber.Wait(4000);
                            Game.DisplaySubtitle("~b~You: ~w~You're blocking the entrance and harassing people. Move or you're getting cited.", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~b~Panhandler: ~w~...whatever. This sucks.", 3000);
                            GameFiber.Wait(3500);
                            _panhandler.Tasks.Wander();
                            Game.DisplaySubtitle("~g~Individual complies after warning. Code 4.", 3000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Panhandler Complaint");
                            End();
                            break;

                        case 3: // Runs
                            Game.DisplaySubtitle("~r~Panhandler: ~w~Nah, I ain't dealing with cops today!", 3000);
                            GameFiber.Wait(3500);
                            Game.DisplaySubtitle("~r~Suspect is running away!", 3000);
                            // Unblocking events lets the pursuit logic control the ped.
                            _panhandler.BlockPermanentEvents = false;
                            LHandle pursuit = Functions.CreatePursuit();
                            Functions.AddPedToPursuit(pursuit, _panhandler);
                            Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                            break;

                        case 4: // Attacks
                            Game.DisplaySubtitle("~r~Panhandler: ~w~You can't tell me what to do! Get outta my face!", 3500);
                            GameFiber.Wait(2000);
                            Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                            _panhandler.BlockPermanentEvents = false;
                            // A true Roll(50) gives a knife and otherwise a pistol, with 100
                            // rounds and the weapon put in hand, before the fight task starts.
                            _panhandler.Inventory.GiveNewWeapon(
                                CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL",
                                100, true);
                            _panhandler.Tasks.FightAgainst(Game.LocalPlayer.Character);
                            break;
                    }
                }
            }

            // Combat/pursuit resolution
            if (_spoke)
            {
                // Checked on every tick after the talk, including the tick in which the talk
                // happened.
                if (_scenario == 3 || _scenario == 4)
                {
                    if (!_resolved)
                    {
                        if (_panhandler != null && _panhandler.Exists() && Functions.IsPedArrested(_panhandler))
                        {
                            _resolved = true;
                            Game.DisplaySubtitle("~g~Subject arrested. Code 4.", 4000);
                            Statistics.RecordCompleted("[OC] Panhandler Complaint");
                            End();
                            return;
                        }

                        // A death after the talk counts as completed, with no subtitle, unlike a
                        // death before it.
                        if (_panhandler != null && _panhandler.Exists() && _panhandler.IsDead)
                        {
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Panhandler Complaint");
                            End();
                        }
                    }
                }
            }
        }

        public override void End()
        {
            // Clearing _isActive makes any later Process call return at its first check.
            _isActive = false;

            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);

            // Dismiss releases the ped to the game rather than deleting it outright.
            if (_panhandler != null && _panhandler.Exists())
                _panhandler.Dismiss();

            base.End();
        }
    }
}
