// The console that stands in for the game and the player: loads the plug-in as LSPDFR does, then
// reads one command a line; every command is a thin call on Host and ends with one tick.
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Rage;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono GameHost.exe path/to/WeldaNia.dll");
                return 2;
            }
            Host.LoadPlugin(Assembly.LoadFrom(args[0]));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit") break;
                try
                {
                    int ticks = Run(words[0], words.Length > 1 ? words[1].Trim() : "");
                    for (int i = 0; i < ticks; i++) Host.Tick();
                }
                catch (Exception e)
                {
                    Console.WriteLine("[error] " + (e is TargetInvocationException ? e.InnerException : e).Message);
                }
            }
            Host.Finally();
            return 0;
        }

        // Runs one command; returns how many ticks follow it.
        private static int Run(string command, string rest)
        {
            switch (command)
            {
                case "duty": Host.SetDuty(rest != "off"); break;
                case "callout": Host.OfferCallout(rest); break;
                case "look": Host.Look(); break;
                case "goto":
                    string[] xyz = rest.Split(' ');
                    if (xyz.Length == 3) Host.Goto(new Vector3(Number(xyz[0]), Number(xyz[1]), Number(xyz[2])));
                    else Host.Goto(Id(rest));
                    break;
                case "key":
                    if (!Enum.TryParse(rest, true, out Keys key)) throw new ArgumentException("Unknown key " + rest);
                    Host.PressKey(key);
                    break;
                case "arrest": Host.Arrest(Id(rest)); break;
                case "kill": Host.Kill(Id(rest)); break;
                case "car": Host.EnterVehicle(Id(rest)); break;
                case "foot": Host.LeaveVehicle(); break;
                case "weapon": Host.Weapon(rest == "none" ? null : rest); break;
                case "hour": Host.SetHour((int)Number(rest)); break;
                case "wait": return (int)Number(rest);
                default: throw new ArgumentException("Unknown command " + command);
            }
            return 1;
        }

        private static int Id(string text) => (int)Number(text.TrimStart('#'));

        private static float Number(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new ArgumentException("Not a number: " + text);
            return value;
        }
    }
}
