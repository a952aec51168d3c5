/*
 * Runs a mediation callout for two drivers arguing over a parking spot. OnBeforeCalloutDisplayed
 * picks a residential point and offers the callout only if it is switched on. OnCalloutAccepted
 * spawns both drivers and their cars there. Process runs on each tick: it handles arrival, a Y-key
 * prompt near the man, and a scripted dialogue that ends the callout. End dismisses everything
 * that was spawned. The booleans carry state between Process calls: _onScene flips once within 20
 * units, _spoke stops the dialogue from running twice, and _resolved or a cleared _isActive stop
 * any further polling.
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
    [CalloutInfo("[OC] Parking Dispute", CalloutProbability.Low)]
    public class ParkingDispute : Callout
    {
        // Mediation scenario: two drivers arguing over a parking spot.
        // Player arrives near the parking area, presses Y to intervene, a scripted
        // dialogue plays out, then the dispute is resolved.

        private Vector3 _spawnPoint;
        private Ped _person1;
        private Ped _person2;
        private Vehicle _car1;
        private Vehicle _car2;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false suppresses the callout entirely when it is switched off, before any
            // blip or scanner audio is set up.
            if (!Main.IsEnabled("[OC] Parking Dispute")) return false;

            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // The offer is dropped if the player is already within 50 units of the point, while
            // the preview blip shows a 30-unit area.
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = "[OC] Parking Dispute";
            CalloutPosition = _spawnPoint;

            Functions.PlayScannerAudioUsingPosition(
                "CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Parking Dispute");
            Main.TrackCalloutStarted("[OC] Parking Dispute");
            _isActive = true;
            // The UTC start time drives the 300-second timeout in Process.
            _calloutStartTime = DateTime.UtcNow;

            // The first car sits exactly on the point and the second within 4 units of it, so both
            // cars and the drivers placed within 2 and 3 units end up clustered together.
            _car1 = new Vehicle("PRAIRIE", _spawnPoint) { IsPersistent = true };
            _car2 = new Vehicle("ASEA", _spawnPoint.Around(4f)) { IsPersistent = true };

            // Headings 0 and 180 turn the two drivers in opposite directions. BlockPermanentEvents
            // keeps them from reacting to world events, so they stay put for the scene.
            _person1 = new Ped(CalloutHelpers.GetRandomMaleModel(), _spawnPoint.Around(2f), 0f)
            { IsPersistent = true, BlockPermanentEvents = true };
            _person2 = new Ped(CalloutHelpers.GetRandomFemaleModel(), _spawnPoint.Around(3f), 180f)
            { IsPersistent = true, BlockPermanentEvents = true };

            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Yellow, Alpha = 0.5f, IsRouteEnabled = true };

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Parking Dispute",
                "Two citizens arguing over a parking spot. Mediate.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted() { base.OnCalloutNotAccepted(); }

        public override void Process()
        {
            base.Process();
            // Nothing runs before acceptance, or once the dialogue has set _resolved.
            if (!_isActive || _resolved) return;

            // After 300 seconds, which is 5 minutes, without a resolution, the dispute closes as
            // failed, whatever phase it reached.
            if ((DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300.0)
            {
                Game.DisplaySubtitle("~y~Parties have dispersed on their own. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Parking Dispute");
                End(); return;
            }

            bool p1dead = _person1 == null || !_person1.Exists() || _person1.IsDead;
            bool p2dead = _person2 == null || !_person2.Exists() || _person2.IsDead;
            // A ped counts as down when it is null, has despawned or is dead. This ends the
            // callout only after the player has arrived. If only the man is down, the prompt below
            // never shows and only the timeout ends the call.
            if (p1dead && p2dead && _onScene)
            {
                Game.DisplaySubtitle("~r~Both parties are down. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Parking Dispute");
                End(); return;
            }

            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 20f))
            {
                _onScene = true;
                // Route guidance is turned off on arrival within 20 units.
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Two people arguing over parking. Press ~b~Y~y~ to mediate.", 5000);
            }

            // The prompt needs the man alive and the player within 4 units of him. The woman's
            // state is not checked here.
            if (_onScene && !_spoke && _person1 != null && _person1.Exists() && !_person1.IsDead
                && CalloutHelpers.IsPlayerNear(_person1.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to intervene.");

                // Y only counts when the player is not in a vehicle.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    // Marks the dialogue as started, so the prompt and key check are skipped on
                    // every later tick.
                    _spoke = true;
                    _person1.Face(Game.LocalPlayer.Character);
                    if (_person2 != null && _person2.Exists() && !_person2.IsDead)
                        _person2.Face(Game.LocalPlayer.Character);

                    Game.DisplaySubtitle("~b~Man: ~w~I was here FIRST! She pulled in and almost hit my car!", 4000);
                    // Each 4500 ms wait pauses this fiber half a second past the 4000 ms subtitle,
                    // so lines don't overlap. The four waits make the exchange take about 18
                    // seconds.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~p~Woman: ~w~That's a lie! This is MY regular spot! He took it on purpose!", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~You: ~w~Alright, let's calm down. It's just a parking spot. One of you needs to move.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~b~Man: ~w~Fine... whatever. I'll park somewhere else.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~g~Dispute resolved without incident. Code 4.", 4000);
                    // _resolved is set before End, so any later Process call returns at the top.
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Parking Dispute");
                    End();
                }
            }
        }

        public override void End()
        {
            // Dismiss releases the spawned peds and cars to the game instead of deleting them.
            // Each one is checked for existence first, because any of them may already have
            // despawned.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            if (_person1 != null && _person1.Exists()) _person1.Dismiss();
            if (_person2 != null && _person2.Exists()) _person2.Dismiss();
            if (_car1 != null && _car1.Exists()) _car1.Dismiss();
            if (_car2 != null && _car2.Exists()) _car2.Dismiss();
            base.End();
        }
    }
}
