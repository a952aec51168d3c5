// Stand-in for RAGE Plugin Hook's Rage.Native: the game natives WeldaNia calls, by name.
// Not the real RAGE Plugin Hook: each native changes the in-memory world; there is no map.
using System;
using System.Dynamic;

namespace Rage.Native
{
    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeCaller();

        private class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = null;
                switch (binder.Name)
                {
                    case "TASK_START_SCENARIO_IN_PLACE":
                        ((Ped)args[0]).Task = "scenario " + args[1];
                        return true;
                    case "GET_SAFE_COORD_FOR_PED":
                        // No map: the safe position is the one asked about.
                        args[4] = new Vector3(Convert.ToSingle(args[0]), Convert.ToSingle(args[1]), Convert.ToSingle(args[2]));
                        result = true;
                        return true;
                    case "PLACE_OBJECT_ON_GROUND_PROPERLY":
                        result = true;
                        return true;
                    case "SET_VEHICLE_DOOR_BROKEN":
                        ((Vehicle)args[0]).Damage.Add("door " + args[1] + " broken");
                        return true;
                    case "SMASH_VEHICLE_WINDOW":
                        ((Vehicle)args[0]).Damage.Add("window " + args[1] + " smashed");
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
