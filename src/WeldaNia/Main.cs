/*
 * Holds the plugin's shared settings and callout state, and builds the in-game management menu.
 * Initialize only subscribes to the duty-state event. Going on duty runs LoadSettings, then
 * RegisterCallouts, then SetupGUI, and starts ProcessLoop once on a game fiber. ProcessLoop draws
 * the menus every tick and refreshes their labels from the static fields whenever the menu key is
 * pressed. Callouts read the public static fields and call IsEnabled, TrackCalloutStarted,
 * TrackOnScene and RecordCalloutHistory, so those fields are the channel between the callouts and
 * the menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using WeldaNia.Callouts;
using WeldaNia.Utils;

namespace WeldaNia
{
    public class Main : Plugin
    {
        #region Configuration

        /// <summary>
        /// Starts at F8 and is replaced by the INI value in LoadSettings only when that value
        /// parses as a Keys name.
        /// </summary>
        private static Keys _menuKey = Keys.F8;

        // Config values accessible by callouts.
        public static int ResponseCode = 3; // 2 = no lights/sirens, 3 = lights/sirens.
        /// <summary>
        /// These start values apply only until LoadSettings calls ApplySpawnDistance, which
        /// overwrites both from SpawnDistanceSetting.
        /// </summary>
        public static float SpawnDistMin = 200f;
        public static float SpawnDistMax = 500f;
        /// <summary>
        /// The literal "None" is a sentinel: RefreshCalloutInfoMenu compares against it, and
        /// RecordCalloutHistory resets to it.
        /// </summary>
        public static string ActiveCalloutName = "None";

        // Settings menu values.
        public static bool AutoEmsEnabled = false;
        /// <summary>
        /// Kept within 0–2 because it is used directly as the Spawn Distance scroller index and as
        /// the ApplySpawnDistance switch value.
        /// </summary>
        public static int SpawnDistanceSetting = 1; // 0=Near, 1=Medium, 2=Far.
        /// <summary>
        /// In the code shown this value is only loaded, clamped and shown in the menu; nothing here
        /// changes dispatch timing from it.
        /// </summary>
        public static int CalloutFrequencySetting = 1; // 0=Low, 1=Normal, 2=High.

        // Callout info state.
        public static DateTime CalloutAcceptedTime = DateTime.MinValue;
        /// <summary>
        /// Moves from "En Route" (TrackCalloutStarted) to "On Scene" (TrackOnScene) and back to
        /// "None" (RecordCalloutHistory), so it depends on callouts making those calls in that
        /// order.
        /// </summary>
        public static string CalloutStatus = "None"; // En Route, On Scene, None.
        /// <summary>
        /// Newest entry sits at index 0; RecordCalloutHistory trims the list back to
        /// MaxHistoryEntries.
        /// </summary>
        public static List<string> CalloutHistory = new List<string>(); // Last 5 callout results.
        private const int MaxHistoryEntries = 5;

        // Full 30 callout list.
        public static readonly string[] CalloutNames = new string[]
        {
            // Original 10
            "[OC] Domestic Disturbance", "[OC] Suspicious Vehicle", "[OC] Noise Complaint",
            "[OC] Shoplifting In Progress", "[OC] Traffic Accident", "[OC] Welfare Check",
            "[OC] Trespassing Report", "[OC] Drug Possession", "[OC] Drunken Disorderly",
            "[OC] Suspicious Person",
            // New 20
            "[OC] Vehicle Theft", "[OC] Vandalism", "[OC] Prowler Report",
            "[OC] Hit And Run", "[OC] Assault In Progress", "[OC] Burglary Alarm",
            "[OC] Mental Health Crisis", "[OC] Animal Complaint", "[OC] Disabled Vehicle",
            "[OC] Parking Dispute", "[OC] Road Rage Incident", "[OC] Wellness Check Business",
            "[OC] Stolen Plate Report", "[OC] Illegal Dumping", "[OC] Disturbance At Bar",
            "[OC] Suspicious Package", "[OC] Panhandler Complaint", "[OC] Juvenile Curfew",
            "[OC] Abandoned Vehicle", "[OC] Loitering Report"
        };

        // Per-callout enable/disable dictionary.
        public static Dictionary<string, bool> CalloutEnabled = new Dictionary<string, bool>();

        #endregion

        #region GUI Fields

        /// <summary>
        /// These menu fields are reassigned by every SetupGUI call; ProcessLoop reads them on each
        /// tick, so it always works on the latest pool.
        /// </summary>
        private static MenuPool _menuPool;
        private static UIMenu _mainMenu;
        private static UIMenu _calloutsMenu;
        private static UIMenu _statsMenu;
        private static UIMenu _settingsMenu;
        private static UIMenu _quickActionsMenu;
        private static UIMenu _calloutInfoMenu;
        private static UIMenu _calloutHistoryMenu;
        /// <summary>
        /// Guards against starting a second loop when the player goes off and on duty more than
        /// once.
        /// </summary>
        private GameFiber _processFiber;

        #endregion

        #region Plugin Lifecycle

        /// <summary>
        /// Only subscribes here; settings, callouts and menus wait until the player goes on duty.
        /// </summary>
        public override void Initialize()
        {
            Functions.OnOnDutyStateChanged += OnDutyStateChanged;
            Game.LogTrivial("WeldaNia: Plugin loaded successfully.");
            Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                "~b~Owl's Callouts", "~g~Plugin Loaded",
                "Go on duty to activate 30 realistic callouts.");
        }

        /// <summary>
        /// Going off duty does nothing here, so the loop and menus remain in place until the next
        /// on-duty event rebuilds them.
        /// </summary>
        private void OnDutyStateChanged(bool onDuty)
        {
            if (onDuty)
            {
                // Settings must load before SetupGUI, because the menu items take their starting
                // checked states and indexes from the values read here.
                LoadSettings();
                RegisterCallouts();
                SetupGUI();
                // The fiber survives duty changes, so it is started only when none exists yet.
                if (_processFiber == null) _processFiber = GameFiber.StartNew(ProcessLoop);
                Game.DisplayNotification("web_lossantospolicedept", "web_lossantospolicedept",
                    "~b~Owl's Callouts", "~g~Loaded",
                    "30 callouts active. Press ~y~" + _menuKey.ToString() + "~w~ to open menu.");
            }
        }

        private void LoadSettings()
        {
            // The path is relative to the game's working directory; Create makes the file if it is
            // absent, and each read below falls back to its default when a key is missing.
            InitializationFile ini = new InitializationFile("Plugins\\LSPDFR\\WeldaNia\\Settings.ini");
            ini.Create();
            Keys parsedKey;
            // A value that fails to parse keeps the previous key; Enum.TryParse is case-sensitive
            // here and also accepts a numeric string.
            if (Enum.TryParse<Keys>(ini.ReadString("General", "OpenMenuKey", "F8"), out parsedKey))
            {
                _menuKey = parsedKey;
            }
            ResponseCode = ini.ReadInt32("General", "DefaultResponseCode", 3);
            AutoEmsEnabled = ini.ReadBoolean("General", "AutoEMS", false);
            SpawnDistanceSetting = ini.ReadInt32("General", "SpawnDistance", 1);
            CalloutFrequencySetting = ini.ReadInt32("General", "CalloutFrequency", 1);
            // An out-of-range value such as 5 falls back to 1 (Medium), which keeps the scroller
            // indexes in SetupGUI valid.
            if (SpawnDistanceSetting < 0 || SpawnDistanceSetting > 2) SpawnDistanceSetting = 1;
            if (CalloutFrequencySetting < 0 || CalloutFrequencySetting > 2) CalloutFrequencySetting = 1;
            ApplySpawnDistance();

            // Load per-callout toggles from INI.
            foreach (var name in CalloutNames)
            {
                // The INI key is the display name with the prefix and spaces removed: "[OC] Hit
                // And Run" becomes "HitAndRun" under [Callouts].
                string shortName = name.Replace("[OC] ", "").Replace(" ", "");
                // A missing key counts as enabled, so a fresh INI turns on every callout.
                bool enabled = ini.ReadBoolean("Callouts", shortName, true);
                CalloutEnabled[name] = enabled;
            }
        }

        /// <summary>
        /// Maps the 0–2 setting to a metre range that callouts read from SpawnDistMin and
        /// SpawnDistMax; for example, setting 2 yields 400–600.
        /// </summary>
        private static void ApplySpawnDistance()
        {
            switch (SpawnDistanceSetting)
            {
                case 0: // Near
                    SpawnDistMin = 150f;
                    SpawnDistMax = 250f;
                    break;
                case 1: // Medium
                    SpawnDistMin = 250f;
                    SpawnDistMax = 400f;
                    break;
                case 2: // Far
                    SpawnDistMin = 400f;
                    SpawnDistMax = 600f;
                    break;
                // Out-of-range values get the Medium range, the same choice LoadSettings makes
                // when it clamps.
                default:
                    SpawnDistMin = 250f;
                    SpawnDistMax = 400f;
                    break;
            }
        }

        /// <summary>
        /// Check if a callout is enabled in settings.
        /// </summary>
        public static bool IsEnabled(string name)
        {
            // A name that was never loaded, such as one spelt differently from CalloutNames,
            // counts as enabled rather than blocked.
            if (!CalloutEnabled.ContainsKey(name)) return true;
            return CalloutEnabled[name];
        }

        /// <summary>
        /// Called by callouts when they start to track info display.
        /// </summary>
        public static void TrackCalloutStarted(string name)
        {
            ActiveCalloutName = name;
            // UTC is stored so that RefreshCalloutInfoMenu can subtract it from DateTime.UtcNow;
            // MinValue means no callout has started.
            CalloutAcceptedTime = DateTime.UtcNow;
            CalloutStatus = "En Route";
        }

        /// <summary>
        /// Called when the player arrives on scene.
        /// </summary>
        public static void TrackOnScene()
        {
            CalloutStatus = "On Scene";
        }

        /// <summary>
        /// Called when a callout ends to add to history.
        /// </summary>
        public static void RecordCalloutHistory(string name, string outcome)
        {
            string entry = name + " - " + outcome;
            // Insert at 0 and then drop the last item: after a sixth entry, the oldest falls off
            // and five remain.
            CalloutHistory.Insert(0, entry);
            if (CalloutHistory.Count > MaxHistoryEntries)
                CalloutHistory.RemoveAt(CalloutHistory.Count - 1);
            // Clears the active state, so the info menu goes back to "None" and "N/A" until the
            // next TrackCalloutStarted.
            CalloutStatus = "None";
            ActiveCalloutName = "None";
        }

        #endregion

        #region Callout Registration

        /// <summary>
        /// Registers each callout type with LSPDFR; each has a matching name in CalloutNames, which
        /// drives the toggles, statistics and INI keys.
        /// </summary>
        private void RegisterCallouts()
        {
            Functions.RegisterCallout(typeof(DomesticDisturbance));
            Functions.RegisterCallout(typeof(SuspiciousVehicle));
            Functions.RegisterCallout(typeof(NoiseComplaint));
            Functions.RegisterCallout(typeof(ShopliftingInProgress));
            Functions.RegisterCallout(typeof(TrafficAccident));
            Functions.RegisterCallout(typeof(WelfareCheck));
            Functions.RegisterCallout(typeof(TrespassingReport));
            Functions.RegisterCallout(typeof(DrugPossession));
            Functions.RegisterCallout(typeof(DrunkenDisorderly));
            Functions.RegisterCallout(typeof(SuspiciousPerson));
            Functions.RegisterCallout(typeof(VehicleTheft));
            Functions.RegisterCallout(typeof(Vandalism));
            Functions.RegisterCallout(typeof(ProwlerReport));
            Functions.RegisterCallout(typeof(HitAndRun));
            Functions.RegisterCallout(typeof(AssaultInProgress));
            Functions.RegisterCallout(typeof(BurglaryAlarm));
            Functions.RegisterCallout(typeof(MentalHealthCrisis));
            Functions.RegisterCallout(typeof(AnimalComplaint));
            Functions.RegisterCallout(typeof(DisabledVehicle));
            Functions.RegisterCallout(typeof(ParkingDispute));
            Functions.RegisterCallout(typeof(RoadRageIncident));
            Functions.RegisterCallout(typeof(WellnessCheckBusiness));
            Functions.RegisterCallout(typeof(StolenPlateReport));
            Functions.RegisterCallout(typeof(IllegalDumping));
            Functions.RegisterCallout(typeof(DisturbanceAtBar));
            Functions.RegisterCallout(typeof(SuspiciousPackage));
            Functions.RegisterCallout(typeof(PanhandlerComplaint));
            Functions.RegisterCallout(typeof(JuvenileCurfew));
            Functions.RegisterCallout(typeof(AbandonedVehicle));
            Functions.RegisterCallout(typeof(LoiteringReport));
            Game.LogTrivial("WeldaNia: All 30 callouts registered.");
        }

        #endregion

        #region GUI Setup

        /// <summary>
        /// Builds a new MenuPool on every call, so the menu tree always reflects the settings
        /// loaded just before it.
        /// </summary>
        private void SetupGUI()
        {
            _menuPool = new MenuPool();
            _mainMenu = new UIMenu("Owl's Callouts", "~b~Management Panel (30 Callouts)");
            _menuPool.Add(_mainMenu);

            // === Active Callout Info sub-menu ===
            _calloutInfoMenu = _menuPool.AddSubMenu(_mainMenu, "Active Callout Info");
            // Item order in this sub-menu matters: RefreshCalloutInfoMenu writes to indexes 0 to
            // 3, which must stay Callout, Time, Distance and Status.
            _calloutInfoMenu.SetBannerType(Color.FromArgb(150, 0, 100, 200));

            // Callout name item.
            var calloutNameItem = new UIMenuItem("Callout", "Currently active callout name");
            calloutNameItem.RightLabel = "None";
            _calloutInfoMenu.AddItem(calloutNameItem);

            // Time since accepted.
            var timeSinceItem = new UIMenuItem("Time Since Accepted", "How long since callout was accepted");
            timeSinceItem.RightLabel = "N/A";
            _calloutInfoMenu.AddItem(timeSinceItem);

            // Distance.
            var distanceItem = new UIMenuItem("Distance", "Distance to callout location");
            distanceItem.RightLabel = "N/A";
            _calloutInfoMenu.AddItem(distanceItem);

            // Status.
            var statusItem = new UIMenuItem("Status", "Current callout status");
            statusItem.RightLabel = "None";
            _calloutInfoMenu.AddItem(statusItem);

            // === Recent Callouts History sub-menu ===
            _calloutHistoryMenu = _menuPool.AddSubMenu(_mainMenu, "Callout History");
            _calloutHistoryMenu.SetBannerType(Color.FromArgb(150, 100, 50, 0));

            // Placeholder item until history has entries.
            var noHistoryItem = new UIMenuItem("No history yet", "Complete callouts to see history here");
            // RefreshCalloutHistoryMenu clears and replaces this item each time the menu key is
            // pressed.
            _calloutHistoryMenu.AddItem(noHistoryItem);

            // === Callout Toggles sub-menu ===
            _calloutsMenu = _menuPool.AddSubMenu(_mainMenu, "Callout Toggles");
            _calloutsMenu.SetBannerType(Color.FromArgb(150, 0, 0, 180));

            foreach (var name in CalloutNames)
            {
                // The same default-to-enabled rule as IsEnabled, for a name missing from the
                // dictionary.
                bool enabled = CalloutEnabled.ContainsKey(name) ? CalloutEnabled[name] : true;
                var item = new UIMenuCheckboxItem(name, enabled, "Toggle this callout on/off");
                // Each checkbox's text is the exact callout name; RefreshCalloutToggles depends on
                // this to match items back to CalloutEnabled.
                string capturedName = name;
                item.CheckboxEvent += (sender, isChecked) =>
                {
                    // Changes apply at once to IsEnabled, but only in memory; the INI is not
                    // written here.
                    CalloutEnabled[capturedName] = isChecked;
                };
                _calloutsMenu.AddItem(item);
            }

            // === Quick Actions sub-menu ===
            _quickActionsMenu = _menuPool.AddSubMenu(_mainMenu, "Quick Actions");
            _quickActionsMenu.SetBannerType(Color.FromArgb(150, 0, 120, 0));

            var disableAllBtn = new UIMenuItem("Disable All Callouts", "Turn off all 30 callouts at once");
            disableAllBtn.Activated += (menu, item) =>
            {
                // The dictionary changes without the checkboxes knowing, so RefreshCalloutToggles
                // has to redraw them afterwards.
                foreach (var name in CalloutNames) CalloutEnabled[name] = false;
                RefreshCalloutToggles();
                Game.DisplayNotification("~r~All callouts disabled.");
            };
            _quickActionsMenu.AddItem(disableAllBtn);

            var enableAllBtn = new UIMenuItem("Enable All Callouts", "Turn on all 30 callouts at once");
            enableAllBtn.Activated += (menu, item) =>
            {
                foreach (var name in CalloutNames) CalloutEnabled[name] = true;
                RefreshCalloutToggles();
                Game.DisplayNotification("~g~All callouts enabled.");
            };
            _quickActionsMenu.AddItem(enableAllBtn);

            // === Settings sub-menu ===
            _settingsMenu = _menuPool.AddSubMenu(_mainMenu, "Settings");
            _settingsMenu.SetBannerType(Color.FromArgb(150, 80, 80, 80));

            // Response code selection.
            var responseItem = new UIMenuListScrollerItem<string>("Response Code",
                "Default response type",
                new List<string> { "Code 2 (No Lights)", "Code 3 (Lights & Sirens)" });
            // Index 1 means Code 3, and any other stored code, such as 2 or 4, shows as Code 2.
            responseItem.Index = ResponseCode == 3 ? 1 : 0;
            responseItem.IndexChanged += (s, oldIdx, newIdx) =>
            {
                // The reverse mapping gives 3 for index 1 and 2 otherwise, so only 2 or 3 can come
                // from the menu.
                ResponseCode = newIdx == 1 ? 3 : 2;
            };
            _settingsMenu.AddItem(responseItem);

            // Auto EMS toggle.
            var autoEmsItem = new UIMenuCheckboxItem("Auto EMS", AutoEmsEnabled,
                "When OFF, callouts will never auto-request EMS. Default: OFF");
            autoEmsItem.CheckboxEvent += (sender, isChecked) =>
            {
                AutoEmsEnabled = isChecked;
            };
            _settingsMenu.AddItem(autoEmsItem);

            // Spawn distance setting.
            var spawnDistItem = new UIMenuListScrollerItem<string>("Spawn Distance",
                "How far callouts spawn from you",
                new List<string> { "Near (150-250m)", "Medium (250-400m)", "Far (400-600m)" });
            spawnDistItem.Index = SpawnDistanceSetting;
            spawnDistItem.IndexChanged += (s, oldIdx, newIdx) =>
            {
                SpawnDistanceSetting = newIdx;
                // The range is recomputed at once, so a callout created after this change uses the
                // new SpawnDistMin and SpawnDistMax.
                ApplySpawnDistance();
            };
            _settingsMenu.AddItem(spawnDistItem);

            // Callout frequency.
            var freqItem = new UIMenuListScrollerItem<string>("Callout Frequency",
                "How often callouts are dispatched (display only)",
                new List<string> { "Low", "Normal", "High" });
            freqItem.Index = CalloutFrequencySetting;
            freqItem.IndexChanged += (s, oldIdx, newIdx) =>
            {
                CalloutFrequencySetting = newIdx;
            };
            _settingsMenu.AddItem(freqItem);

            // Keybind display (read-only).
            var keybindHeader = new UIMenuItem("~h~--- Keybinds ---", "Read-only keybind information");
            // Disabled items display information only and cannot be selected for an action.
            keybindHeader.Enabled = false;
            _settingsMenu.AddItem(keybindHeader);

            var acceptKeyItem = new UIMenuItem("Interaction Key", "Key used to interact during callouts");
            acceptKeyItem.RightLabel = "Y";
            acceptKeyItem.Enabled = false;
            _settingsMenu.AddItem(acceptKeyItem);

            var menuKeyItem = new UIMenuItem("Menu Key", "Key used to open this menu");
            // Set once when the menu is built, from the key LoadSettings resolved.
            menuKeyItem.RightLabel = _menuKey.ToString();
            menuKeyItem.Enabled = false;
            _settingsMenu.AddItem(menuKeyItem);

            // === Stats ===
            _statsMenu = _menuPool.AddSubMenu(_mainMenu, "Statistics");
            // This item sits on the main menu, not in Statistics; UpdateActiveCalloutLabel finds
            // it by this exact text.
            var activeItem = new UIMenuItem("Active Callout", "Currently active callout");
            activeItem.RightLabel = "None";
            _mainMenu.AddItem(activeItem);

            // Called after all items are added so the selection starts at the top of the finished
            // list.
            _mainMenu.RefreshIndex();
        }

        /// <summary>
        /// Refresh all checkboxes so they match the CalloutEnabled dict.
        /// </summary>
        private void RefreshCalloutToggles()
        {
            // Any item that is not a checkbox is skipped, and a checkbox whose text has no
            // dictionary entry keeps its current state.
            for (int i = 0; i < _calloutsMenu.MenuItems.Count; i++)
            {
                var checkbox = _calloutsMenu.MenuItems[i] as UIMenuCheckboxItem;
                if (checkbox != null)
                {
                    string calloutName = checkbox.Text;
                    if (CalloutEnabled.ContainsKey(calloutName))
                    {
                        checkbox.Checked = CalloutEnabled[calloutName];
                    }
                }
            }
        }

        /// <summary>
        /// Refresh the Active Callout Info menu with live data.
        /// </summary>
        private void RefreshCalloutInfoMenu()
        {
            // The check stops indexing errors if the menu has not been built or has fewer than the
            // four items SetupGUI adds.
            if (_calloutInfoMenu == null || _calloutInfoMenu.MenuItems.Count < 4) return;

            _calloutInfoMenu.MenuItems[0].RightLabel = ActiveCalloutName;

            // Both conditions are checked, because after RecordCalloutHistory the name is "None"
            // while the old accepted time remains set.
            if (CalloutAcceptedTime != DateTime.MinValue && ActiveCalloutName != "None")
            {
                TimeSpan elapsed = DateTime.UtcNow - CalloutAcceptedTime;
                // Whole minutes plus the seconds part; 125 seconds elapsed shows as "2m 5s".
                _calloutInfoMenu.MenuItems[1].RightLabel = string.Format("{0}m {1}s", (int)elapsed.TotalMinutes, elapsed.Seconds);
            }
            else
            {
                _calloutInfoMenu.MenuItems[1].RightLabel = "N/A";
            }

            _calloutInfoMenu.MenuItems[2].RightLabel = ActiveCalloutName != "None" ? "Active" : "N/A";
            _calloutInfoMenu.MenuItems[3].RightLabel = CalloutStatus;
        }

        /// <summary>
        /// Refresh the Callout History menu.
        /// </summary>
        private void RefreshCalloutHistoryMenu()
        {
            // The menu is rebuilt from CalloutHistory on every key press instead of being updated
            // item by item.
            _calloutHistoryMenu.Clear();

            if (CalloutHistory.Count == 0)
            {
                var noHistoryItem = new UIMenuItem("No history yet", "Complete callouts to see history here");
                _calloutHistoryMenu.AddItem(noHistoryItem);
            }
            else
            {
                for (int i = 0; i < CalloutHistory.Count; i++)
                {
                    // Numbering starts at 1 with the newest entry, so "#1" is the callout that
                    // ended last.
                    var item = new UIMenuItem(string.Format("#{0}: {1}", i + 1, CalloutHistory[i]), "Recent callout result");
                    _calloutHistoryMenu.AddItem(item);
                }
            }
            _calloutHistoryMenu.RefreshIndex();
        }

        #endregion

        #region Process Loop

        /// <summary>
        /// Runs for the life of the fiber; the Yield each tick hands control back to the game, and
        /// without it the game would freeze.
        /// </summary>
        private void ProcessLoop()
        {
            while (true)
            {
                GameFiber.Yield();
                // ProcessMenus has to run every tick to draw whichever menu is open and handle its
                // input.
                _menuPool.ProcessMenus();

                if (Game.IsKeyDown(_menuKey))
                {
                    // All labels refresh before the visibility flips, so opening shows current
                    // data; the same work also runs when the key closes the menu.
                    RefreshStatsMenu();
                    RefreshCalloutInfoMenu();
                    RefreshCalloutHistoryMenu();
                    UpdateActiveCalloutLabel();
                    // Toggling only the main menu means the key opens it or hides it; sub-menus
                    // are reached from it.
                    _mainMenu.Visible = !_mainMenu.Visible;
                }
            }
        }

        private void RefreshStatsMenu()
        {
            // The Statistics sub-menu is rebuilt with one item per name in CalloutNames, using
            // that name to read its counts from Statistics.
            _statsMenu.Clear();
            foreach (var name in CalloutNames)
            {
                int dispatched = Statistics.GetDispatched(name);
                int completed = Statistics.GetCompleted(name);
                int failed = Statistics.GetFailed(name);
                var item = new UIMenuItem(name, string.Format("Dispatched: {0} | Completed: {1} | Failed: {2}", dispatched, completed, failed));
                // The compact label reads dispatched/completed/failed; for example 4 dispatched, 3
                // completed and 1 failed shows "4/3/1".
                item.RightLabel = string.Format("{0}/{1}/{2}", dispatched, completed, failed);
                _statsMenu.AddItem(item);
            }
            _statsMenu.RefreshIndex();
        }

        /// <summary>
        /// Finds the item by its text instead of by index, so it stops at the first match and does
        /// nothing if no item has that text.
        /// </summary>
        private void UpdateActiveCalloutLabel()
        {
            foreach (var item in _mainMenu.MenuItems)
            {
                if (item.Text == "Active Callout")
                {
                    item.RightLabel = ActiveCalloutName;
                    return;
                }
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Only logs here; the duty event handler and the fiber are not touched.
        /// </summary>
        public override void Finally()
        {
            Game.LogTrivial("WeldaNia: Plugin unloaded.");
        }

        #endregion
    }
}
