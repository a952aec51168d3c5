/*
 * Runs a loitering callout at a commercial spot. When accepted, it spawns four persistent men
 * doing idle scenarios and puts a routed yellow blip on the first one. Each Process tick then
 * moves through a timeout, arrival at 20 m, and a Y-key talk at 5 m. After the talk, a reaction
 * picked at acceptance either disperses the group or turns the first man into a pursuit or fight
 * suspect. The first list entry stands for the whole group: its loss, arrest or death ends the
 * callout. End dismisses every spawned ped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;
using WeldaNia.Utils;

namespace WeldaNia.Callouts
{
    [CalloutInfo("[OC] Loitering Report", CalloutProbability.Low)]
    public class LoiteringReport : Callout
    {
        private Vector3 _spawnPoint;
        /// <summary>
        /// Filled in spawn order; index 0 carries the blip and is the only ped whose state decides
        /// the outcome.
        /// </summary>
        private System.Collections.Generic.List<Ped> _loiterers = new System.Collections.Generic.List<Ped>();
        private Blip _blip;
        private bool _onScene;
        private bool _spoke;
        private bool _resolved;
        private bool _isActive;
        private DateTime _calloutStartTime;
        /// <summary>
        /// Chosen once in OnCalloutAccepted; only values 3 and 4 leave the callout open after the
        /// talk.
        /// </summary>
        private int _scenario; // 0=leaves, 1=leaves,2=leaves,3=runs,4=fight

        public override bool OnBeforeCalloutDisplayed()
        {
            // Returning false here stops the callout from being offered at all when it is switched
            // off in the plugin settings.
            if (!Main.IsEnabled("[OC] Loitering Report")) return false;

            _spawnPoint = CalloutHelpers.GetCommercialSpawnPoint();
            ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 30f);
            // Keeps the callout from being offered while the player is already within 50 m of the
            // spot.
            AddMinimumDistanceCheck(50f, _spawnPoint);

            CalloutMessage = "[OC] Loitering Report";
            CalloutPosition = _spawnPoint;
            Functions.PlayScannerAudioUsingPosition("CITIZENS_REPORT CRIME_DISTURBING_THE_PEACE IN_OR_ON_POSITION", _spawnPoint);
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            Statistics.RecordDispatched("[OC] Loitering Report");
            Main.TrackCalloutStarted("[OC] Loitering Report");
            _isActive = true;
            _calloutStartTime = DateTime.UtcNow;
            // Fixed for the whole callout, so the reaction is already decided before the player
            // arrives.
            _scenario = CalloutHelpers.GetSuspectReaction();

            // Four entries, one per loop pass below; the index i picks each ped's idle animation.
            string[] scenarios = { "WORLD_HUMAN_SMOKING", "WORLD_HUMAN_STAND_MOBILE", "WORLD_HUMAN_STAND_IMPATIENT", "WORLD_HUMAN_SMOKING" };
            // One random base heading fans the group out in 45-degree steps, for example a base of
            // 100 gives headings 100, 145, 190 and 235.
            float heading = MathHelper.GetRandomSingle(0f, 360f);
            for (int i = 0; i < 4; i++)
            {
                // Each ped gets its own random point within 2 m of the spawn point, passed through
                // the safe-spawn helper.
                Vector3 spawnPos = CalloutHelpers.GetSafePedSpawnPoint(_spawnPoint.Around(2f));
                var loiterer = new Ped(CalloutHelpers.GetRandomMaleModel(), spawnPos, heading + (i * 45f));
                loiterer.IsPersistent = true;
                // Persistence keeps the peds from being cleaned up by the game, and blocked events
                // keep them in their scenarios instead of reacting to the world until the talk.
                loiterer.BlockPermanentEvents = true;
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(loiterer, scenarios[i], 0, true);
                _loiterers.Add(loiterer);
            }
            // Only the first loiterer is blipped and routed; the route is switched off on arrival.
            _blip = new Blip(_loiterers[0]) { Color = Color.Yellow };
            _blip.IsRouteEnabled = true;

            CalloutHelpers.DisplayNotification("~b~Dispatch", "~y~Loitering Report",
                "Business owner reports a group of people loitering outside. Ask them to move along.");

            return base.OnCalloutAccepted();
        }

        public override void OnCalloutNotAccepted()
        {
            base.OnCalloutNotAccepted();
        }

        public override void Process()
        {
            base.Process();

            // Stays idle until acceptance sets _isActive, and after any outcome sets _resolved.
            if (!_isActive || _resolved) return;
            // Timeout counted from acceptance: if the player has not talked by 300 s, for example
            // at 301 s, the callout ends as failed.
            if (!_spoke && (DateTime.UtcNow - _calloutStartTime).TotalSeconds > 300.0)
            {
                Game.DisplaySubtitle("~y~Group dispersed on their own. Code 4.", 4000);
                Statistics.RecordFailed("[OC] Loitering Report");
                End();
                return;
            }

            // Runs before the outcome checks below, so a fleeing or fighting suspect that despawns
            // ends the callout as failed rather than completed.
            if (_loiterers.Count == 0 || _loiterers[0] == null || !_loiterers[0].Exists())
            {
                Statistics.RecordFailed("[OC] Loitering Report");
                End();
                return;
            }

            // Fires once; _onScene then keeps the arrival subtitle from repeating every tick.
            if (!_onScene && CalloutHelpers.IsPlayerNear(_loiterers[0].Position, 20f))
            {
                _onScene = true;
                if (_blip != null && _blip.Exists()) _blip.IsRouteEnabled = false;
                Game.DisplaySubtitle("~y~Group of people loitering outside the business. Press ~b~Y~y~ to ask them to move along.", 5000);
            }

            if (_onScene && !_spoke && CalloutHelpers.IsPlayerNear(_loiterers[0].Position, 5f))
            {
                // Shown on every tick while the player stands within 5 m and has not talked yet.
                Game.DisplayHelp("Press ~b~Y~w~ to tell them to move along.");

                // The talk only starts on foot; _spoke is set first, so the dialogue runs a single
                // time.
                if (Game.IsKeyDown(Keys.Y) && !Game.LocalPlayer.Character.IsInAnyVehicle(false))
                {
                    _spoke = true;

                    // Clearing tasks stops the idle scenarios so the peds can take new tasks
                    // below.
                    foreach (var l in _loiterers)
                        if (l != null && l.Exists())
                            l.Tasks.Clear();

                    if (_loiterers[0] != null && _loiterers[0].Exists())
                        _loiterers[0].Face(Game.LocalPlayer.Character);

                    Game.DisplaySubtitle("~b~You: ~w~Alright everyone, the business owner wants you to move along. Let's go.", 4000);
                    // GameFiber.Wait pauses the fiber running Process, which spaces the subtitles
                    // out; later checks resume only after the whole exchange.
                    GameFiber.Wait(4500);

                    // Cases 0 to 2 finish and call End inside the branch. Cases 3 and 4 leave the
                    // callout open for the arrest or death check below.
                    switch (_scenario)
                    {
                        case 0: // Complies
                        {
                            Game.DisplaySubtitle("~b~One of them: ~w~Yeah yeah, we're going. No big deal.", 3500);
                            GameFiber.Wait(4000);

                            foreach (var l in _loiterers)
                                if (l != null && l.Exists())
                                    l.Tasks.Wander();

                            Game.DisplaySubtitle("~g~Group is dispersing. Code 4.", 3000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Loitering Report");
                            End();
                            break;
                        }
                        case 1: // Leaves but complains
                        {
                            Game.DisplaySubtitle("~b~One of them: ~w~We weren't doing anything wrong... but okay, we'll leave.", 3500);
                            GameFiber.Wait(4000);

                            foreach (var l in _loiterers)
                                if (l != null && l.Exists())
                                    l.Tasks.Wander();

                            Game.DisplaySubtitle("~g~Group is dispersing without issue. Code 4.", 3000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Loitering Report");
                            End();
                            break;
                        }
                        case 2: // Confronts slightly
                        {
                            Game.DisplaySubtitle("~r~One of them: ~w~This is a public sidewalk! You can't make us leave!", 3500);
                            GameFiber.Wait(4000);

                            Game.DisplaySubtitle("~b~You: ~w~The owner doesn't want you blocking the entrance. Move along now.", 4000);
                            GameFiber.Wait(4500);

                            Game.DisplaySubtitle("~b~One of them: ~w~Whatever man... let's bounce.", 3000);
                            GameFiber.Wait(3500);

                            foreach (var l in _loiterers)
                                if (l != null && l.Exists())
                                    l.Tasks.Wander();

                            Game.DisplaySubtitle("~g~Group complies after second warning. Code 4.", 3000);
                            _resolved = true;
                            Statistics.RecordCompleted("[OC] Loitering Report");
                            End();
                            break;
                        }
                        case 3: // Confronts hostile - runs
                        {
                            Game.DisplaySubtitle("~r~One of them: ~w~Make me, pig!", 3000);
                            GameFiber.Wait(3500);

                            Game.DisplaySubtitle("~r~One individual is running! Others are leaving.", 3000);

                            if (_loiterers[0] != null && _loiterers[0].Exists())
                            {
                                // Unblocking events lets the suspect react normally once the
                                // pursuit takes over.
                                _loiterers[0].BlockPermanentEvents = false;
                                LHandle pursuit = Functions.CreatePursuit();
                                Functions.AddPedToPursuit(pursuit, _loiterers[0]);
                                Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                            }

                            // Starts at 1, so everyone except the suspect just wanders off.
                            for (int i = 1; i < _loiterers.Count; i++)
                                if (_loiterers[i] != null && _loiterers[i].Exists())
                                    _loiterers[i].Tasks.Wander();
                            break;
                        }
                        case 4: // Confronts hostile - fight
                        {
                            Game.DisplaySubtitle("~r~One of them: ~w~You ain't telling ME what to do!", 3000);
                            GameFiber.Wait(2000);

                            Game.DisplaySubtitle("~r~SUSPECT IS ARMED! Weapon drawn!", 3000);

                            if (_loiterers[0] != null && _loiterers[0].Exists())
                            {
                                _loiterers[0].BlockPermanentEvents = false;
                                // Roll(50) chooses between a knife and a pistol. The weapon comes
                                // with 100 ammo and is equipped right away.
                                _loiterers[0].Inventory.GiveNewWeapon(
                                    CalloutHelpers.Roll(50) ? "WEAPON_KNIFE" : "WEAPON_PISTOL", 100, true);
                                _loiterers[0].Tasks.FightAgainst(Game.LocalPlayer.Character);
                            }

                            for (int i = 1; i < _loiterers.Count; i++)
                                if (_loiterers[i] != null && _loiterers[i].Exists())
                                    _loiterers[i].Tasks.Wander();
                            break;
                        }
                    }
                }
            }

            // Checked on every later tick after a hostile reaction; the suspect's arrest or death
            // counts as completed.
            if (_spoke && (_scenario == 3 || _scenario == 4))
            {
                if (!_resolved)
                {
                    if (_loiterers[0] != null && _loiterers[0].Exists() && Functions.IsPedArrested(_loiterers[0]))
                    {
                        _resolved = true;
                        Game.DisplaySubtitle("~g~Subject arrested. Others dispersed. Code 4.", 4000);
                        Statistics.RecordCompleted("[OC] Loitering Report");
                        End();
                        return;
                    }
                    if (_loiterers[0] != null && _loiterers[0].Exists() && _loiterers[0].IsDead)
                    {
                        _resolved = true;
                        Statistics.RecordCompleted("[OC] Loitering Report");
                        End();
                    }
                }
            }
        }

        public override void End()
        {
            // Clearing _isActive first makes any later Process tick return at once.
            _isActive = false;
            Main.ActiveCalloutName = "None";
            CalloutHelpers.CleanupBlip(_blip);
            // Dismissing releases the persistent peds back to the game instead of deleting them on
            // the spot.
            foreach (var l in _loiterers)
                if (l != null && l.Exists())
                    l.Dismiss();
            base.End();
        }
    }
}
