/*
 * Shared helpers for callouts: spawn-point pickers, player-distance checks, cleanup, prop
 * spawning, notifications and weighted random rolls. Position pickers either take one fixed anchor
 * from a local table or start from the player's position. They then add random scatter and snap
 * the result to a place the game accepts: GetSafePedSpawnPoint for people and the next street
 * position for vehicles. Randomness here goes through the single static Rng. The cleanup helpers
 * accept null or already-removed handles, so callouts can call them from End without checks.
 */
using System;
using System.Windows.Forms;
using Rage;
using Rage.Native;

namespace WeldaNia.Utils
{
    public static class CalloutHelpers
    {
        /// <summary>
        /// One generator shared by every helper in this class, so repeated calls in quick
        /// succession do not reuse a seed.
        /// </summary>
        private static readonly Random Rng = new Random();

        public static string[] MaleModels =
        {
            "a_m_y_business_01", "a_m_y_downtown_01", "a_m_y_genstreet_01",
            "a_m_y_latino_01", "a_m_m_bevhills_01", "a_m_m_farmer_01",
            "a_m_y_hipster_01", "a_m_y_skater_01"
        };

        public static string[] FemaleModels =
        {
            "a_f_y_business_01", "a_f_y_fitness_01", "a_f_y_hipster_01",
            "a_f_m_bevhills_01", "a_f_y_tourist_01", "a_f_m_downtown_01"
        };

        public static string[] HomelessModels =
        {
            "a_m_m_tramp_01", "a_m_o_tramp_01", "a_f_m_tramp_01"
        };

        public static Vector3 GetSafePedSpawnPoint(Vector3 nearPosition)
        {
            // Uses the native's safe coordinate only when it reports success and the result is not
            // the zero vector.
            if (NativeFunction.Natives.GET_SAFE_COORD_FOR_PED<bool>(nearPosition.X, nearPosition.Y, nearPosition.Z, true, out Vector3 safePos, 16) && safePos != Vector3.Zero)
                return safePos;
            // Falls back to the nearest street position when no safe ped coordinate is found.
            return World.GetNextPositionOnStreet(nearPosition);
        }

        public static Vector3 GetSafeVehicleSpawnPoint(Vector3 nearPosition)
        {
            // Scatters the point by Around(20) before snapping, so two calls with the same input
            // usually give different street spots.
            return World.GetNextPositionOnStreet(nearPosition.Around(20));
        }

        public static float GetHeadingForVehicleAt(Vector3 position)
        {
            // The position is not used; any heading from 0 to 360 may be returned.
            return MathHelper.GetRandomSingle(0f, 360f);
        }

        public static Vector3 GetResidentialSpawnPoint()
        {
            Vector3[] spots =
            {
                new Vector3(-200f, -1550f, 31f),   // Grove Street
                new Vector3(200f,  -1700f, 29f),   // Davis
                new Vector3(1050f, -450f,  64f),   // Burton
                new Vector3(-500f, -700f,  33f),   // Alta St
                new Vector3(350f,  -1050f, 29f),   // Little Seoul
                new Vector3(-1200f,-1100f, 7f),    // Vespucci
                new Vector3(1350f, -1750f, 52f),   // Elburro Heights
                new Vector3(-150f,  -1650f,32f),   // Rancho
                new Vector3(70f,   -1920f, 21f),   // Chamberlain Hills
                new Vector3(-1100f,-1500f, 5f),    // Vespucci Canals
            };
            // Each of the ten anchors has equal chance. The pick is then offset with Around(50f)
            // and passed through the ped-safe snap, so the final point is rarely the anchor
            // itself.
            var spot = spots[Rng.Next(spots.Length)];
            return GetSafePedSpawnPoint(spot.Around(50f));
        }

