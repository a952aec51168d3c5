/*
 * Runs a crisis callout with one persistent male subject at an urban point. The player must reach
 * him with no weapon equipped and press Y three times. Each press plays one stage of a scripted
 * dialogue; the third stage resolves the callout as completed. A 300-second timeout applies only
 * until the first talk. The callout fails if the subject dies or vanishes. Any equipped weapon
 * makes him cower and blocks the talk.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using WeldaNia.Utils;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Mental Health Crisis", CalloutProbability.High)]
    public class MentalHealthCrisis : Callout
    {
        private Vector3 _spawnPoint;
        private Ped _subject;
        private Blip _blip;
        private bool _onScene;
        private bool _resolved;
        private bool _interacting;
        /// <summary>
        /// Counts completed Y presses: 0 before any talk, and 3 resolves the callout.
        /// </summary>
        private int _dialogueStage;
        private bool _isActive;
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled("[OC] Mental Health Crisis")) return false;

            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = "[OC] Mental Health Crisis";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Mental Health Crisis");
            Main.TrackCalloutStarted("[OC] Mental Health Crisis");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;

            Vector3 safeSpawn = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint);
            _subject = new Ped(CalloutHelpers.GetRandomMaleModel(), safeSpawn, 0f);
            if (_subject != null && _subject.Exists())
            {
                _subject.IsPersistent = true;
                // Blocked events keep the subject from reacting to the world until the player
                // draws a weapon.
                _subject.BlockPermanentEvents = true;
            }

            _blip = new Blip(_subject) { Color = Color.Blue };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~p~Mental Health Crisis",
                "Person in distress. ~r~DO NOT draw weapon. ~w~Approach calmly and talk them down.");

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
            // Only runs before the first talk, so once the player has spoken the callout can no
            // longer time out.
            if (_dialogueStage == 0 && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300.0)
            {
                Game.DisplaySubtitle("~y~Individual has left the area on their own. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Mental Health Crisis");
                End();
                return;
            }

            // Checked before any dialogue, so a subject who dies during the weapon-triggered panic
            // fails the callout.
            if (_subject == null || !_subject.Exists() || _subject.IsDead)
            {
                Game.DisplaySubtitle("~r~Subject is down. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Mental Health Crisis");
                End();
                return;
            }

            if (!_onScene && _subject != null && _subject.Exists() && CalloutHelpers.IsPlayerNear(_subject.Position, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                _dialogueStage = 0;
                Game.DisplaySubtitle("~p~Person is in visible distress. Approach slowly. ~r~DO NOT draw your weapon.", 6000);
                Game.DisplayHelp("~r~WARNING: Drawing your weapon will cause the person to panic!");
            }

            // Checked on every tick while on scene, so drawing a weapon at any time repeats the
            // warning. Nothing restores BlockPermanentEvents afterwards, and the cower duration of
            // -1 has no set end.
            if (_onScene && _subject != null && _subject.Exists() &&
                Game.LocalPlayer.Character.Inventory.EquippedWeapon != null)
            {
                Game.DisplaySubtitle("~r~PUT YOUR WEAPON AWAY! You're escalating the situation!", 3000);

                _subject.BlockPermanentEvents = false;
                _subject.Tasks.Cower(-1);
            }

            if (_onScene && !_resolved && _subject != null && _subject.Exists() &&
                CalloutHelpers.IsPlayerNear(_subject.Position, 5f))
            {
                // An equipped weapon cancels the talk for this tick, so the player must holster
                // before Y does anything.
                if (Game.LocalPlayer.Character.Inventory.EquippedWeapon != null) return;

                if (!_interacting)
                {
                    Game.DisplayHelp("Press ~b~Y~w~ to talk calmly.");
                    if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                    {
                        _interacting = true;
                        // The stage advances before the switch, so presses map to stages 1, 2 and
                        // 3. After stage 3 sets _resolved, the early return above stops further
                        // presses.
                        _dialogueStage++;

                        switch (_dialogueStage)
                        {
                            case 1:
                                Game.DisplaySubtitle("~b~You: ~w~Hey. I'm here to help. Can you tell me your name?", 4000);
                                GameFiber.Wait(4500);
                                Game.DisplaySubtitle("~p~Person: ~w~*sobbing* ...just leave me alone...", 4000);
                                break;
                            case 2:
                                Game.DisplaySubtitle("~b~You: ~w~I hear you. I'm not going anywhere. Take your time.", 4000);
                                GameFiber.Wait(4500);
                                Game.DisplaySubtitle("~p~Person: ~w~Nobody cares... everything is falling apart...", 4000);
                                break;
                            case 3:
                                Game.DisplaySubtitle("~b~You: ~w~I care. That's why I'm here. Let's get you some help, okay?", 4000);
                                GameFiber.Wait(4500);
                                Game.DisplaySubtitle("~p~Person: ~w~*deep breath* ...okay... okay.", 4000);
                                GameFiber.Wait(4500);

                                Game.DisplaySubtitle("~g~Person agrees to come with you. Requesting crisis unit. Code 4.", 4000);
                                _resolved = true;
                                Statistics.RecordCompleted("[OC] Mental Health Crisis");
                                // The extra wait lets the closing subtitle show before End
                                // dismisses the subject.
                                GameFiber.Wait(3000);
                                End();
                                break;
                        }
                        // Reset after every stage, so the next press can start the next stage.
                        _interacting = false;
                    }
                }
            }
        }

        public override void End()
        {
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss hands the subject back to the game rather than deleting him.
            if (_subject != null && _subject.Exists()) _subject.Dismiss();
            base.End();
        }
    }
}
