/*
 * Runs a noise-complaint callout. Four persistent peds drink near a residential point until the
 * player tells them to quiet down, and a reaction rolled at acceptance decides what happens next.
 * OnBeforeCalloutDisplayed picks the point, and OnCalloutAccepted spawns the peds, the blip and
 * the reaction. Process, called repeatedly by the callout framework, moves through arrival, the
 * Y-key talk, HandleReaction and the end checks. The boolean fields carry state between those
 * calls, and End clears the active flags, releases the blip and dismisses every ped that still
 * exists.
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
    [CalloutInfo("[OC] Noise Complaint", CalloutProbability.Low)]
    public class NoiseComplaint : Callout
    {
        /// <summary>
        /// Centre of the party, chosen once before display; the blip, every ped spawn and all
        /// distance checks are measured from it.
        /// </summary>
        private Vector3 _spawnPoint;
        /// <summary>
        /// Holds four peds, but only index 0 is ever chased, armed, or checked for arrest or death;
        /// the other three only stand around.
        /// </summary>
        private Ped[] _partyGoers;
        private Blip _blip;
        /// <summary>
        /// Cleared by End so that a Process call after ending returns at its first check.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// UTC start of the callout, used only for the five-minute timeout that applies before the
        /// player speaks.
        /// </summary>
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set by HandleReaction for the calm outcomes 0 to 2; while it is true, Process only
        /// watches for the player leaving or ped 0 being arrested.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        private bool _spoke;
        /// <summary>
        /// Reaction rolled once on acceptance; HandleReaction's switch covers values 0 to 4, and 3
        /// or 4 also send Process into the death and arrest checks.
        /// </summary>
        private int _scenario;

        private const string CalloutName = "[OC] Noise Complaint";

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here keeps a disabled callout from being offered at all.
            if (!Main.IsEnabled(CalloutName))
                return false;

            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();

            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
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

            _partyGoers = new Ped[4];

            for (int i = 0; i < _partyGoers.Length; i++)
            {
                // Each ped gets its own random point within 2 units of the centre, passed through
                // GetSafePedSpawnPoint, so the four do not stack on one spot.
                Vector3 pos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(2f));
                _partyGoers[i] = new Ped(CalloutHelpers.GetRandomMaleModel(), pos, MathHelper.GetRandomSingle(0f, 360f));

                // A ped that failed to spawn keeps its slot, which is why every later loop and
                // every index 0 check tests null and Exists first.
                if (_partyGoers[i] != null && _partyGoers[i].Exists())
                {
                    // Persistence keeps the peds in the world while the player travels, and
                    // blocking permanent events keeps them in the looped drinking animation
                    // instead of reacting to their surroundings.
                    _partyGoers[i].IsPersistent = true;
                    _partyGoers[i].BlockPermanentEvents = true;
                    _partyGoers[i].Tasks.PlayAnimation(
                        "amb@world_human_drinking@beer@male@base", "base", 4f, AnimationFlags.Loop);
                }
            }

            // The 30-unit area blip marks the party rather than one ped, drawn at half alpha.
            _blip = new Blip(_spawnPoint, 30f)
            {
                Color = Color.Yellow,
                Alpha = 0.5f
            };
            if (_blip != null && _blip.Exists())
                _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Noise Complaint",
                "Neighbors report loud party. Respond and advise them to lower the noise.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();

            // Once End has run or a hostile outcome is resolved, later ticks do nothing.
            if (!_isActive || _resolved) return;

            // Example: if the callout was accepted at time T and the player still has not spoken
            // at T plus 301 seconds, it ends as failed. Once Y is pressed the clock no longer
            // counts, so a chase or fight can run past five minutes.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Party has dispersed on its own. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // This check comes before the arrival and talk steps and always returns, so after a
            // calm outcome those prompts never show again.
            if (_waitingForPlayer)
            {
                // Moving more than 200 units away counts as the player closing the call, recorded
                // as completed.
                if (!CalloutHelpers.IsPlayerNear(_spawnPoint, 200f))
                {
                    Game.DisplaySubtitle("~y~Leaving the scene. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Completed");
                    End();
                    return;
                }

                // The player may still arrest ped 0 after a calm outcome; arrests of the other
                // three are not checked.
                if (_partyGoers != null && _partyGoers[0] != null && _partyGoers[0].Exists()
                    && Functions.IsPedArrested(_partyGoers[0]))
                {
                    Game.DisplaySubtitle("~g~Subject arrested. Code 4.", 3000);
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Arrest");
                    End();
                    return;
                }

                return;
            }

            // Fires once, at 20 units: it turns off the route and describes the scene.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                Main.TrackOnScene();
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;

                Game.DisplaySubtitle("~y~Group of people partying loudly. Approach and press ~b~Y~y~ to tell them to keep it down.", 5000);
            }

            // The help prompt repeats every tick within 5 units until Y is pressed on foot; from a
            // vehicle the key does nothing.
            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_spawnPoint, 5f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to address the group.");

                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    // Set before the dialogue so that, after HandleReaction returns, later ticks
                    // skip this block and the timeout.
                    _spoke = true;

                    if (_partyGoers != null)
                    {
                        foreach (Ped pg in _partyGoers)
                        {
                            // Clearing tasks stops the looped drinking animation so the poses from
                            // HandleReaction can take over.
                            if (pg != null && pg.Exists())
                                pg.Tasks.Clear();
                        }
                    }

                    Game.DisplaySubtitle("~b~You: ~w~Folks, we've had noise complaints from the neighbors. You need to keep it down.", 4000);
                    // GameFiber.Wait holds this fiber, so the whole Process call pauses until the
                    // line has been shown.
                    GameFiber.Wait(4500);

                    HandleReaction();
                }
            }

            // Runs in the same tick that HandleReaction returns, so a hostile outcome is checked
            // at once and again on every later tick.
            if (_spoke && !_waitingForPlayer)
            {
                // During combat/pursuit scenarios, check if resolved
                if (_scenario == 3 || _scenario == 4)
                {
                    // Only index 0 can end the call here.
                    if (_partyGoers != null && _partyGoers[0] != null && _partyGoers[0].Exists())
                    {
                        // Death is tested before arrest, so a dead ped is reported as down rather
                        // than arrested.
                        if (_partyGoers[0].IsDead)
                        {
                            _resolved = true;
                            Game.DisplaySubtitle("~r~Subject is down. Others dispersing. Code 4.", 4000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Subject Down");
                            End();
                            return;
                        }

                        if (Functions.IsPedArrested(_partyGoers[0]))
                        {
                            _resolved = true;
                            Game.DisplaySubtitle("~g~Suspect arrested. Others have dispersed. Code 4.", 4000);
                            Statistics.RecordCompleted(CalloutName);
                            Main.RecordCalloutHistory(CalloutName, "Arrest");
                            End();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the party's reply for the rolled _scenario. Values 0 to 2 calm the group and hand
        /// control to the player through _waitingForPlayer. Values 3 and 4 turn ped 0 hostile and
        /// leave the ending to the checks at the bottom of Process.
        /// </summary>
        private void HandleReaction()
        {
            switch (_scenario)
            {
                case 0: // Leave peacefully
                    Game.DisplaySubtitle("~b~Party-goer: ~w~Oh sorry officer, we didn't realize it was that late. We'll wrap it up.", 4000);
                    GameFiber.Wait(4500);
                    if (_partyGoers != null)
                    {
                        foreach (Ped pg in _partyGoers)
                        {
                            if (pg != null && pg.Exists())
                                CalloutHelpers.SetPedIdleScenario(pg, "WORLD_HUMAN_STAND_MOBILE");
                        }
                    }
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 1: // Leave peacefully
                    Game.DisplaySubtitle("~b~Party-goer: ~w~Oh man, we... we didn't think anyone could hear us. Sorry, sorry.", 4000);
                    GameFiber.Wait(4500);

                    if (_partyGoers != null)
                    {
                        foreach (Ped pg in _partyGoers)
                        {
                            if (pg != null && pg.Exists())
                                CalloutHelpers.SetPedIdleScenario(pg, "WORLD_HUMAN_STAND_MOBILE");
                        }
                    }
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                // Gives the same handoff as 0 and 1 after a longer exchange, with the peds
                // standing angry instead.
                case 2: // Argues, then complies
                    Game.DisplaySubtitle("~r~Party-goer: ~w~Man, screw the neighbors! It's only midnight!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~I'm not asking. Turn it down or you're getting cited.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Party-goer: ~w~...whatever, fine. Killing the vibe.", 4000);
                    GameFiber.Wait(4500);
                    if (_partyGoers != null)
                    {
                        foreach (Ped pg in _partyGoers)
                        {
                            if (pg != null && pg.Exists())
                                CalloutHelpers.SetPedIdleScenario(pg, "WORLD_HUMAN_STAND_ANGRY");
                        }
                    }
                    Game.DisplaySubtitle("~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.", 5000);
                    _waitingForPlayer = true;
                    break;

                case 3: // Runs away
                    Game.DisplaySubtitle("~r~Party-goer: ~w~You ain't shutting us down!", 3000);
                    GameFiber.Wait(3500);
                    Game.DisplaySubtitle("~r~One individual is running away!", 3000);

                    if (_partyGoers != null && _partyGoers[0] != null && _partyGoers[0].Exists())
                    {
                        // Unblocking events lets the pursuit logic control ped 0; the other peds
                        // stay where they are.
                        _partyGoers[0].BlockPermanentEvents = false;
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _partyGoers[0]);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;

                case 4: // Attacks
                    Game.DisplaySubtitle("~r~Party-goer: ~w~Get out of here before I MAKE you leave!", 3000);
                    // The 2-second wait is shorter than the 3-second subtitle, so the armed
                    // warning replaces the threat early.
                    GameFiber.Wait(2000);
                    Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);

                    if (_partyGoers != null && _partyGoers[0] != null && _partyGoers[0].Exists())
                    {
                        _partyGoers[0].BlockPermanentEvents = false;
                        // A true Roll(50) gives a knife and otherwise a pistol, with 100 rounds
                        // and the weapon put in hand, before the ped is set to fight the player.
                        _partyGoers[0].Inventory.GiveNewWeapon(
                            CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL",
                            100, true);
                        _partyGoers[0].Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        public override void End()
        {
            _isActive = false;
            // Clearing both flags leaves Process returning at its first check if the framework
            // calls it again.
            _waitingForPlayer = false;

            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);

            if (_partyGoers != null)
            {
                foreach (var pg in _partyGoers)
                {
                    // Dismiss hands each surviving ped back to the game rather than deleting it on
                    // the spot.
                    if (pg != null && pg.Exists())
                        pg.Dismiss();
                }
            }

            // base.End runs last, after this class has released its own blip and peds.
            base.End();
        }
    }
}
