// Stand-in for RAGE Plugin Hook's Rage namespace (game, world, fibers, vectors, INI files).
// Not the real RAGE Plugin Hook: only the members WeldaNia calls, over a plain in-memory world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GameHost;

namespace Rage
{
    public class Player
    {
        public Ped Character { get; internal set; }
    }

    public static class Game
    {
        internal static readonly HashSet<Keys> PressedKeys = new HashSet<Keys>();

        public static Player LocalPlayer { get; internal set; }

        public static void DisplayNotification(string text) => Host.Print("notification", text);

        /// <summary>
        /// The two texture arguments are ignored and only the text is printed; RAGE Plugin Hook
        /// shows the notification with that texture as its icon.
        /// </summary>
        public static void DisplayNotification(string textureDictionary, string textureName, string title, string subtitle, string text)
            => Host.Print("notification", title + " | " + subtitle + " | " + text);

        /// <summary>
        /// duration is ignored here; in RAGE Plugin Hook the subtitle stays on screen for that many
        /// milliseconds.
        /// </summary>
        public static void DisplaySubtitle(string text, int duration) => Host.Print("subtitle", text);

        public static void DisplayHelp(string text) => Host.Print("help", text);

        public static void LogTrivial(string text) => Host.Print("log", text);

        /// <summary>
        /// True whenever the key is in PressedKeys; RAGE Plugin Hook's IsKeyDown is true only on
        /// the frame the key goes down.
        /// </summary>
        public static bool IsKeyDown(Keys key) => PressedKeys.Contains(key);
    }

    public static class World
    {
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static int NextId;

        // Host.Reset() sets the game clock (12:00) and the first id.
        public static System.DateTime DateTime { get; set; }

        // No map here: the street position nearest to p is p itself.
        public static Vector3 GetNextPositionOnStreet(Vector3 position) => position;
    }

    public static class MathHelper
    {
        internal static readonly Random Random = new Random();

        public static float GetRandomSingle(float minValue, float maxValue)
            => minValue + (float)Random.NextDouble() * (maxValue - minValue);
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        public static Vector3 RelativeFront => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.X * f, v.Y * f, v.Z * f);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 31 ^ Z.GetHashCode() * 17;
        public override string ToString() => string.Format("({0:0.0}, {1:0.0}, {2:0.0})", X, Y, Z);

        public float DistanceTo(Vector3 other)
        {
            Vector3 d = this - other;
            return (float)Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        public Vector3 ToNormalized()
        {
            float length = DistanceTo(Zero);
            return length == 0f ? this : this * (1f / length);
        }

        // A point the given distance away, in a random direction on the ground plane.
        public Vector3 Around(float distance)
        {
            double angle = MathHelper.Random.NextDouble() * 2 * Math.PI;
            return new Vector3(X + distance * (float)Math.Cos(angle), Y + distance * (float)Math.Sin(angle), Z);
        }
    }

    public class GameFiber
    {
        internal static readonly List<GameFiber> Fibers = new List<GameFiber>();

        [ThreadStatic] private static GameFiber _current;

        private readonly SemaphoreSlim _resume = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _paused = new SemaphoreSlim(0);
        private readonly Thread _thread;
        private Exception _error;
        private bool _finished;

        private GameFiber(Action start)
        {
            _thread = new Thread(() =>
            {
                _current = this;
                _resume.Wait();
                try { start(); }
                catch (Exception e) { _error = e; }
                _finished = true;
                _paused.Release();
            }) { IsBackground = true };
            _thread.Start();
        }

        public static GameFiber StartNew(Action start)
        {
            var fiber = new GameFiber(start);
            Fibers.Add(fiber);
            return fiber;
        }

        // Each tick runs the fiber until its next Yield (or its end).
        internal void Step()
        {
            if (_finished) return;
            _resume.Release();
            _paused.Wait();
            if (_error != null)
            {
                Exception e = _error;
                _error = null;
                throw new InvalidOperationException("Fiber failed: " + e.Message, e);
            }
        }

        public static void Yield()
        {
            GameFiber fiber = _current;
            if (fiber == null) return;
            fiber._paused.Release();
            fiber._resume.Wait();
        }

        // There are no frames to wait for.
        public static void Wait(int milliseconds)
        {
        }
    }

    public class InitializationFile
    {
        private readonly string _path;

        public InitializationFile(string path)
        {
            _path = path.Replace('\\', '/');
        }

        public bool Create()
        {
            if (File.Exists(_path)) return true;
            string folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(_path, "");
            return true;
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            if (!File.Exists(_path)) return defaultValue;
            string current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return defaultValue;
        }

        public int ReadInt32(string section, string key, int defaultValue)
            => int.TryParse(ReadString(section, key, null), out int value) ? value : defaultValue;

        public bool ReadBoolean(string section, string key, bool defaultValue)
            => bool.TryParse(ReadString(section, key, null), out bool value) ? value : defaultValue;
    }
}
