/*
 * Runs an unattended-package call. After an enable check and a spawn point are set, acceptance
 * spawns a frozen briefcase prop with an orange route blip, and one roll fixes which of two
 * outcomes it will have. Process polls every tick: first it checks a five-minute timeout and
 * whether the prop has vanished, then it watches for the player coming within 20 m (route guidance
 * off) and then within 3 m on foot pressing Y. That press plays the chosen outcome through
 * blocking waits and ends the call as completed. Every exit goes through End, which clears the
 * shared active-callout name and removes the blip and prop.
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
    [CalloutInfo("[OC] Suspicious Package", CalloutProbability.High)]
    public class SuspiciousPackage : Callout
    {
        private Vector3 _spawnPoint;
        private Rage.Object _package;
        private Blip _blip;
        private bool _onScene;
        private bool _investigated;
        /// <summary>
        /// Set only after a finished investigation, so Process stops at its first check from then
        /// on.
        /// </summary>
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;
        /// <summary>
        /// Outcome fixed at acceptance: 1 means narcotics and a firearm are found, 0 means a
        /// harmless briefcase.
        /// </summary>
        private int _scenario;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here keeps the callout from being offered at all.
            if (!Main.IsEnabled("[OC] Suspicious Package"))
                return false;

            _spawnPoint = CalloutHelpers.GetUrbanSpawnPoint();

            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // The call is not offered when the player is already within 50 m of the spawn point.
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = "[OC] Suspicious Package";
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Suspicious Package");
            Main.TrackCalloutStarted("[OC] Suspicious Package");

            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // Decided once per call: a true Roll(20) gives the evidence outcome (1), false the
            // harmless one (0).
            _scenario = CalloutHelpers.Roll(20) ? 1 : 0;

            _package = new Rage.Object("prop_security_case_01", _spawnPoint);
            _package.IsPersistent = true;
            // Persistent so the game does not clean the prop up before the player arrives, and
            // frozen so it stays where it spawned.
            _package.IsPositionFrozen = true;

            _blip = new Blip(_package)
            {
                Color = Color.Orange,
            };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~o~Suspicious Package",
                "Report of an unattended package/bag left in a public area. Investigate with caution.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();

            if (!_isActive || _resolved)
                return;

            // The timeout is measured in UTC from acceptance and applies until the package is
            // investigated, even on scene. For example, a tick 301 s after acceptance fails the
            // call.
            if ((DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Unable to locate package. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Suspicious Package");
                End();
                return;
            }

            // If the prop has been removed by anything else, the call counts as failed rather than
            // completed.
            if (_package == null || !_package.Exists())
            {
                Statistics.RecordFailed("[OC] Suspicious Package");
                End();
                return;
            }

            if (!_onScene)
            {
                // Arrival is tested against the prop itself and happens once; afterwards the route
                // is switched off.
                if (CalloutHelpers.IsPlayerNear(_package.Position, 20f))
                {
                    _onScene = true;
                    if (_blip != null && _blip.Exists())
                        _blip.IsRouteEnabled = false;
                    Game.DisplaySubtitle("~y~You see an unattended briefcase on the ground. Press ~b~Y~y~ to investigate.", 5000);
                }
            }

            // The interaction uses a tighter 3 m radius around the prop, and the help text repeats
            // every tick while the player stands there.
            if (_onScene && !_investigated && CalloutHelpers.IsPlayerNear(_package.Position, 3f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to investigate the package.");

                // A Y press from inside a vehicle is ignored and the prompt keeps showing.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _investigated = true;
                    Game.DisplaySubtitle("~y~Carefully inspecting the package...", 3000);
                    // GameFiber.Wait blocks inside this Process call, so either outcome plays out
                    // in full (4 s + 4.5 s = 8.5 s of waits) before Process returns.
                    GameFiber.Wait(4000);

                    if (_scenario == 0)
                    {
                        Game.DisplaySubtitle("~g~It's just a forgotten briefcase. Contains work documents and a lunch. All clear.", 4000);
                        GameFiber.Wait(4500);
                        Game.DisplaySubtitle("~g~Scene is secure. Code 4.", 3000);
                    }
                    else
                    {
                        Game.DisplaySubtitle("~r~Package contains narcotics and a firearm! Calling in evidence team.", 4000);
                        GameFiber.Wait(4500);

                        Game.DisplayNotification("web_lossantospolicedept","web_lossantospolicedept",
                            "~r~Evidence Found", "~y~Case Update", "Drugs and a weapon recovered from abandoned package. Case opened.");

                        Game.DisplaySubtitle("~g~Evidence secured. Detectives notified. Code 4.", 4000);
                    }

                    // Statistics are recorded before End, and End then clears _isActive as well.
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Suspicious Package");
                    End();
                }
            }
        }

        public override void End()
        {
            // With _isActive cleared, any later Process call returns at once.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // The prop is deleted outright rather than left to the game.
            if (_package != null && _package.Exists())
                _package.Delete();
            base.End();
        }
    }
}
