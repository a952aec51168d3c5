// Stand-in for LSPD First Response's API (plugins, duty, callouts, pursuits, arrests).
// Not the real LSPDFR: callouts are offered by name from the console and the player always accepts.
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();
        public abstract void Finally();
    }

    public class LHandle
    {
        internal readonly List<Ped> Peds = new List<Ped>();
    }

    public delegate void OnDutyStateChangedEventHandler(bool onDuty);

    public static class Functions
    {
        internal static readonly Dictionary<string, Type> Callouts = new Dictionary<string, Type>();

        public static event OnDutyStateChangedEventHandler OnOnDutyStateChanged;

        internal static Callout Running { get; set; }

        public static void RegisterCallout(Type calloutType)
        {
            var info = (CalloutInfoAttribute)Attribute.GetCustomAttribute(calloutType, typeof(CalloutInfoAttribute));
            Callouts[info.Name] = calloutType;
        }

        /// <summary>
        /// Only prints the audio names and position, where LSPDFR plays the scanner audio.
        /// </summary>
        public static void PlayScannerAudioUsingPosition(string audio, Vector3 position)
            => Host.Print("scanner", audio + " at " + position);

        public static LHandle CreatePursuit() => new LHandle();

        public static void AddPedToPursuit(LHandle pursuit, Ped ped) => pursuit.Peds.Add(ped);

        /// <summary>
        /// Only prints the list of peds. Unlike LSPDFR, no pursuit starts and the peds get no
        /// pursuit behaviour.
        /// </summary>
        public static void SetPursuitIsActiveForPlayer(LHandle pursuit, bool isActive)
        {
            if (isActive) Host.Print("lspdfr", "Pursuit started: " + string.Join(", ", pursuit.Peds.Select(Host.Name)));
        }

        public static bool IsPedArrested(Ped ped) => ped.IsArrested;

        internal static void RaiseOnDutyStateChanged(bool onDuty) => OnOnDutyStateChanged?.Invoke(onDuty);

        internal static void Reset()
        {
            OnOnDutyStateChanged = null;
            Callouts.Clear();
            Running = null;
        }
    }
}

namespace LSPD_First_Response.Mod.Callouts
{
    using LSPD_First_Response.Mod.API;

    public enum CalloutProbability
    {
        Low,
        Medium,
        High
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutInfoAttribute : Attribute
    {
        public CalloutInfoAttribute(string name, CalloutProbability probability)
        {
            Name = name;
            Probability = probability;
        }

        internal string Name { get; }
        internal CalloutProbability Probability { get; }
    }

    public abstract class Callout
    {
        public string CalloutMessage { get; protected set; }
        public Vector3 CalloutPosition { get; protected set; }

        internal Blip AreaBlip { get; private set; }
        internal float MinimumDistance { get; private set; }
        internal Vector3 MinimumDistancePosition { get; private set; }

        protected void ShowCalloutAreaBlipBeforeAccepting(Vector3 position, float radius)
        {
            AreaBlip = new Blip(position, radius);
        }

        protected void AddMinimumDistanceCheck(float minimumDistance, Vector3 position)
        {
            MinimumDistance = minimumDistance;
            MinimumDistancePosition = position;
        }

        public virtual bool OnBeforeCalloutDisplayed() => true;

        public virtual bool OnCalloutAccepted() => true;

        public virtual void OnCalloutNotAccepted()
        {
        }

        public virtual void Process()
        {
        }

        public virtual void End()
        {
            if (Functions.Running != this) return;
            Functions.Running = null;
            Host.Print("lspdfr", "Callout ended: " + CalloutMessage);
        }
    }
}
