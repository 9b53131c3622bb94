/*
 * BepInEx entry point for the mod. Awake binds every config entry first, then sets the audio
 * limit, adds the enemy doubler and the report guide to the plugin's own GameObject, sends scene
 * loads and unloads to the doubler, and applies the Harmony patches. The config entries are
 * static, so the patches, the number-field drawer and the guide read them without a reference to
 * the plugin. ReportGuide is a separate IMGUI component: the F5 menu's custom drawer calls its
 * static Open, and its OnGUI then draws a modal window until the OK button closes it.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IncreasedEnemyCount
{
    /// <summary>
    /// BepInEx identifies the plugin by GUID; the same GUID also names the Harmony instance created
    /// at the end of Awake.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "drabevio.increasedenemycount";
        public const string NAME = "More Enemies";
        public const string VERSION = "1.3.0";

        /// <summary>
        /// Both are set at the very start of Awake; they are static so other classes can reach the
        /// plugin and its logger without holding a reference.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // ---------------- General ----------------
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> SpawnSpacing;
        internal static ConfigEntry<string> ExcludedNames;
        internal static ConfigEntry<string> IncludedNames;

        // ---------------- Multipliers ----------------
        internal static ConfigEntry<int> StandardMultiplier;
        internal static ConfigEntry<int> UniqueMultiplier;
        internal static ConfigEntry<int> BossMultiplier;

        // Percent chance for each extra copy, re-rolled every time an area loads.
        internal static ConfigEntry<int> StandardChance;
        internal static ConfigEntry<int> UniqueChance;
        internal static ConfigEntry<int> BossChance;

        // The ceiling for the multiplier sliders. Advanced setting, only in the config file;
        // changes need a restart.
        internal static ConfigEntry<int> MaxMultiplier;
        /// <summary>
        /// Hard upper bound for MaxMultiplier's range. It is also reused as the 100 in the
        /// spawn-chance settings, where it serves as both the default and the top of the 0–100
        /// percent range.
        /// </summary>
        internal const int MAX_MULTIPLIER_CEILING = 100;

        // ---------------- Multiplayer ----------------
        // Host-only setting: while anyone in the session is missing the mod, no copies are
        // added, since players without the mod can't see them but can still be hit by them.
        internal static ConfigEntry<bool> RequireModOnAllPlayers;

        // ---------------- Audio ----------------
        // Gives music the highest priority (0) so it isn't cut out when many enemies make noise.
        internal static ConfigEntry<bool> PrioritizeMusic;

        // How many sounds can be audible at once. Past this, Unity mutes the quietest ones,
        // so voices in big groups get choppy. Applied at startup; changes need a restart.
        internal static ConfigEntry<int> MaxAudibleSounds;

        // ---------------- Debug ----------------
        internal static ConfigEntry<bool> LogEachEnemy;

        // For troubleshooting: comma-separated keywords of enemies to report on in detail.
        internal static ConfigEntry<string> InspectEnemies;

        // While on, the state of every extra enemy is written to BepInEx/MoreEnemies-desync.log
        // at each area load, whenever one looks wrong, and when the snapshot key is pressed.
        internal static ConfigEntry<bool> DesyncTracker;
        /// <summary>
        /// Snapshot key, check period (0.5–30 s) and distance limit (1–20 m) for the desync
        /// tracker, all bound in Awake.
        /// </summary>
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> DesyncSnapshotKey;
        internal static ConfigEntry<float> DesyncTrackerInterval;
        internal static ConfigEntry<float> DesyncTrackerThreshold;

        /// <summary>
        /// Kept so that the scene-load and scene-unload handlers are subscribed on the same
        /// component instance that was just added.
        /// </summary>
        private EnemyDoubler m_doubler;

        /// <summary>
        /// Order matters here: every entry is bound before the components and patches are created,
        /// because the music patch and the startup log line read these entries, and an unbound
        /// static entry would still be null.
        /// </summary>
        void Awake()
        {
            // Set before anything else, so the static logger is ready for any component or patch
            // created later in this method.
            Instance = this;
            Log = Logger;

            // Config.Bind keeps the value already stored in the .cfg file and writes the default
            // only when the key is missing. The attributes object only drives the F5 menu: higher
            // Order values are listed first within a section.
            Enabled = Config.Bind("General", "Enabled", true,
                new ConfigDescription("Master switch. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    null, new ConfigurationManagerAttributes { Order = 100, DispName = "Enabled" }));
            // CustomDrawer swaps the default control for NumberField's slider and text box; the
            // 0.5–10 m range bounds both the slider and typed values.
            SpawnSpacing = Config.Bind("General", "SpawnSpacing", 2f,
                new ConfigDescription("How far (metres) each copy is placed from the original enemy. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 90, DispName = "Spawn spacing (m)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));
            // The keyword strings are stored as typed; the splitting and matching that their
            // descriptions promise happen wherever these entries are read.
            ExcludedNames = Config.Bind("General", "ExcludedNames", "",
                new ConfigDescription("Comma-separated keywords. Any enemy whose name contains one of these (case-insensitive) is never copied, whatever its type. Wins over 'Always standard'. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    null, new ConfigurationManagerAttributes { Order = 80, DispName = "Never copy (keywords)" }));
            IncludedNames = Config.Bind("General", "IncludedNames", "",
                new ConfigDescription("Comma-separated keywords. Any enemy whose name contains one of these (case-insensitive) is treated as a standard enemy and uses the standard multiplier, even if it's a boss or unique enemy. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    null, new ConfigurationManagerAttributes { Order = 70, DispName = "Always standard (keywords)" }));

            // Bound before the three multipliers because its value sets their allowed range. That
            // range is fixed when they are bound, which is why changing it needs a restart.
            // Browsable = false keeps it out of the F5 menu, so it can only be edited in the .cfg
            // file.
            MaxMultiplier = Config.Bind("Advanced", "MaxMultiplier", 10,
                new ConfigDescription("Highest value the three multiplier sliders can be set to (they also go up to this in the F5 menu). " +
                        $"Up to {MAX_MULTIPLIER_CEILING}. Values above 10 are untested and can hurt performance badly: every enemy in an area " +
                        "is multiplied, so 100x turns an area with 76 enemies into 7,600. Requires restarting the game. In online co-op the host's value is used.",
                    new AcceptableValueRange<int>(2, MAX_MULTIPLIER_CEILING),
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Read once. Example: MaxMultiplier = 20 gives each multiplier the range 1–20, and
            // BepInEx clamps a stored value above that to 20 when the entry is bound.
            int maxMult = MaxMultiplier.Value;

            // Each multiplier is the total count including the original, so the number of extra
            // copies is the value minus one: 3 means two copies, and 1 means none.
            StandardMultiplier = Config.Bind("Multipliers", "StandardEnemies", 2,
                new ConfigDescription("Total number of each standard enemy (everything that isn't a boss or unique enemy). 1 = unchanged, 2 = double. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<int>(1, maxMult),
                    new ConfigurationManagerAttributes { Order = 100, DispName = "Standard enemies", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));
            UniqueMultiplier = Config.Bind("Multipliers", "UniqueEnemies", 2,
                new ConfigDescription("Total number of each unique enemy (named one-off enemies like the Ghost of Vanasse). 1 = unchanged. Bosses and unique enemies are the ones listed on the official Outward wiki (outward.wiki.gg); the names are matched in English. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<int>(1, maxMult),
                    new ConfigurationManagerAttributes { Order = 90, DispName = "Unique enemies", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));
            BossMultiplier = Config.Bind("Multipliers", "Bosses", 2,
                new ConfigDescription("Total number of each boss (Elite enemies and other arena bosses). 1 = unchanged. Bosses and unique enemies are the ones listed on the official Outward wiki (outward.wiki.gg); the names are matched in English. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<int>(1, maxMult),
                    new ConfigurationManagerAttributes { Order = 80, DispName = "Bosses", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));

            // The default of 100 means every extra copy appears. By the rule in the description,
            // 3x at 50% rolls each of the two extra copies on its own, so a given enemy ends up
            // with zero, one or two copies in the ratio 1:2:1.
            StandardChance = Config.Bind("Spawn chance", "StandardEnemies", MAX_MULTIPLIER_CEILING,
                new ConfigDescription("Percent chance that each extra copy of a standard enemy appears. Each extra copy is rolled separately, so with 3x and 50% an enemy gets 0, 1 or 2 extra copies. 100 = always (the multiplier is exact), 0 = never. Re-rolled every time an area loads. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<int>(0, MAX_MULTIPLIER_CEILING),
                    new ConfigurationManagerAttributes { Order = 100, DispName = "Standard enemies (% per copy)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));
            UniqueChance = Config.Bind("Spawn chance", "UniqueEnemies", MAX_MULTIPLIER_CEILING,
                new ConfigDescription("Percent chance that each extra copy of a unique enemy appears. Each extra copy is rolled separately, so with 3x and 50% an enemy gets 0, 1 or 2 extra copies. 100 = always (the multiplier is exact), 0 = never. Re-rolled every time an area loads. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<int>(0, MAX_MULTIPLIER_CEILING),
                    new ConfigurationManagerAttributes { Order = 90, DispName = "Unique enemies (% per copy)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));
            BossChance = Config.Bind("Spawn chance", "Bosses", MAX_MULTIPLIER_CEILING,
                new ConfigDescription("Percent chance that each extra copy of a boss appears. Each extra copy is rolled separately, so with 3x and 50% an enemy gets 0, 1 or 2 extra copies. 100 = always (the multiplier is exact), 0 = never. Re-rolled every time an area loads. Takes effect the next time an area loads. In online co-op only the host's setting is used.",
                    new AcceptableValueRange<int>(0, MAX_MULTIPLIER_CEILING),
                    new ConfigurationManagerAttributes { Order = 80, DispName = "Bosses (% per copy)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));

            // On by default, so copies are held back until every player has the mod; the
            // description says only the host's value counts.
            RequireModOnAllPlayers = Config.Bind("Multiplayer", "RequireModOnAllPlayers", true,
                new ConfigDescription("Host only. If on, no extra enemies are added to an area while anyone in the session is missing this mod. Players without the mod can't see the extra enemies, but can still be hit by them.",
                    null, new ConfigurationManagerAttributes { Order = 100, DispName = "Require mod on all players" }));

            // Read by the music postfix in Patches each time a track starts. Toggling it needs no
            // restart, but it only reaches the next track, not the one already playing.
            PrioritizeMusic = Config.Bind("Audio", "PrioritizeMusic", true,
                new ConfigDescription("Keeps music from cutting out when lots of enemies are making noise, by giving music the highest sound priority. Applies to the next music track that starts. Affects only this player.",
                    null, new ConfigurationManagerAttributes { Order = 100, DispName = "Keep music playing" }));
            // The range of 32–255 bounds the number handed to AudioVoiceLimit.Apply once at
            // startup, which is why a change here needs a restart.
            MaxAudibleSounds = Config.Bind("Audio", "MaxAudibleSounds", 128,
                new ConfigDescription("How many sounds can be heard at once. Past this, Unity mutes the quietest ones, which makes voices in big groups choppy. Unity's default is 32. Higher costs a little CPU. Requires restarting the game. Affects only this player.",
                    new AcceptableValueRange<int>(32, 255),
                    new ConfigurationManagerAttributes { Order = 90, DispName = "Max audible sounds (restart)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw }));

            // Hidden from the F5 menu and on by default, so the per-enemy log lines appear unless
            // it is turned off in the .cfg file.
            LogEachEnemy = Config.Bind("Debug", "LogEachEnemy", true,
                new ConfigDescription("Write one line per enemy to the BepInEx log (name, health, type and how many copies). Useful for checking the boss and unique lists. Always on while the desync tracker is on. Only in the .cfg file, not in the F5 menu.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // Empty by default, which matches no enemy, so no detailed reports are written unless
            // keywords are entered.
            InspectEnemies = Config.Bind("Debug", "InspectEnemies", "",
                new ConfigDescription("For troubleshooting. Comma-separated keywords: matching enemies get a detailed report in the BepInEx log when their area loads, and every change in the state of the original and its copies is logged while you play. Leave empty normally.",
                    null, new ConfigurationManagerAttributes { Order = 90, DispName = "Inspect enemies (keywords)" }));
            // Bound only to get a menu row: the returned entry is dropped and its string is never
            // read. ReportGuide.DrawButton draws a button in place of the value, and
            // HideDefaultButton removes the reset button, which would have nothing to reset.
            Config.Bind("Debug", "ReportGuide", "",
                new ConfigDescription("Not a setting: in the F5 menu this is a button that shows how to send a useful report about co-op problems.",
                    null, new ConfigurationManagerAttributes
                    {
                        Order = 85,
                        DispName = "Co-op problems?",
                        CustomDrawer = ReportGuide.DrawButton,
                        HideDefaultButton = true
                    }));
            // Off by default. Its description says it takes effect immediately, unlike the area
            // settings, which wait for the next area load.
            DesyncTracker = Config.Bind("Debug", "DesyncTracker", false,
                new ConfigDescription("For reporting co-op problems. While on, writes BepInEx/MoreEnemies-desync.log with the state of every extra enemy: at each area load, whenever one looks wrong, and when you press the snapshot key, and writes one line per enemy to the BepInEx log. Turn it on for every player, play until an enemy goes wrong, press the snapshot key while you can see it, then send the file from every player's game (the 'Co-op problems?' button above explains each step). Takes effect immediately. Leave off normally.",
                    null, new ConfigurationManagerAttributes { Order = 80, DispName = "Desync tracker" }));
            // F8 by default; ReportGuide's text reads this entry each time it is drawn, so the
            // guide shows whatever key is currently set.
            DesyncSnapshotKey = Config.Bind("Debug", "DesyncSnapshotKey", new KeyboardShortcut(KeyCode.F8),
                new ConfigDescription("While the desync tracker is on, press this to save a full snapshot of every extra enemy to the log.",
                    null, new ConfigurationManagerAttributes { Order = 70, DispName = "Desync snapshot key" }));
            // IsAdvanced means the F5 menu shows this entry and the distance limit below only
            // while advanced settings are displayed.
            DesyncTrackerInterval = Config.Bind("Debug", "DesyncTrackerInterval", 2f,
                new ConfigDescription("How often (seconds) the desync tracker checks the extra enemies for problems.",
                    new AcceptableValueRange<float>(0.5f, 30f),
                    new ConfigurationManagerAttributes { Order = 60, DispName = "Desync check every (s)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw, IsAdvanced = true }));
            DesyncTrackerThreshold = Config.Bind("Debug", "DesyncTrackerThreshold", 3f,
                new ConfigDescription("How far (metres) an enemy's body may be from where the game thinks it is before the desync tracker logs it.",
                    new AcceptableValueRange<float>(1f, 20f),
                    new ConfigurationManagerAttributes { Order = 50, DispName = "Desync distance (m)", ShowRangeAsPercent = false, CustomDrawer = NumberField.Draw, IsAdvanced = true }));

            // Applied once at startup; changes need a restart.
            AudioVoiceLimit.Apply(MaxAudibleSounds.Value);

            // AddComponent runs each component's Awake right away, so ReportGuide's static
            // instance is set before the F5 menu can call Open.
            m_doubler = gameObject.AddComponent<EnemyDoubler>();
            gameObject.AddComponent<ReportGuide>();
            // The handlers are the doubler's own instance methods, so that component receives
            // every scene load and unload from here on.
            SceneManager.sceneLoaded += m_doubler.OnSceneLoaded;
            SceneManager.sceneUnloaded += m_doubler.OnSceneUnloaded;

            // A class processor for one type applies only the patch methods in Patches; this comes
            // after all bindings, so the patches never see an unbound entry.
            new Harmony(GUID).CreateClassProcessor(typeof(Patches)).Patch();
            // The startup line includes the string form of the current enemy settings, so a shared
            // log shows the values in use.
            Log.LogMessage($"{NAME} {VERSION} loaded. {EnemySettings.FromConfig()}.");
        }
    }

    // Plain panel opened from the "Co-op problems?" button in the F5 menu, no game
    // assets needed. Draws nothing while it's closed.
    internal class ReportGuide : MonoBehaviour
    {
        /// <summary>
        /// Window ID for GUI.ModalWindow; Unity tells IMGUI windows apart by ID, so it has to
        /// differ from the IDs of other windows drawn at the same time.
        /// </summary>
        private const int WINDOW_ID = 7872;
        /// <summary>
        /// Set in Awake. It lets the static Open, called from the config menu's drawer, reach the
        /// component.
        /// </summary>
        private static ReportGuide s_instance;
        /// <summary>
        /// The only open/closed flag: Open sets it, and the OK button or a drawing error clears it.
        /// </summary>
        private bool m_show;
        /// <summary>
        /// Scroll position of the guide text; Open resets it to the top.
        /// </summary>
        private Vector2 m_scroll;
        /// <summary>
        /// The styles and the background texture are built lazily in EnsureStyles, because GUI.skin
        /// can only be used inside OnGUI.
        /// </summary>
        private GUIStyle m_text;
        private Texture2D m_solid;
        private GUIStyle m_window;

        /// <summary>
        /// Does nothing if the component was never created or has been destroyed, since Unity
        /// objects compare as false in both cases.
        /// </summary>
        public static void Open()
        {
            if (!s_instance) return;
            s_instance.m_show = true;
            s_instance.m_scroll = Vector2.zero;
        }

        /// <summary>
        /// Matches ConfigurationManager's CustomDrawer signature, which passes the entry; the entry
        /// itself is not used.
        /// </summary>
        public static void DrawButton(BepInEx.Configuration.ConfigEntryBase entry)
        {
            if (GUILayout.Button("How to send a useful co-op report (click to read)", GUILayout.ExpandWidth(true))) Open();
        }

        void Awake() { s_instance = this; }

        /// <summary>
        /// Example: on a 1920x1080 screen the window is 720x640 at (600, 220); on a 700x500 screen
        /// it shrinks to 660x460 at (20, 20), keeping a 20-pixel margin on every side.
        /// </summary>
        void OnGUI()
        {
            if (!m_show) return;
            try
            {
                float w = Mathf.Min(720f, Screen.width - 40f);
                float h = Mathf.Min(640f, Screen.height - 40f);
                Rect rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

                // Lower depth values draw in front, so the panel sits above the output of other
                // OnGUI scripts, such as the config menu.
                GUI.depth = -1000;
                EnsureStyles();
                // An opaque texture is drawn under the window, so whatever lies behind it doesn't
                // show through the default window skin.
                GUI.DrawTexture(rect, m_solid);
                // ModalWindow blocks input to other windows while it is open; DrawWindow fills in
                // its contents.
                GUI.ModalWindow(WINDOW_ID, rect, DrawWindow, "More Enemies: reporting co-op problems", m_window);
            }
            catch (System.Exception e)
            {
                // Closing the panel on failure stops the same exception from being logged on every
                // GUI event.
                m_show = false;
                Plugin.Log.LogWarning("Could not show the report guide: " + e.Message);
            }
        }

        private void EnsureStyles()
        {
            // Uses Unity's null check, so a texture that has been destroyed is rebuilt as well.
            if (!m_solid)
            {
                // HideAndDontSave keeps the texture out of the scene and stops scene unloads from
                // destroying it.
                m_solid = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                m_solid.SetPixel(0, 0, new Color(0.12f, 0.12f, 0.13f, 1f));
                m_solid.Apply();
                // Forces the window style to be rebuilt so that it points at the new texture.
                m_window = null;
            }
            if (m_window == null)
            {
                // Copies the skin's window style, so setting backgrounds here leaves every other
                // window unchanged.
                m_window = new GUIStyle(GUI.skin.window);
                m_window.normal.background = m_solid;
                m_window.onNormal.background = m_solid;
                m_window.focused.background = m_solid;
                m_window.onFocused.background = m_solid;
                // The chained assignment turns the title white in both the normal and on-normal
                // states.
                m_window.normal.textColor = m_window.onNormal.textColor = Color.white;
            }
            if (m_text == null)
            {
                // richText makes the b tags in the guide render as bold, and wordWrap fits the
                // lines to the window width.
                m_text = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true, fontSize = 15 };
                m_text.normal.textColor = new Color(0.93f, 0.93f, 0.93f, 1f);
            }
        }

        private void DrawWindow(int id)
        {
            // Only the text scrolls; the buttons below stay fixed at the bottom of the window.
            m_scroll = GUILayout.BeginScrollView(m_scroll);
            GUILayout.Label(Text(), m_text);
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open the log folder", GUILayout.Height(32f))) OpenFolder();
            // Clearing the flag makes OnGUI stop drawing from the next GUI event on.
            if (GUILayout.Button("OK", GUILayout.Height(32f), GUILayout.Width(120f))) m_show = false;
            GUILayout.EndHorizontal();
        }

        private static void OpenFolder()
        {
            // Backslashes become forward slashes to build a file URL for the BepInEx root folder,
            // which the system then opens.
            try { Application.OpenURL("file:///" + BepInEx.Paths.BepInExRootPath.Replace('\\', '/')); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not open the BepInEx folder: " + e.Message); }
        }

        private static string Text()
        {
            // The fallback lets the guide still render if the key entry can't be read.
            string key = "F8";
            try { key = Plugin.DesyncSnapshotKey.Value.ToString(); }
            catch { }
            // Rebuilt on every draw, so a changed snapshot key shows up at once.
            return
                "Is an extra enemy acting strangely in co-op? For example, its body stands still while its health bar moves around, or you can't hit it. One session's logs are enough to find the cause, <b>if every player follows these steps.</b>\n\n" +
                "<b>1. Every player switches the tracker on.</b> Press F5, open More Enemies > Debug and switch on <b>Desync tracker</b>. The host and every other player, all of you: one side's log isn't enough. Do it <b>before</b> you travel to the area where it happens; what goes wrong while an area loads is only caught if it's already on.\n\n" +
                "<b>2. Play until it happens.</b> When an enemy goes wrong, look at it (lock on to it if you can) and press <b>" + key + "</b>. Every player's game saves a snapshot at the same moment. If someone's tracker is off, a message says who.\n\n" +
                "<b>3. Write one or two sentences</b> about what you saw: which enemy, which area, and what was wrong.\n\n" +
                "<b>4. Quit the game. Every player then sends two files</b> from their BepInEx folder:\n   • <b>MoreEnemies-desync.log</b>\n   • <b>LogOutput.log</b>\nThe button below opens the folder. In r2modman: Settings > Browse profile folder > BepInEx. Send them <b>before you start the game again</b>: LogOutput.log is replaced every time the game starts.\n\n" +
                "<b>5. Post the files and your sentences</b> as a comment in the mod's workshop on the Outward Modding Community Discord.\n\n" +
                "<b>6. Switch the tracker off again</b> afterwards. It isn't needed for normal play.\n\n" +
                "The logs only hold game and mod information (enemy positions, network IDs, your other mods and their versions, and the names players use in the session). No personal files.";
        }
    }
}
