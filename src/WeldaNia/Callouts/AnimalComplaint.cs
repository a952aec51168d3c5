/*
 * Runs a residential dog callout: before display it picks a spawn point and plays scanner audio;
 * on acceptance it spawns a persistent rottweiler, hostile to the player and to civilian groups,
 * plus a nearby female caller; Process then polls each tick for an ending. The flags only move
 * forward, from arrival (_onScene) to talking (_spoke) to _resolved, and _isActive gates Process
 * until End clears it. There are three endings: five minutes pass, the dog dies or vanishes, or
 * the player talks to the caller on foot. End releases the blip and dismisses both peds whichever
 * way the call finished.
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
    [CalloutInfo("[OC] Animal Complaint", CalloutProbability.High)]
    public class AnimalComplaint : Callout
    {
        /// <summary>
        /// Chosen once in OnBeforeCalloutDisplayed and reused for the dog, caller, blip and arrival
        /// checks, so every spawn is centred on the same spot.
        /// </summary>
        private Vector3 _spawnPoint;
        private Ped _dog;
        private Ped _caller;
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        private bool _isActive;
        /// <summary>
        /// UTC start time for the 300-second limit in Process, so local clock shifts do not affect
        /// it.
        /// </summary>
        private DateTime _calloutStartTime;

        public override bool OnBeforeCalloutDisplayed()
        {
            if (!Main.IsEnabled("[OC] Animal Complaint"))
                return false;
            _spawnPoint = CalloutHelpers.GetResidentialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            AddMinimumDistanceCheck(50f, _spawnPoint);
            CalloutMessage = "[OC] Animal Complaint";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_SUSPICIOUS_ACTIVITY IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Animal Complaint");
            Main.TrackCalloutStarted("[OC] Animal Complaint");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // The random heading from 0 to 360 degrees gives the dog a different facing on each
            // call.
            _dog = new Ped("a_c_rottweiler", _spawnPoint, MathHelper.GetRandomSingle(0f, 360f));
            _dog.IsPersistent = true;
            _dog.BlockPermanentEvents = false;
            // A dedicated group lets the next three lines make the dog and the player hate each
            // other, and make the dog hate both civilian groups, so it attacks passers-by as well
            // as the player.
            _dog.RelationshipGroup = new RelationshipGroup("AGGRESSIVE_ANIMAL");
            Game.LocalPlayer.Character.RelationshipGroup.SetRelationshipWith(_dog.RelationshipGroup, Relationship.Hate);
            _dog.RelationshipGroup.SetRelationshipWith(new RelationshipGroup("CIVMALE"), Relationship.Hate);
            _dog.RelationshipGroup.SetRelationshipWith(new RelationshipGroup("CIVFEMALE"), Relationship.Hate);
            _caller = new Ped(CalloutHelpers.GetRandomFemaleModel(), _spawnPoint.Around(10f), 0f);
            _caller.IsPersistent = true;
            // The caller ignores world events so it stays put for the conversation instead of
            // fleeing the dog.
            _caller.BlockPermanentEvents = true;
            _blip = new Blip(_spawnPoint, 30f) { Color = Color.Green, Alpha = 0.5f };
            _blip.IsRouteEnabled = true;
            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Animal Complaint", "Aggressive dog loose in neighborhood. Keep distance, contain the animal.");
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

            // The timeout is checked before the dog's state and also applies after arrival, so a
            // player still on scene at 300 seconds gets a failed result.
            if ((DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Animal has left the area. Animal control notified. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Animal Complaint");
                End();
                return;
            }

            // A missing or dead dog counts as completed, however it died.
            if (_dog == null || !_dog.Exists() || _dog.IsDead)
            {
                Game.DisplaySubtitle("~y~Animal is down. Notifying animal control. Code 4.", 4000);
                _resolved = true;
                Statistics.RecordCompleted("[OC] Animal Complaint");
                End();
                return;
            }

            // Runs once: the 25 m radius flips _onScene, and the route is turned off so the GPS
            // stops guiding once the player is there.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Aggressive dog spotted. Caller is nearby. Press ~b~Y~y~ to speak with caller.", 5000);
            }

            // The prompt appears only within 4 m of the caller, and Y works only on foot; _spoke
            // stops the dialogue from replaying.
            if (_onScene && !_spoke && _caller != null && _caller.Exists() && CalloutHelpers.IsPlayerNear(_caller.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to the caller.");
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;
                    Game.DisplaySubtitle("~p~Caller: ~w~That dog's been chasing people! It bit my neighbor earlier!", 4000);
                    // The waits pause this fiber so each 4-second subtitle can be read in turn;
                    // the whole exchange takes about 17 seconds before the callout ends.
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~y~Animal control has been notified. Keep the area clear.", 4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle("~y~Maintain distance from the animal. Do not approach.", 4000);
                    GameFiber.Wait(8000);
                    Game.DisplaySubtitle("~g~Animal control arrived. Dog secured. Code 4.", 4000);
                    _resolved = true;
                    Statistics.RecordCompleted("[OC] Animal Complaint");
                    End();
                }
            }
        }

        public override void End()
        {
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismiss only after an existence check, so a ped the game already removed is skipped.
            if (_dog != null && _dog.Exists()) _dog.Dismiss();
            if (_caller != null && _caller.Exists()) _caller.Dismiss();
            base.End();
        }
    }
}
