// Stand-in for the game and the player around the plug-in: loads it as LSPDFR does, runs the
// ticks, and does what the player does (duty, callouts, moving, keys, arrests). Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace GameHost
{
    public static class Host
    {
        public static readonly List<string> Output = new List<string>();

        static Host()
        {
            Reset();
        }

        public static Plugin Plugin { get; private set; }

        public static Ped Player => Game.LocalPlayer.Character;

        public static IEnumerable<Entity> Entities => World.Entities.Where(e => e.Exists());

        public static Callout RunningCallout => Functions.Running;

        public static IEnumerable<string> RegisteredCallouts => Functions.Callouts.Keys;

        // Everything the game shows: one tagged line on stdout, kept for tests. Colour codes go.
        internal static void Print(string tag, string text)
        {
            string line = "[" + tag + "] " + Regex.Replace(text ?? "", "~[a-zA-Z]~", "");
            Output.Add(line);
            Console.WriteLine(line);
        }

        internal static string Name(Entity entity)
            => entity == Player ? "player" : entity == null ? "nothing" : "#" + entity.Id;

        public static void Reset()
        {
            World.Entities.Clear();
            World.Blips.Clear();
            World.NextId = 1;
            World.DateTime = new DateTime(2000, 1, 1, 12, 0, 0);
            GameFiber.Fibers.Clear();
            Game.PressedKeys.Clear();
            Game.LocalPlayer = new Player { Character = new Ped("mp_m_freemode_01", Vector3.Zero, 0f, false) };
            Functions.Reset();
            Output.Clear();
            Plugin = null;
        }

        // As LSPDFR does: find the Plugin subclass, create it and call Initialize().
        public static Plugin LoadPlugin(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(Plugin)) && !t.IsAbstract);
            Plugin = (Plugin)Activator.CreateInstance(type);
            Plugin.Initialize();
            return Plugin;
        }

        public static void Finally() => Plugin?.Finally();

        public static void SetDuty(bool onDuty)
        {
            Print("lspdfr", onDuty ? "On duty" : "Off duty");
            Functions.RaiseOnDutyStateChanged(onDuty);
        }

        // Dispatch offers the callout; when it is displayed, the player accepts it.
        public static bool OfferCallout(string name)
        {
            Type type;
            if (!Functions.Callouts.TryGetValue(name, out type) && !Functions.Callouts.TryGetValue("[OC] " + name, out type))
            {
                Print("lspdfr", "No registered callout named " + name);
                return false;
            }
            var callout = (Callout)Activator.CreateInstance(type);
            bool displayed = callout.OnBeforeCalloutDisplayed();
            if (displayed && Player.Position.DistanceTo(callout.MinimumDistancePosition) < callout.MinimumDistance)
            {
                Print("lspdfr", "Player is too close to the callout");
                displayed = false;
            }
            callout.AreaBlip?.Delete();
            if (!displayed)
            {
                Print("lspdfr", "Callout " + name + " was not displayed");
                return false;
            }
            Print("lspdfr", "Callout: " + callout.CalloutMessage + " at " + callout.CalloutPosition
                + ", " + Player.Position.DistanceTo(callout.CalloutPosition).ToString("0") + " m away. Accepted.");
            Functions.Running = callout;
            if (!callout.OnCalloutAccepted()) callout.End();
            return true;
        }

        // One tick: every fiber runs to its next Yield, then the running callout's Process(), then the keys go up.
        public static void Tick()
        {
            try
            {
                foreach (GameFiber fiber in GameFiber.Fibers.ToList()) fiber.Step();
                Functions.Running?.Process();
            }
            finally
            {
                Game.PressedKeys.Clear();
            }
        }

        public static void PressKey(Keys key) => Game.PressedKeys.Add(key);

        public static List<string> Look()
        {
            var lines = new List<string>
            {
                "player at " + Player.Position + (Player.CurrentVehicle != null ? " in " + Name(Player.CurrentVehicle) : " on foot")
                    + ", weapon " + (Player.Inventory.EquippedWeapon?.Name ?? "none") + ", game time " + World.DateTime.ToString("HH:mm")
            };
            foreach (Entity e in Entities)
            {
                string line = Name(e) + " " + e.Kind + " " + e.Model + " at " + e.Position + " "
                    + Player.Position.DistanceTo(e.Position).ToString("0.0") + " m";
                if (e is Ped ped)
                {
                    if (ped.IsDead) line += " dead";
                    if (ped.IsArrested) line += " arrested";
                    if (ped.CurrentVehicle != null) line += " in " + Name(ped.CurrentVehicle);
                    line += ", task: " + ped.Task;
                }
                if (e is Vehicle vehicle && vehicle.Damage.Count > 0) line += ", damage: " + string.Join(", ", vehicle.Damage);
                if (!e.IsPersistent) line += " (dismissed)";
                lines.Add(line);
            }
            foreach (Blip b in World.Blips.Where(b => b.Exists()))
                lines.Add("#" + b.Id + " blip " + (b.Entity != null ? "on " + Name(b.Entity) : "area " + b.Radius + " m at " + b.Position)
                    + " " + b.Color.Name + (b.IsRouteEnabled ? ", route" : ""));
            foreach (string line in lines) Print("look", line);
            return lines;
        }

        public static Entity Find(int id)
        {
            Entity entity = Entities.FirstOrDefault(e => e.Id == id);
            if (entity == null) throw new ArgumentException("No entity #" + id);
            return entity;
        }

        // On foot, 1 m from the entity.
        public static void Goto(int id)
        {
            Vector3 target = Find(id).Position + new Vector3(1f, 0f, 0f);
            Player.CurrentVehicle = null;
            // The move is instant, with no travel in between, unlike in the game.
            Player.Position = target;
        }

        // Drives (or walks) to the position.
        public static void Goto(Vector3 position) => Player.Position = position;

        public static void Arrest(int id) => FindPed(id).IsArrested = true;

        public static void Kill(int id) => FindPed(id).IsDead = true;

        public static void EnterVehicle(int id)
        {
            if (!(Find(id) is Vehicle vehicle)) throw new ArgumentException("#" + id + " is not a vehicle");
            Player.CurrentVehicle = vehicle;
        }

        public static void LeaveVehicle() => Player.Tasks.LeaveVehicle(LeaveVehicleFlags.None);

        public static void Weapon(string name) => Player.Inventory.EquippedWeapon = name == null ? null : new WeaponAsset(name);

        public static void SetHour(int hour) => World.DateTime = World.DateTime.Date.AddHours(hour);

        private static Ped FindPed(int id)
        {
            if (!(Find(id) is Ped ped)) throw new ArgumentException("#" + id + " is not a ped");
            return ped;
        }
    }
}
