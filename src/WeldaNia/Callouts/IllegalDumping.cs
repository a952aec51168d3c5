/*
 * Runs an illegal-dumping callout from offer to close: a van and a suspect are spawned at an urban
 * point, the suspect is confronted on a key press, and the call ends in one of five outcomes.
 * Process runs repeatedly and works through stages kept in flags: arrival within 25 units,
 * confrontation within 5 units, and, for the flee and fight outcomes, watching for arrest or
 * death. The outcome is rolled once when the call is accepted and is read only after the
 * confrontation. End is the single exit: it clears the active flag, so later Process calls return
 * at once, and it releases the blip, suspect and van.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using WeldaNia.Utils;
using Rage;

namespace WeldaNia.Callouts
{
    /// <summary>
    /// Registers the callout with the callout system under the same display name that CalloutName
    /// holds, at medium probability.
    /// </summary>
    [CalloutInfo("[OC] Illegal Dumping", CalloutProbability.Medium)]
    public class IllegalDumping : Callout
    {
        /// <summary>
        /// One string serves as the enable key, the statistics key, the started-callout record and
        /// the on-screen message.
        /// </summary>
        private const string CalloutName = "[OC] Illegal Dumping";
        private Vector3 _spawnPoint;
        private Ped _suspect;
        private Vehicle _truck;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;
        /// <summary>
        /// Set once in OnCalloutAccepted and read only by the confrontation switch and the
        /// resolution block below.
        /// </summary>
        private int _scenario; // 0=cleanup, 1=ashamed, 2=defensive, 3=flee, 4=fight
        /// <summary>
        /// Measured in seconds from acceptance, so 300 is five minutes; Process applies it only
        /// until the player has spoken to the suspect.
        /// </summary>
        private const float CALLOUT_TIMEOUT = 300f;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here keeps a disabled callout from ever being offered.
            if (!Main.IsEnabled(CalloutName)) return false;
            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // Keeps the offer from appearing when the player is already within 50 units of the
            // scene.
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // Rolled at acceptance rather than at confrontation, so the outcome is already fixed
            // when the player arrives.
            _scenario = CalloutHelpers.GetSuspectReaction();

            // Spawn utility truck (actually a van)
            _truck = new Vehicle("BURRITO3", _spawnPoint, MathHelper.GetRandomSingle(0f, 360f));
            _truck.IsPersistent = true;

            // Suspect standing at truck back
            Vector3 suspectPos = _truck.RearPosition + (_truck.RearPosition - _truck.Position).ToNormalized() * 2f;
            // The suspect's heading is the van's heading turned by 180 degrees.
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), suspectPos, _truck.Heading + 180f);
            _suspect.IsPersistent = true;
            // Stops the suspect from reacting to the world before the confrontation; the flee and
            // fight branches turn this off again.
            _suspect.BlockPermanentEvents = true;

            // Suspect doing stuff near truck
            _suspect.Tasks.PlayAnimation("mini@repair", "fixing_a_player", 4.0f, AnimationFlags.Loop);

            // Blip
            _blip = new Blip(_suspect) { Color = Color.Orange };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~o~Illegal Dumping", "Reports of illegal dumping in the area. Suspect seen unloading from a van.");
            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            // After End or a resolved outcome, every later call stops here.
            if (!_isActive || _resolved) return;

            // Check timeout
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > CALLOUT_TIMEOUT)
            {
                Game.DisplaySubtitle("~y~Suspect left the area. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                End();
                return;
            }

            // Check if suspect removed
            if (_suspect == null || !_suspect.Exists() || (_suspect.IsDead && !_spoke))
            {
                Statistics.RecordFailed(CalloutName);
                End();
                return;
            }

            // Player arrives
            if (!_onScene && CalloutHelpers.IsPlayerNear(_suspect.Position, 25f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~You see someone unloading items from a van. Press ~b~Y~y~ to confront them.", 5000);
            }

            // Conversation
            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_suspect.Position, 5f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to confront suspect.");
                // The prompt shows every tick within 5 units, but the confrontation starts only
                // while Y is held and the player is on foot.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);
                    Game.DisplaySubtitle("~b~You: ~w~What are you doing here? This is illegal dumping.", 3500);
                    // GameFiber.Wait blocks this Process call, so no timeout or distance checks
                    // run during the dialogue; each wait is 500 ms longer than the subtitle before
                    // it, so lines do not overlap.
                    GameFiber.Wait(4000);

                    // Cases 0 to 2 resolve and end inside this call, while cases 3 and 4 leave
                    // _resolved false and hand off to the tracking block below.
                    switch (_scenario)
                    {
                        case 0: // Cleanup compliant
                            Game.DisplaySubtitle("~b~Suspect: ~w~Oh man, I'm sorry officer. My boss told me to dump it here. I'll clean it up!", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~g~Citation issued for illegal dumping. Suspect is cleaning up. Code 4.", 4000);
                            _resolved = true;
                            Statistics.RecordCompleted(CalloutName);
                            End();
                            break;
                        case 1: // Ashamed
                            Game.DisplaySubtitle("~b~Suspect: ~w~I... the dump was closed and I didn't know what else to do. I'm sorry!", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~g~Citation issued. Suspect loading items back into van. Code 4.", 4000);
                            _resolved = true;
                            Statistics.RecordCompleted(CalloutName);
                            End();
                            break;
                        case 2: // Defensive
                            Game.DisplaySubtitle("~r~Suspect: ~w~Everyone dumps here! Why are you hassling ME?!", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~b~You: ~w~Because I caught YOU. Load it back up or you're getting more than a citation.", 4000);
                            GameFiber.Wait(4500);
                            Game.DisplaySubtitle("~b~Suspect: ~w~...fine. Whatever.", 3000);
                            GameFiber.Wait(3500);
                            Game.DisplaySubtitle("~g~Citation issued. Suspect complying. Code 4.", 4000);
                            _resolved = true;
                            Statistics.RecordCompleted(CalloutName);
                            End();
                            break;
                        case 3: // Flee
                            Game.DisplaySubtitle("~r~Suspect: ~w~Screw this!", 2000);
                            GameFiber.Wait(2500);
                            Game.DisplaySubtitle("~r~Suspect is fleeing in the vehicle!", 3000);
                            _suspect.BlockPermanentEvents = false;
                            // Seat index -1 is the driver's seat, so the suspect drives the van
                            // away.
                            _suspect.Tasks.EnterVehicle(_truck, -1);
                            GameFiber.Wait(3000);
                            // The pursuit starts after a 3 second wait that gives the suspect time
                            // to get into the van.
                            LHandle pursuit = Functions.CreatePursuit();
                            Functions.AddPedToPursuit(pursuit, _suspect);
                            Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                            break;
                        case 4: // Fight
                            Game.DisplaySubtitle("~r~Suspect: ~w~I ain't going to jail for this!", 2000);
                            GameFiber.Wait(2000);
                            Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                            _suspect.BlockPermanentEvents = false;
                            // The roll picks either a knife or a pistol; the weapon comes with 100
                            // rounds and is equipped at once.
                            _suspect.Inventory.GiveNewWeapon(CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                            _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                            break;
                    }
                }
            }

            // Track resolution for complex scenarios
            if (_spoke && (_scenario == 3 || _scenario == 4))
            {
                if (!_resolved)
                {
                    if (_suspect != null && _suspect.Exists() && Functions.IsPedArrested(_suspect))
                    {
                        _resolved = true;
                        Game.DisplaySubtitle("~g~Suspect arrested. Code 4.", 4000);
                        Statistics.RecordCompleted(CalloutName);
                        End();
                    }
                    else if (_suspect != null && _suspect.Exists() && _suspect.IsDead)
                    {
                        _resolved = true;
                        Statistics.RecordCompleted(CalloutName);
                        End();
                    }
                }
            }
        }

        public override void End()
        {
            // Cleared first so that Process returns early on any later tick.
            _isActive = false;
            // Resets the shared active-callout name that other callouts and the main class can
            // read.
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Existence is checked before Dismiss because the entities may already have been
            // removed from the world.
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            if (_truck != null && _truck.Exists()) _truck.Dismiss();
            base.End();
        }
    }
}
