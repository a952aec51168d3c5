/*
 * Runs an LSPD First Response callout in which the player takes over a stop where a suspect and a
 * car were left at the roadside. OnBeforeCalloutDisplayed picks the street point.
 * OnCalloutAccepted spawns the car and suspect, and fixes the suspect's reaction code. Process
 * then runs as a flag-driven state machine: arrive within 25 m, talk to the suspect within 4 m,
 * search the car within 3 m, then play the chosen reaction and watch for arrest, death or the
 * player leaving. Every terminal branch records statistics and history before calling End. End
 * clears the flags and releases or deletes the spawned entities.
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
    /// <summary>
    /// The name in this attribute is the same text as CalloutName, which is used for the enable
    /// check, statistics and history.
    /// </summary>
    [CalloutInfo("[OC] Drug Possession", CalloutProbability.Medium)]
    public class DrugPossession : Callout
    {
        /// <summary>
        /// Chosen before the callout is offered, so the area blip, the distance check, the on-scene
        /// radius and the leave radius all share one point.
        /// </summary>
        private Vector3 _spawnPoint;
        private Vehicle _vehicle;
        private Ped _suspect;
        private Blip _blip;
        /// <summary>
        /// Created only after a successful vehicle search; End deletes it rather than dismissing
        /// it.
        /// </summary>
        private Rage.Object _drugEvidence;
        /// <summary>
        /// Set on accept and cleared in End; while it is false, Process returns at once.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Stored in UTC and compared with DateTime.UtcNow for the 300-second timeout, so changes
        /// to local clock offsets do not affect the timeout.
        /// </summary>
        private DateTime _calloutStartTime;
        private bool _onScene;
        /// <summary>
        /// Set only by reactions 0 to 2; once it is true, Process checks only leaving, arrest and
        /// death.
        /// </summary>
        private bool _waitingForPlayer;
        private bool _resolved;
        /// <summary>
        /// These three stage flags are set in order, talk then search then drugs found, and each is
        /// set once, so no prompt can repeat.
        /// </summary>
        private bool _spokeToSuspect;
        private bool _searchedVehicle;
        private bool _drugsFound;
        /// <summary>
        /// Reaction code from 0 to 4, chosen once on accept; it is read only after drugs are found.
        /// </summary>
        private int _suspectReaction;
        private const string CalloutName = "[OC] Drug Possession";

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false keeps a callout disabled through Main from being offered at all.
            if (!Main.IsEnabled(CalloutName)) return false;

            _spawnPoint = CalloutHelpers.GetStreetSpawnPoint();

            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // Makes LSPDFR skip offering the callout when the player is closer than 50 m to the
            // spawn point.
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = CalloutName;
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition(
                "OFFICERS_REPORT CRIME_DRUGS IN_OR_ON_POSITION", _spawnPoint);

            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched(CalloutName);
            Main.TrackCalloutStarted(CalloutName);
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // Choosing the reaction here, rather than at search time, keeps the outcome fixed for
            // the whole callout.
            _suspectReaction = CalloutHelpers.GetSuspectReaction();

            Vector3 carPos = CalloutHelpers.GetSafeVehicleSpawnPoint(_spawnPoint);
            float carHeading = CalloutHelpers.GetHeadingForVehicleAt(carPos);

            string[] carModels = { "BUCCANEER", "EMPEROR", "TORNADO", "VIGERO", "SABREGT" };
            // Uses the helper's percent modulo the array length, so a roll of 37 gives 37 % 5 = 2,
            // which is TORNADO.
            string carModel = carModels[CalloutHelpers.RandomPercent() % carModels.Length];
            _vehicle = new Vehicle(carModel, carPos, carHeading);
            // Each spawned entity is checked with Exists before use, so a failed spawn leaves that
            // field unusable and the later code skips it.
            if (_vehicle != null && _vehicle.Exists())
            {
                _vehicle.IsPersistent = true;
            }

            // The suspect stands within about 2 m of the car and faces opposite to the car's
            // heading.
            Vector3 suspPos = CalloutHelpers.GetSafePedSpawnPoint(carPos.Around(2f));
            _suspect = new Ped(CalloutHelpers.GetRandomMaleModel(), suspPos, carHeading + 180f);
            if (_suspect != null && _suspect.Exists())
            {
                _suspect.IsPersistent = true;
                // Blocking permanent events stops ambient AI from making the suspect react to the
                // player. Reactions 3 and 4 lift this block before handing the suspect to a
                // pursuit or a fight.
                _suspect.BlockPermanentEvents = true;

                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(
                    _suspect, "WORLD_HUMAN_LEANING", 0, true);
            }

            if (_vehicle != null && _vehicle.Exists())
            {
                // The red blip is attached to the vehicle, not the suspect. It routes the player
                // until the on-scene check turns the route off.
                _blip = new Blip(_vehicle) { Color = Color.Red };
                if (_blip != null && _blip.Exists())
                {
                    _blip.IsRouteEnabled = true;
                }
            }

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Drug Possession",
                "Traffic stop has revealed possible narcotics. Other unit cleared scene. Suspect still on location with vehicle. Assist.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            // The base Process runs before any early return, so it runs on every tick.
            base.Process();

            if (!_isActive || _resolved) return;

            // The timeout applies only before the player has talked to the suspect: 300 seconds
            // without contact marks the callout Failed.
            if (!_spokeToSuspect && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300)
            {
                Game.DisplaySubtitle("~y~Other unit has handled the stop. Code 4.", 4000);
                Statistics.RecordFailed(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Timed Out");
                End();
                return;
            }

            // If the suspect vanishes before contact, the callout keeps waiting, and the timeout
            // above can still end it; after contact, the callout ends as Suspect Gone.
            if (_suspect == null || !_suspect.Exists())
            {
                if (_spokeToSuspect)
                {
                    Statistics.RecordCompleted(CalloutName);
                    Main.RecordCalloutHistory(CalloutName, "Suspect Gone");
                    End();
                }
                return;
            }

            if (_suspect.IsDead)
            {
                Game.DisplaySubtitle("~r~Suspect is down. Code 4.", 4000);
                Statistics.RecordCompleted(CalloutName);
                Main.RecordCalloutHistory(CalloutName, "Suspect Down");
                End();
                return;
            }

            // After reactions 0 to 2, the player resolves the scene. Moving more than 200 m from
            // the spawn point counts as completed, and an arrest or death also ends the callout.
            if (_waitingForPlayer)
            {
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
                    Game.DisplaySubtitle("~g~Suspect arrested for possession. Evidence secured. Code 4.", 3000);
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
                    return;
                }
                return;
            }

            // This triggers once, on the first tick within 25 m, because _onScene is then true.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_spawnPoint, 25f))
            {
                _onScene = true;
                Main.TrackOnScene();

                if (_blip != null && _blip.Exists())
                {
                    _blip.IsRouteEnabled = false;
                }

                Game.DisplaySubtitle(
                    "~y~Vehicle is stopped ahead. Suspect is standing outside, leaning on the car. Press ~b~Y~y~ to approach.",
                    6000);
            }

            // The help text is shown on every tick while the player is within 4 m and has not yet
            // spoken to the suspect.
            if (_onScene && !_spokeToSuspect && _suspect != null && _suspect.Exists() &&
                CalloutHelpers.IsPlayerNear(_suspect.Position, 4f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to talk to the suspect.");

                // The Y key works only on foot. The GameFiber.Wait calls below block this fiber,
                // so Process does not run again for about 18 seconds (4.5 + 5 + 4.5 + 4) of
                // dialogue.
                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _spokeToSuspect = true;
                    _suspect.Tasks.Clear();
                    _suspect.Face(Game.LocalPlayer.Character);

                    Game.DisplaySubtitle(
                        "~b~You: ~w~Sir, I need to talk to you about this vehicle. You seem nervous.",
                        4000);
                    GameFiber.Wait(4500);

                    Game.DisplaySubtitle(
                        "~b~Suspect: ~w~*sweating* I'm fine officer, there's nothing wrong. The other cop already let me go.",
                        4500);
                    GameFiber.Wait(5000);

                    Game.DisplaySubtitle(
                        "~b~You: ~w~I'm going to need to search this vehicle. Step aside please.",
                        4000);
                    GameFiber.Wait(4500);

                    Game.DisplaySubtitle(
                        "~b~Suspect: ~w~I... you can't... *sighs* ...fine.",
                        3500);
                    GameFiber.Wait(4000);

                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");

                    Game.DisplaySubtitle(
                        "~y~Search the vehicle. Press ~b~Y~y~ near the car.", 4000);
                }
            }

            // The search needs the conversation first and the player within 3 m of the vehicle's
            // position.
            if (_spokeToSuspect && !_searchedVehicle && _vehicle != null && _vehicle.Exists() &&
                CalloutHelpers.IsPlayerNear(_vehicle.Position, 3f))
            {
                Game.DisplayHelp("Press ~b~Y~w~ to search the vehicle.");

                if (Game.IsKeyDown(Keys.Y) && CalloutHelpers.IsPlayerOnFoot())
                {
                    _searchedVehicle = true;

                    Game.DisplaySubtitle("~w~Searching vehicle...", 3000);

                    // The player plays a kneeling scenario for 3.5 seconds, then the player's
                    // tasks are cleared so control returns.
                    NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(
                        Game.LocalPlayer.Character,
                        "CODE_HUMAN_MEDIC_TEND_TO_DEAD", 0, true);
                    GameFiber.Wait(3500);
                    Game.LocalPlayer.Character.Tasks.Clear();

                    // A negative multiple of ForwardVector places the pills 2 m behind the car's
                    // origin.
                    Vector3 drugPos = _vehicle.Position + _vehicle.ForwardVector * -2f;
                    _drugEvidence = CalloutHelpers.SpawnEvidenceProp(
                        "prop_cs_pills", drugPos);

                    _drugsFound = true;

                    Game.DisplaySubtitle(
                        "~r~Drugs found in the vehicle! Narcotics located under the seat.", 4000);
                    GameFiber.Wait(4500);

                    Game.DisplaySubtitle("~r~Evidence secured.", 3000);
                    GameFiber.Wait(3500);

                    // The reaction runs only after both evidence messages, about 8 seconds of
                    // waits, and still inside the same blocking tick.
                    HandleSuspectReaction();
                }
            }

            // Reactions 3 and 4 never set _waitingForPlayer, so this block is their only exit
            // path: an arrest after the pursuit, or the suspect's death after the fight.
            if (_drugsFound && !_waitingForPlayer)
            {
                if (_suspectReaction == 3 || _suspectReaction == 4)
                {
                    if (_suspect != null && _suspect.Exists())
                    {
                        if (Functions.IsPedArrested(_suspect))
                        {
                            Game.DisplaySubtitle("~g~Suspect arrested for possession. Code 4.", 3000);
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
        }

        /// <summary>
        /// Called once, right after the drugs are found. Cases 0 to 2 play blocking dialogue, set
        /// an idle scenario and hand control to the player through _waitingForPlayer. Case 3 starts
        /// a pursuit, and case 4 arms the suspect and makes them attack.
        /// </summary>
        private void HandleSuspectReaction()
        {
            switch (_suspectReaction)
            {
                case 0:
                    Game.DisplaySubtitle(
                        "~b~Suspect: ~w~*hangs head* ...yeah, that's mine. I messed up. Do what you gotta do officer.",
                        5000);
                    GameFiber.Wait(5500);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle(
                        "~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.",
                        5000);
                    _waitingForPlayer = true;
                    break;
                case 1:
                    Game.DisplaySubtitle(
                        "~b~Suspect: ~w~That's... that's not mine! My friend was in this car earlier! I swear!",
                        5000);
                    GameFiber.Wait(5500);
                    Game.DisplaySubtitle(
                        "~b~You: ~w~It's in your vehicle, sir. You're responsible for what's in your car.",
                        4000);
                    GameFiber.Wait(4500);
                    Game.DisplaySubtitle(
                        "~b~Suspect: ~w~*nervous* ...okay. Okay. What happens now?",
                        3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_IMPATIENT");
                    Game.DisplaySubtitle(
                        "~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.",
                        5000);
                    _waitingForPlayer = true;
                    break;
                case 2:
                    Game.DisplaySubtitle(
                        "~r~Suspect: ~w~That's planted! You planted that! This is illegal search!",
                        4500);
                    GameFiber.Wait(5000);
                    Game.DisplaySubtitle(
                        "~b~You: ~w~Sir, calm down. You consented to the search.",
                        3500);
                    GameFiber.Wait(4000);
                    Game.DisplaySubtitle(
                        "~r~Suspect: ~w~...this is bull. I want a lawyer.",
                        3500);
                    GameFiber.Wait(4000);
                    CalloutHelpers.SetPedIdleScenario(_suspect, "WORLD_HUMAN_STAND_ANGRY");
                    Game.DisplaySubtitle(
                        "~w~Observe the scene and decide how to proceed. Use your tools to handle the situation.",
                        5000);
                    _waitingForPlayer = true;
                    break;
                case 3:
                    Game.DisplaySubtitle(
                        "~r~Suspect: ~w~Oh no no no...",
                        2000);
                    GameFiber.Wait(2500);
                    Game.DisplaySubtitle(
                        "~r~Suspect is running! Pursue!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        // Lifting the block lets the LSPDFR pursuit AI drive the suspect's flight.
                        _suspect.BlockPermanentEvents = false;
                        LHandle pursuit = Functions.CreatePursuit();
                        Functions.AddPedToPursuit(pursuit, _suspect);
                        Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                    }
                    break;
                case 4:
                    Game.DisplaySubtitle(
                        "~r~Suspect: ~w~You're NOT taking me in!",
                        2500);
                    GameFiber.Wait(2500);
                    Game.DisplaySubtitle(
                        "~r~SUSPECT IS ARMED! Weapon drawn!", 3000);
                    if (_suspect != null && _suspect.Exists())
                    {
                        _suspect.BlockPermanentEvents = false;
                        // Gives a pistol with 50 rounds, and the true argument equips it right
                        // away, so the fight task that follows uses it.
                        _suspect.Inventory.GiveNewWeapon("WEAPON_PISTOL", 50, true);
                        _suspect.Tasks.FightAgainst(Game.LocalPlayer.Character);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every terminal branch in Process calls this. It clears the flags so any later tick
        /// returns at once, then cleans up before base.End.
        /// </summary>
        public override void End()
        {
            _isActive = false;
            _waitingForPlayer = false;
            // Resets Main's active callout name to the text None.
            Main.ActiveCalloutName = "None";

            CalloutHelpers.CleanupBlip(_blip);

            // The suspect and vehicle are dismissed, which returns them to the game's normal
            // handling, while the evidence prop is deleted outright.
            if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            if (_vehicle != null && _vehicle.Exists()) _vehicle.Dismiss();
            if (_drugEvidence != null && _drugEvidence.Exists()) _drugEvidence.Delete();

            base.End();
        }
    }
}