        public static Vector3 GetCommercialSpawnPoint()
        {
            Vector3[] spots =
            {
                new Vector3(25f,    -1347f,29f),   // Davis fast food strip
                new Vector3(-706f,  -904f, 19f),   // Rockford Plaza
                new Vector3(-1222f, -907f, 12f),   // Little Seoul strip
                new Vector3(1160f,  -314f, 69f),   // Mirror Park
                new Vector3(-1487f, -379f, 40f),   // Great Ocean Hwy
                new Vector3(1134f,  -982f, 46f),   // East LS
                new Vector3(373f,   -830f, 29f),   // Little Seoul
                new Vector3(-47f,   -1757f,29f),   // Davis gas station
                new Vector3(2557f,  382f,  108f),  // Hippy mall
                new Vector3(-1305f, -394f, 36f),   // Vespucci strip
            };
            // Same pattern as the residential picker, with a smaller 30-unit scatter.
            var spot = spots[Rng.Next(spots.Length)];
            return GetSafePedSpawnPoint(spot.Around(30f));
        }

        /// <summary>
        /// Reads the distance range from Main on every call, so changes to those values apply to
        /// the next spawn.
        /// </summary>
        public static Vector3 GetStreetSpawnPoint()
        {
            // Near the player but on a road
            return GetStreetSpawnPoint(Main.SpawnDistMin, Main.SpawnDistMax);
        }

        public static Vector3 GetUrbanSpawnPoint()
        {
            // High-activity areas
            Vector3[] spots =
            {
                new Vector3(-250f, -1600f, 34f),   // Davis mid-block
                new Vector3(485f,  -1886f, 26f),   // Chamberlain Hills alley
                new Vector3(-611f, -933f,  23f),   // Little Seoul
                new Vector3(373f,  -831f,  29f),   // Little Seoul #2
                new Vector3(-53f,  -425f,  39f),   // Vespucci
                new Vector3(810f,  -2159f, 29f),   // Las Payasadas
                new Vector3(1137f, -368f,  67f),   // Mirror Park
                new Vector3(-1595f,-569f,  25f),   // Great Ocean Hwy
            };
            // Eight anchors with a 40-unit scatter, snapped for peds rather than vehicles.
            var spot = spots[Rng.Next(spots.Length)];
            return GetSafePedSpawnPoint(spot.Around(40f));
        }

        public static Vector3 GetStreetSpawnPoint(float minDist, float maxDist)
        {
            // Bounds are truncated to int, and the upper bound is exclusive. For example, min
            // 200.7 and max 500 give 200–499. Equal bounds return min, and min above max makes
            // Random.Next throw.
            float dist = Rng.Next((int)minDist, (int)maxDist);
            // GetSafeVehicleSpawnPoint adds another 20-unit scatter and a street snap, so the
            // final distance from the player can differ from dist.
            return GetSafeVehicleSpawnPoint(Game.LocalPlayer.Character.Position.Around(dist));
        }

        public static Vector3 GetSidewalkSpawnPoint(float minDist = 200f, float maxDist = 500f)
        {
            // Same truncation and exclusive upper bound as the street version, but snapped to a
            // ped-safe coordinate.
            float dist = Rng.Next((int)minDist, (int)maxDist);
            return GetSafePedSpawnPoint(Game.LocalPlayer.Character.Position.Around(dist));
        }

        public static float DistanceToPlayer(Vector3 position)
        {
            return Game.LocalPlayer.Character.Position.DistanceTo(position);
        }

        public static bool IsPlayerNear(Vector3 position, float distance = 5f)
        {
            // Inclusive comparison: a distance exactly equal to the limit counts as near.
            return DistanceToPlayer(position) <= distance;
        }

        public static bool IsPlayerOnFoot()
        {
            return !Game.LocalPlayer.Character.IsInAnyVehicle(false);
        }

        public static void CleanupEntity(Entity entity)
        {
            // Dismiss releases the entity to the game rather than deleting it; null or
            // already-gone entities are skipped.
            if (entity != null && entity.Exists())
                entity.Dismiss();
        }

