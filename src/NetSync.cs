/*
 * Keeps settings and spawn results consistent across a Photon room through custom properties. The
 * host publishes its live settings under one room key. For each area it also publishes the
 * settings it actually used, plus a manifest of copy counts per candidate index, under two more
 * keys. Clients read these back through ResolveSettingsForScene and TryGetHostManifest. Every
 * player also stamps a protocol value on itself, which the host's Tick checks to warn once about
 * players who lack it; the static fields carry this per-room state between ticks and are reset
 * when the room name changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IncreasedEnemyCount
{
    /// <summary>
    /// Makes sure everybody in a room fights the same enemies. The host's
    /// config is published as a Photon room property, other clients obey it,
    /// and the host says what it spawned for the area so everybody can
    /// compare their manifest before a fight can go wrong.
    /// </summary>
    internal static class NetSync
    {
        /// <summary>Stamped on every player. Another build stands out across the whole room.</summary>
        public const string PROTOCOL = "6";

        /// <summary>
        /// Room property keys for the live settings, the settings frozen for the current area, and
        /// that area's copy manifest; the version key is a player property.
        /// </summary>
        private const string KEY_CFG = "iec.cfg";
        private const string KEY_AREA = "iec.area";
        private const string KEY_MANIFEST = "iec.man";
        private const string KEY_VERSION = "iec.ver";
        private const char SEP = '|';

        /// <summary>
        /// Time the host first saw each other player, keyed by player ID; it starts the grace
        /// period before a warning.
        /// </summary>
        private static readonly Dictionary<int, float> s_firstSeen = new Dictionary<int, float>();
        /// <summary>
        /// Players already warned in this room, so each is warned only once.
        /// </summary>
        private static readonly HashSet<int> s_warnedPlayers = new HashSet<int>();
        /// <summary>
        /// Room whose first settings lookup has been handled; the frozen area settings are only
        /// tried on that first lookup.
        /// </summary>
        private static string s_lastRoomProcessed;
        /// <summary>
        /// Last settings string written to the room, used to skip writes that would change nothing.
        /// </summary>
        private static string s_lastPublishedCfg;
        private static string s_trackedRoom;

        public static bool IsOnline
        {
            // Offline mode counts as not online, so solo play behaves like hosting.
            get { return PhotonNetwork.inRoom && !PhotonNetwork.offlineMode; }
        }

        public static bool IsHost
        {
            // Also true when offline, so a single player uses its own config.
            get { return !IsOnline || PhotonNetwork.isMasterClient; }
        }

        /// <summary>
        /// What the host used for this area, so a tuning change made in the
        /// pause menu mid-run does not take effect until the next area.
        /// Null if the host does not have the mod.
        /// </summary>
        public static EnemySettings ResolveSettingsForScene(string sceneName, out string source)
        {
            // The host, or any solo player, uses its current local config.
            if (IsHost)
            {
                source = IsOnline ? "this machine (host)" : "this machine";
                return EnemySettings.FromConfig();
            }

            Room room = PhotonNetwork.room;
            // True only on the first call after entering a room with a new name; later calls in
            // the same room fall through to the live settings.
            bool firstVisit = s_lastRoomProcessed != room.Name;
            s_lastRoomProcessed = room.Name;

            var props = room.CustomProperties;
            // The area key holds "scene|serialized settings" and applies only when it names the
            // scene being resolved, so an entry for an older area is ignored.
            if (firstVisit && TrySplit(GetString(props, KEY_AREA), out string scene, out string rest) && scene == sceneName)
            {
                EnemySettings frozen = EnemySettings.Deserialize(rest);
                if (frozen != null)
                {
                    source = "host (settings it used for this area)";
                    return frozen;
                }
            }

            // Falls back to the host's live settings; null means the key is missing or uses a
            // format this build rejects.
            EnemySettings live = EnemySettings.Deserialize(GetString(props, KEY_CFG));
            if (live != null)
            {
                source = "host";
                return live;
            }

            source = "host does not have the mod";
            return null;
        }

        /// <summary>Host only: record what this area used so the message never changes.</summary>
        public static void PublishArea(string sceneName, EnemySettings used, int candidateCount, IDictionary<int, int> copyCounts)
        {
            // Only the master client of an online room writes; offline, this does nothing.
            if (!IsOnline || !PhotonNetwork.isMasterClient) return;
            try
            {
                var c = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                // Manifest format is "scene|candidateCount|index:copies,index:copies", e.g.
                // "Forest|12|3:2,7:1". Entries with zero copies are left out, so an absent index
                // means no copies.
                sb.Append(sceneName).Append(SEP).Append(candidateCount.ToString(c)).Append(SEP);
                bool first = true;
                foreach (var kv in copyCounts)
                {
                    if (kv.Value <= 0) continue;
                    if (!first) sb.Append(',');
                    sb.Append(kv.Key.ToString(c)).Append(':').Append(kv.Value.ToString(c));
                    first = false;
                }

                // The live key gets the current config, while the area key gets the settings
                // passed in, and the two may differ. Recording the live string here stops Tick
                // from writing it again.
                string cfg = EnemySettings.FromConfig().Serialize();
                s_lastPublishedCfg = cfg;
                PhotonNetwork.room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable()
                {
                    { KEY_CFG, cfg },
                    { KEY_AREA, sceneName + SEP + used.Serialize() },
                    { KEY_MANIFEST, sb.ToString() },
                }, null, false);
                DesyncTracker.Event("Published this area's copies for the other players: " + sb);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not share enemy copy info with other players: " + ex.Message);
            }
        }

        /// <summary>
        /// Host only: put a changed settings line on the wire now, rather than
        /// next tick (up to half a second away). Desync risk only: nothing is
        /// spawned here, the next area's entry still freezes what it uses.
        /// </summary>
        public static void PublishConfigNow()
        {
            if (!IsOnline || !PhotonNetwork.isMasterClient) return;
            try
            {
                string cfg = EnemySettings.FromConfig().Serialize();
                // Skips the write when the string matches what was last published, so repeated
                // calls send nothing.
                if (cfg == s_lastPublishedCfg) return;
                s_lastPublishedCfg = cfg;
                PhotonNetwork.room.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable() { { KEY_CFG, cfg } }, null, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not share settings with other players: " + ex.Message);
            }
        }

        /// <summary>Host's published answer for this exact area, if ours is stale.</summary>
        public static bool TryGetHostManifest(string sceneName, out int candidateCount, out Dictionary<int, int> copyCounts)
        {
            candidateCount = 0;
            copyCounts = null;
            // Only a client in an online room reads this; the host has its own numbers.
            if (!IsOnline || PhotonNetwork.isMasterClient) return false;

            string raw = GetString(PhotonNetwork.room.CustomProperties, KEY_MANIFEST);
            if (string.IsNullOrEmpty(raw)) return false;
            string[] p = raw.Split(SEP);
            // A manifest for another scene is ignored, so a stale entry from the previous area is
            // not applied.
            if (p.Length < 3 || p[0] != sceneName) return false;
            try
            {
                var c = CultureInfo.InvariantCulture;
                candidateCount = int.Parse(p[1], c);
                copyCounts = new Dictionary<int, int>();
                // An empty third field means the host made no copies; the result is an empty
                // dictionary and the method still returns true.
                if (p[2].Length > 0)
                    foreach (string part in p[2].Split(','))
                    {
                        string[] kv = part.Split(':');
                        // A repeated index overwrites the earlier one, and a malformed pair
                        // throws, which rejects the whole manifest.
                        copyCounts[int.Parse(kv[0], c)] = int.Parse(kv[1], c);
                    }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Players in this room that did not load the mod.</summary>
        public static List<string> PlayersWithoutMod()
        {
            var missing = new List<string>();
            if (!IsOnline) return missing;
            foreach (PhotonPlayer p in PhotonNetwork.otherPlayers)
                if (p != null && GetString(p.CustomProperties, KEY_VERSION) != PROTOCOL)
                    missing.Add(DisplayName(p));
            return missing;
        }

        /// <summary>Once per polling tick: publish, hand over, and warn about anyone left out.</summary>
        public static void Tick()
        {
            if (!IsOnline) return;
            try
            {
                Room room = PhotonNetwork.room;
                // A new room name resets the per-room tracking, so players and settings are judged
                // afresh in each room.
                if (s_trackedRoom != room.Name)
                {
                    s_trackedRoom = room.Name;
                    s_firstSeen.Clear();
                    s_warnedPlayers.Clear();
                    s_lastPublishedCfg = null;
                }

                // Every player stamps this, host or not, and rewrites it whenever it is missing or
                // different.
                if (GetString(PhotonNetwork.player.CustomProperties, KEY_VERSION) != PROTOCOL)
                    PhotonNetwork.player.SetCustomProperties(new ExitGames.Client.Photon.Hashtable() { { KEY_VERSION, PROTOCOL } }, null, false);

                // Publishing and warnings are done by the host only.
                if (!PhotonNetwork.isMasterClient) return;

                string cfg = EnemySettings.FromConfig().Serialize();
                if (cfg != s_lastPublishedCfg)
                {
                    s_lastPublishedCfg = cfg;
                    room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable() { { KEY_CFG, cfg } }, null, false);
                }

                foreach (PhotonPlayer p in PhotonNetwork.otherPlayers)
                {
                    if (p == null) continue;
                    // The first sighting starts the 8-second grace period checked below.
                    if (!s_firstSeen.ContainsKey(p.ID))
                        s_firstSeen[p.ID] = UnityEngine.Time.unscaledTime;
                    if (s_warnedPlayers.Contains(p.ID)) continue;
                    // Give late joiners a few seconds to pick up the property.
                    if (UnityEngine.Time.unscaledTime - s_firstSeen[p.ID] < 8f) continue;

                    string theirs = GetString(p.CustomProperties, KEY_VERSION);
                    if (theirs == PROTOCOL) continue;

                    s_warnedPlayers.Add(p.ID);
                    // A missing stamp means the player lacks the mod; any other value means a
                    // different protocol.
                    string why = theirs == null ? "doesn't have More Enemies"
                        : "has an incompatible version of More Enemies";
                    // Only the wording depends on RequireModOnAllPlayers; this method just
                    // reports.
                    string tail = Plugin.RequireModOnAllPlayers.Value
                        ? "Extra enemies will be skipped from the next area on."
                        : "They won't see the extra enemies in this area or later ones.";
                    Notify(DisplayName(p) + " " + why + ". " + tail);
                }
            }
            catch (Exception ex)
            {
                // Logged at debug level so that a failure repeating on every tick does not fill
                // the warning log.
                Plugin.Log.LogDebug("NetSync tick failed: " + ex.Message);
            }
        }

        /// <summary>Tell the host's HUD, not just the log: nobody standing at the console will have seen it.</summary>
        public static void Notify(string message)
        {
            // The message is always logged. The HUD notice also needs a local character with a UI,
            // and any failure there is ignored.
            Plugin.Log.LogWarning(message);
            try
            {
                Character local = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
                if (local && local.CharacterUI)
                    local.CharacterUI.ShowInfoNotification("More Enemies: " + message);
            }
            catch { }
        }

        private static string DisplayName(PhotonPlayer p)
        {
            // Falls back to "Player <ID>" when the nickname is empty or cannot be read.
            try { if (!string.IsNullOrEmpty(p.NickName)) return p.NickName; } catch { }
            return "Player " + p.ID;
        }

        private static string GetString(ExitGames.Client.Photon.Hashtable props, string key)
        {
            // Non-string values come back as null, the same as a missing key.
            if (props == null || !props.ContainsKey(key)) return null;
            return props[key] as string;
        }

        private static bool TrySplit(string raw, out string scene, out string rest)
        {
            scene = rest = null;
            if (string.IsNullOrEmpty(raw)) return false;
            int i = raw.IndexOf(SEP);
            // Fails when there is no separator or it sits at index 0, which would mean an empty
            // scene name. For example, "Town|payload" splits into "Town" and "payload", and the
            // rest may itself contain more separators.
            if (i <= 0) return false;
            scene = raw.Substring(0, i);
            rest = raw.Substring(i + 1);
            return true;
        }
    }
}