        public static void CleanupBlip(Blip blip)
        {
            // Blips are deleted outright, unlike entities.
            if (blip != null && blip.Exists())
                blip.Delete();
        }

        public static void CleanupEntities(System.Collections.Generic.IEnumerable<Entity> entities)
        {
            // Null elements are handled by CleanupEntity, but a null collection throws when
            // foreach starts.
            foreach (var entity in entities)
                CleanupEntity(entity);
        }

        public static Rage.Object SpawnEvidenceProp(string modelName, Vector3 position)
        {
            try
            {
                var prop = new Rage.Object(modelName, position);
                if (prop != null && prop.Exists())
                {
                    prop.IsPersistent = true;
                    // Frozen and persistent so the prop stays where it was placed until the caller
                    // cleans it up.
                    prop.IsPositionFrozen = true;
                    NativeFunction.Natives.PLACE_OBJECT_ON_GROUND_PROPERLY(prop);
                    return prop;
                }
            }
            catch (Exception ex)
            {
                // Any spawn failure is logged with the model name and swallowed.
                Game.LogTrivial("WeldaNia: Failed to spawn prop " + modelName + ": " + ex.Message);
            }
            // Null is returned both on an exception and when the created prop does not exist, so
            // callers must check before use.
            return null;
        }

        // Check if an enabled dict has a key; returns defaultValue if not found
        public static bool GetEnabled(System.Collections.Generic.Dictionary<string, bool> dict, string key, bool defaultValue = true)
        {
            // An absent key yields defaultValue, which is true unless the caller passes otherwise,
            // so unknown names count as enabled.
            return dict.ContainsKey(key) ? dict[key] : defaultValue;
        }

        public static void DisplayNotification(string title, string subtitle, string text)
        {
            // Every helper notification uses the same texture dictionary and name for its icon.
            Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept", title, subtitle, text);
        }

        // --- Randomness helpers ---

        // Returns a random int 0-99 for percentage checks
        public static int RandomPercent()
        {
            // The upper bound is exclusive, so the result is 0–99.
            return Rng.Next(0, 100);
        }

        // True if a random roll passes the given percentage chance (e.g. Roll(65) = 65% chance)
        public static bool Roll(int chance)
        {
            // Values below chance pass. Roll(0) never succeeds, and Roll(100) or more always
            // succeeds.
            return Rng.Next(0, 100) < chance;
        }

        // Returns an int from 0-4 for a 5-outcome weighted reaction roll
        // 0 = fight or flight (most likely), 1-4 = less likely branches
        public static int GetSuspectReaction()
        {
            // Thresholds give 65, 15, 10, 7 and 3 percent for results 0 to 4. For example, a roll
            // of 85 falls between 80 and 89 and returns 2.
            int r = RandomPercent();
            if (r < 65) return 0;   // fight or flight
            if (r < 80) return 1;   // peaceful surrender
            if (r < 90) return 2;   // gives a fake name
            if (r < 97) return 3;   // claims they're working with police
            return 4;               // surprise twist / wildcard
        }

        // Random ped models
        public static string GetRandomMaleModel()
        {
            // Each model in the array is equally likely; the same pattern holds for the female and
            // homeless pickers.
            return MaleModels[Rng.Next(MaleModels.Length)];
        }

        public static string GetRandomFemaleModel()
        {
            return FemaleModels[Rng.Next(FemaleModels.Length)];
        }

        public static string GetRandomHomelessModel()
        {
            return HomelessModels[Rng.Next(HomelessModels.Length)];
        }

        // Puts a ped into an idle scenario so stationary peds don't stand out
        public static void SetPedIdleScenario(Ped ped, string scenario = "WORLD_HUMAN_STAND_IMPATIENT")
        {
            if (ped != null && ped.Exists() && !ped.IsDead)
            {
                // Clearing tasks first makes the scenario replace whatever the ped was doing; dead
                // or missing peds are left untouched.
                ped.Tasks.Clear();
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(ped, scenario, 0, true);
            }
        }
    }
}
