/*
 * Keeps a per-machine text log of how enemy copies and their originals stay in sync, driven by
 * Tick being called repeatedly while the config switch is on. The first Tick or AreaProcessed
 * starts the tracker: it writes the header, hooks the Unity log and sets this player's network
 * flag. Each Tick then handles the snapshot key, snapshot requests from other players, a delayed
 * snapshot after an area load, timed network and drift samples, and a once-per-second flush.
 * Output collects in one static buffer until Flush appends it to disk. Errors in the public entry
 * points become warnings so the game carries on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon;
using ExitGames.Client.Photon;

namespace IncreasedEnemyCount
{
    // Last-resort diagnostic for copies that sit still or spawn in the wrong place. Everything it writes is
    // gathered in a buffer and appended to MoreEnemies-desync.log in the BepInEx folder; switching the tracker
    // off flushes what is left. Every line carries the UTC clock, the game time and, online, the Photon server
    // time (the same on every machine, so the host log and a client log can be lined up). The header holds the
    // session details and the other loaded mods. The snapshot key writes a snapshot on every machine running
    // the tracker; every sampling interval a line is written for each copy or original that has drifted from
    // its root, has physics-driven ragdoll bones while alive, has more than one movement controller, or lags
    // behind the host. The file is kept under 5 MB and host changes are noted.
    internal static class DesyncTracker
    {
        public const string FILE_NAME = "MoreEnemies-desync.log";
        /// <summary>
        /// 5,242,880 bytes; Flush checks the file size after each append, and going over it halves
        /// the file.
        /// </summary>
        const long MAX_BYTES = 5 * 1024 * 1024;
        const int MAX_DRIFT_LINES = 200;          // per sample; after that the file size is the only limit
        const float SETTLE_DELAY = 15f;           // let streaming/relocation finish before the "settled" snapshot
        const float REPEAT_DRIFT_AFTER = 30f;     // repeat a line for something that stays broken

        /// <summary>
        /// Text not yet on disk; Flush empties it whether or not the write succeeds.
        /// </summary>
        static StringBuilder s_buffer = new StringBuilder();
        /// <summary>
        /// Set by Start and cleared by Stop; Tick compares it with On to make exactly one
        /// transition when the switch changes.
        /// </summary>
        static bool s_running;
        static string s_path;
        /// <summary>
        /// Unscaled time of the next network and drift sample; Start resets it to 0 so the first
        /// Tick after switching on samples at once.
        /// </summary>
        static float s_nextSample;
        static float s_nextFlush;
        /// <summary>
        /// A negative value means no settled snapshot is pending.
        /// </summary>
        static float s_settleAt = -1f;
        /// <summary>
        /// -1 means no host has been seen yet, so the first sample never reports a host change.
        /// </summary>
        static int s_lastMaster = -1;
        // Room property for shared snapshot requests, and a player property marking a running tracker.
        const string KEY_SNAPSHOT = "iec.snap";
        const string KEY_TRACKER = "iec.trk";
        /// <summary>
        /// The last room value this machine has already acted on, so each shared request is written
        /// once.
        /// </summary>
        static string s_lastSharedSnapshot;
        /// <summary>
        /// Player summary from the previous sample; a NET line is only written when it differs,
        /// unless forced.
        /// </summary>
        static string s_lastPlayers;
        /// <summary>
        /// Reused list, refilled by Fill before every pass so destroyed or new copies are picked
        /// up.
        /// </summary>
        static readonly List<EnemyDoubler.CopyInfo> s_copies = new List<EnemyDoubler.CopyInfo>();
        /// <summary>
        /// Per character key: the last problem text written and the unscaled time it was written.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<string, float>> s_lastDrift = new Dictionary<string, KeyValuePair<string, float>>();
        /// <summary>
        /// Message text (first 200 characters) mapped to the unscaled time it was last written.
        /// </summary>
        static readonly Dictionary<string, float> s_lastUnityMessage = new Dictionary<string, float>();
        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        static bool On { get { return Plugin.DesyncTracker != null && Plugin.DesyncTracker.Value; } }

        /// <summary>
        /// Does one frame of tracker work. A key press is only seen when Tick runs on that frame,
        /// because IsDown reports the frame the key went down.
        /// </summary>
        public static void Tick()
        {
            // Switching off runs Stop once; after that each call returns without doing any work.
            if (!On) { if (s_running) Stop(); return; }
            try
            {
                if (!s_running) Start();
                if (Plugin.DesyncSnapshotKey.Value.IsDown())
                {
                    // Every machine writes at the same time: the network property is what reaches the other
                    // machines, and their keys are theirs to press.
                    string n = RequestSharedSnapshot();
                    // Offline there is no room property, so RequestSharedSnapshot returns "1" on
                    // every press and the snapshot is only local.
                    Snapshot("snapshot key pressed on this machine (snapshot " + n + ")");
                    // Flushing here puts the snapshot on disk before the on-screen message claims
                    // it is saved, instead of waiting up to a second for the timer.
                    Flush();
                    // A key that does nothing looks broken, so say what happened and what is missing.
                    string missing = PlayersWithoutTracker();
                    // missing is empty offline, or when every other player's tracker flag is "1".
                    NetSync.Notify("Desync snapshot saved to BepInEx/MoreEnemies-desync.log." + (missing.Length > 0 ? " " + missing + " must also switch on the desync tracker." : ""));
                }
                // Photon properties are shared and cached, so a snapshot someone else asked for can be
                // written here the moment it shows up, with that player's name on it.
                CheckSharedSnapshot();
                // Unscaled time keeps the timers running when the game's time scale is changed.
                float now = Time.unscaledTime;
                if (s_settleAt > 0f && now >= s_settleAt)
                {
                    s_settleAt = -1f;
                    Snapshot(string.Format("{0:0} s after the area loaded", SETTLE_DELAY));
                }
                if (now >= s_nextSample)
                {
                    // The config interval is clamped to 0.5–30 s: 0.1 becomes 0.5 and 120 becomes
                    // 30, so no interval is longer than the drift repeat window.
                    s_nextSample = now + Mathf.Clamp(Plugin.DesyncTrackerInterval.Value, 0.5f, REPEAT_DRIFT_AFTER);
                    // Network runs before drift, so a host-change or NET line appears ahead of the
                    // drift lines it may explain.
                    WatchNetwork();
                    SampleDrift();
                }
                if (now >= s_nextFlush) { s_nextFlush = now + 1f; Flush(); }
            }
            catch (Exception e) { SafeFail(e); }
        }

        // Called once the copies for an area are in the world.
        public static void AreaProcessed(string sceneName, string summary)
        {
            // Starts the tracker itself, so an area load on a frame before any Tick still gets the
            // header and path.
            if (!On) return;
            try
            {
                if (!s_running) Start();
                Event("AREA " + sceneName + ": " + summary);
                // Forgets earlier reports, so a character that is still broken in the new area is
                // written again at once instead of after the 30 s repeat window.
                s_lastDrift.Clear();
                Snapshot("area loaded (copies not started yet)");
                // Tick writes the settled snapshot 15 s from now; another area load before then
                // moves the time forward, so only the latest load gets one.
                s_settleAt = Time.unscaledTime + SETTLE_DELAY;
                Flush();
            }
            catch (Exception e) { SafeFail(e); }
        }

        // A teleport about to be made by hand, with its source and destination.
        public static void Teleport(Character clone, Vector3 to, string why)
        {
            // The Unity boolean check also skips characters that have already been destroyed.
            if (!On || !clone) return;
            try
            {
                // The start point is read from the current root, so the call must come before the
                // move for the line to show where it began.
                Vector3 from = clone.transform.position;
                Event(string.Format("TELEPORT {0} uid={1} ({2}) from {3} to {4}, {5:0.0} m",
                    Name(clone), clone.UID.Value, why, V(from), V(to), Vector3.Distance(from, to))
                    + (NetSync.IsHost ? "" : " [on a client; the host moves its own copy separately]"));
            }
            catch (Exception e) { SafeFail(e); }
        }

        /// <summary>
        /// Does not start the tracker; a line written before Start stays in the buffer until Start
        /// sets the path and flushes it.
        /// </summary>
        public static void Event(string text)
        {
            if (!On) return;
            try { Line("EVENT " + text); } catch (Exception e) { SafeFail(e); }
        }

        static void Start()
        {
            s_running = true;
            s_path = System.IO.Path.Combine(Paths.BepInExRootPath, FILE_NAME);
            s_lastMaster = -1;
            s_lastPlayers = null;
            s_lastDrift.Clear();
            s_nextSample = 0f;
            // Removed again in Stop, and Start only runs while s_running is false, so the handler
            // is attached once per run.
            Application.logMessageReceived += OnUnityLog;
            Plugin.Log.LogMessage("Desync tracker on: writing to " + s_path);

            var header = new StringBuilder();
            header.AppendLine();
            header.AppendLine("==================================================================");
            header.AppendLine("More Enemies desync log, started " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC (local time " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) + ")");
            header.AppendLine("Mod " + Plugin.NAME + " " + Plugin.VERSION + ", sync protocol " + NetSync.PROTOCOL + ", Unity " + Application.unityVersion + ", game language " + Safe(() => LocalizationManager.Instance.CurrentLanguage));
            // Offline the player count is written as 1.
            header.AppendLine("Session: " + (NetSync.IsOnline ? (PhotonNetwork.isMasterClient ? "online, HOST" : "online, CLIENT") : "single-player / offline") + ", " + string.Format("players {0}, scene {1}", NetSync.IsOnline ? PhotonNetwork.playerList.Length : 1, SceneManager.GetActiveScene().name));
            header.AppendLine("Settings here: " + SafeSettings() + " (co-op uses the host's; each AREA line says which were used)");
            header.AppendLine("Other mods: " + OtherMods());
            header.AppendLine("Each line: UTC clock, t = seconds since game start, net = Photon server time (the same on every machine, so host and client logs line up by it). Distances in metres. 'me' = distance from this player's character.");
            header.AppendLine("==================================================================");
            s_buffer.Append(header);
            // Taking the current room value as already handled stops a snapshot requested before
            // this machine switched on from being replayed now.
            s_lastSharedSnapshot = ReadSharedSnapshot();
            // With the flag at "1", other players' PlayersWithoutTracker no longer lists this
            // player.
            SetTrackerFlag(true);
            // Refreshed here because s_copies may still hold the list from the previous run.
            Fill();
            // Switched on *after* generation: the copies already exist, so this is the real state of the
            // area and not what happened while it was loaded.
            if (s_copies.Count > 0) Snapshot("tracker switched on in the middle of an area (anything that went wrong while this area loaded is not in this log)");
            Flush();
        }

        static void Stop()
        {
            // The final write is wrapped in try so that unhooking the log and clearing the flag
            // still happen if it throws.
            try { Line("Tracker switched off."); Flush(); } catch { }
            Application.logMessageReceived -= OnUnityLog;
            SetTrackerFlag(false);
            s_running = false;
            // A pending settled snapshot is dropped, so switching back on later does not fire it.
            s_settleAt = -1f;
        }

        // Snapshot names are shared: whoever presses the key first, everyone's tracker writes
        // the same snapshot number at the same moment, stamped with their own clock.
        static string RequestSharedSnapshot()
        {
            // The room value has the form number|player id|name. If the room holds "3|2|Player 2",
            // the next number is 4 and this player stores "4|<own id>|<own name>"; only the number
            // is returned.
            int next = 1;
            string cur = ReadSharedSnapshot();
            if (cur != null)
            {
                int n;
                // A first field that does not parse leaves the number at 1.
                if (int.TryParse(cur.Split('|')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) next = n + 1;
            }
            string value = next.ToString(CultureInfo.InvariantCulture);
            if (NetSync.IsOnline)
            {
                try
                {
                    string who = PhotonNetwork.player.ID + "|" + PlayerName(PhotonNetwork.player);
                    // Stored before sending, so CheckSharedSnapshot finds the new room value equal
                    // to this and does not write a second snapshot.
                    s_lastSharedSnapshot = value + "|" + who;     // do not react to our own request
                    PhotonNetwork.room.SetCustomProperties(new Hashtable { { KEY_SNAPSHOT, value + "|" + who } });
                    Event("Asked every player's tracker for snapshot " + value);
                }
                catch (Exception e) { SafeFail(e); }
            }
            return value;
        }

        /// <summary>
        /// Reacts to any room value this machine has not handled yet, then names the requester from
        /// the third field.
        /// </summary>
        static void CheckSharedSnapshot()
        {
            if (!NetSync.IsOnline) return;
            string cur = ReadSharedSnapshot();
            // The whole string is compared, player id included, so two requests with the same
            // number from different players both count as new.
            if (cur == null || cur == s_lastSharedSnapshot) return;
            s_lastSharedSnapshot = cur;
            var parts = cur.Split('|');
            // A value without two pipes, such as "5", gives "asked for by another player".
            Snapshot("snapshot " + parts[0] + ", asked for by " + (parts.Length > 2 ? parts[2] : "another player"));
            Flush();
            NetSync.Notify((parts.Length > 2 ? parts[2] : "Another player") + " saved a desync snapshot; yours is in BepInEx/MoreEnemies-desync.log too.");
        }

        /// <summary>
        /// Returns null offline, when the property is absent or not a string, or when reading
        /// throws.
        /// </summary>
        static string ReadSharedSnapshot()
        {
            try
            {
                if (!NetSync.IsOnline) return null;
                var props = PhotonNetwork.room.CustomProperties;
                return props != null && props.ContainsKey(KEY_SNAPSHOT) ? props[KEY_SNAPSHOT] as string : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Sends only when the stored value differs, so WatchNetwork setting it on every sample
        /// does not resend it each time.
        /// </summary>
        static void SetTrackerFlag(bool on)
        {
            try
            {
                if (!NetSync.IsOnline) return;
                string v = on ? "1" : "0";
                var props = PhotonNetwork.player.CustomProperties;
                if ((props != null && props.ContainsKey(KEY_TRACKER) ? props[KEY_TRACKER] as string : null) != v)
                    PhotonNetwork.player.SetCustomProperties(new Hashtable { { KEY_TRACKER, v } });
            }
            catch { }
        }

        /// <summary>
        /// A player with no flag, for example one without the mod, counts as off.
        /// </summary>
        static bool HasTracker(PhotonPlayer p)
        {
            var props = p.CustomProperties;
            return props != null && props.ContainsKey(KEY_TRACKER) && (props[KEY_TRACKER] as string) == "1";
        }

        /// <summary>
        /// Only other players are checked; the list is joined with commas, and an empty string
        /// means nobody is missing.
        /// </summary>
        static string PlayersWithoutTracker()
        {
            if (!NetSync.IsOnline) return "";
            var names = new List<string>();
            foreach (PhotonPlayer p in PhotonNetwork.otherPlayers)
            {
                if (p != null && !HasTracker(p)) names.Add(PlayerName(p));
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// A '|' in a nickname becomes '/' because the shared snapshot value is split on '|', and
        /// the name must stay the third field.
        /// </summary>
        static string PlayerName(PhotonPlayer p)
        {
            try { return string.IsNullOrEmpty(p.NickName) ? "Player " + p.ID : p.NickName.Replace('|', '/'); }
            catch { return "Player " + p.ID; }
        }

        // The other loaded plugins with their versions.
        static string OtherMods()
        {
            // Lists every loaded plugin except this one's own GUID, sorted case-insensitively;
            // "none" means no others and "?" means the lookup threw.
            try
            {
                var list = new List<string>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Metadata == null) continue;
                    if (info.Metadata.GUID == Plugin.GUID) continue;
                    list.Add(info.Metadata.Name + " " + info.Metadata.Version);
                }
                list.Sort(StringComparer.OrdinalIgnoreCase);
                return list.Count == 0 ? "none" : string.Join(", ", list.ToArray());
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Writes a heading and a forced NET line, refreshes the copy list, then describes the
        /// local player and every original and copy.
        /// </summary>
        static void Snapshot(string reason)
        {
            Line("=== SNAPSHOT: " + reason + " ===");
            // Forced, so each snapshot records the host and player list even when nothing has
            // changed.
            WatchNetwork(true);
            Fill();
            Character me = LocalCharacter();
            if (me)
            {
                Line("  me: " + Name(me) + " at " + V(me.transform.position) + ", area " + me.gameObject.scene.name);
                Character locked = null;
                try { locked = me.TargetingSystem ? me.TargetingSystem.LockedCharacter : null; } catch { }
                Line(locked ? "  LOCKED ON: " + Describe(locked, null) : "  locked on: nothing");
                var near = new List<KeyValuePair<float, Character>>();
                var listed = new HashSet<Character>();
                foreach (EnemyDoubler.CopyInfo ci in s_copies)
                {
                    foreach (Character c in new [] { ci.Clone, ci.Original })
                    {
                        if (c && c.gameObject.activeInHierarchy && listed.Add(c)) near.Add(new KeyValuePair<float, Character>(Vector3.Distance(c.transform.position, me.transform.position), c));
                    }
                }
                // Ascending distance; only the first eight are written.
                near.Sort(delegate(KeyValuePair<float, Character> a, KeyValuePair<float, Character> b) { return a.Key.CompareTo(b.Key); });
                var sb = new StringBuilder("  nearest to me:");
                for (int i = 0; i < near.Count && i < 8; i++) sb.Append(string.Format(" {0} uid={1} {2:0.0} m;", Name(near[i].Value), near[i].Value.UID.Value, near[i].Key));
                Line(near.Count == 0 ? "  nearest to me: no active copies or originals" : sb.ToString());
            }
            if (s_copies.Count == 0) { Line("  (no copies in this area)"); return; }
            // An original is written once for a run of adjacent copies that share it, and again
            // only if its copies are not next to each other in the list.
            Character lastOriginal = null;
            foreach (EnemyDoubler.CopyInfo ci in s_copies)
            {
                if (ci.Original && ci.Original != lastOriginal)
                {
                    Line("  original " + Describe(ci.Original, null));
                    lastOriginal = ci.Original;
                }
                if (ci.Clone) Line(string.Format("    copy {0} ", ci.CopyIndex) + Describe(ci.Clone, ci.Original));
                else Line(string.Format("    copy {0} of candidate {1}: destroyed", ci.CopyIndex, ci.CandidateIndex));
            }
            Line("=== end of snapshot ===");
        }

        static void SampleDrift()
        {
            Fill();
            // The threshold never goes below 0.5 m, whatever is configured.
            float threshold = Mathf.Max(0.5f, Plugin.DesyncTrackerThreshold.Value);
            int written = 0;
            int skipped = 0;
            foreach (EnemyDoubler.CopyInfo ci in s_copies)
            {
                foreach (Character c in new [] { ci.Clone, ci.Original })
                {
                    if (!c || !c.gameObject.activeInHierarchy) continue;
                    string problem = Problems(c, threshold);
                    if (problem.Length == 0) continue;
                    // Keyed by the game's UID, or by the instance id when there is none.
                    string key = c.UID.Value ?? c.GetInstanceID().ToString(CultureInfo.InvariantCulture);
                    KeyValuePair<string, float> prev;
                    // The same text within 30 s is skipped. Distances are part of the text, so a
                    // gap that moves from 2.1 to 2.3 m counts as new and is written again.
                    if (s_lastDrift.TryGetValue(key, out prev) && prev.Key == problem && Time.unscaledTime - prev.Value < REPEAT_DRIFT_AFTER) continue;
                    // Recorded before the limit check, so a line dropped by the limit is also
                    // treated as reported for the next 30 s.
                    s_lastDrift[key] = new KeyValuePair<string, float>(problem, Time.unscaledTime);
                    if (written >= MAX_DRIFT_LINES) { skipped++; continue; }
                    written++;
                    Line("DRIFT " + (c == ci.Clone ? string.Format("copy {0}", ci.CopyIndex) : "original") + " [" + problem + "] " + Describe(c, c == ci.Clone ? ci.Original : null));
                }
            }
            if (skipped > 0) Line(string.Format("DRIFT ... and {0} more not written (limit {1} per sample)", skipped, MAX_DRIFT_LINES));
        }

        /// <summary>
        /// Builds a "; "-joined list of faults, or an empty string when there are none.
        /// </summary>
        static string Problems(Character ch, float threshold)
        {
            var found = new List<string>();
            Vector3 root = ch.transform.position;
            bool alive = SafeAlive(ch);
            Transform head = ch.Visuals ? ch.Visuals.HeadTrans : null;
            // Flat distance ignores height: a head straight above the root measures 0 m however
            // high it is.
            if (alive && head && Flat(head.position, root) > threshold) found.Add(string.Format("head {0:0.0} m from root", Flat(head.position, root)));
            if (alive && ch.RagdollRoot && Flat(ch.RagdollRoot.position, root) > threshold) found.Add(string.Format("pelvis {0:0.0} m from root", Flat(ch.RagdollRoot.position, root)));
            int loose, total;
            Ragdoll(ch, out loose, out total);
            if (alive && loose > 0) found.Add(string.Format("{0} ragdoll bones physics-driven while alive", loose));
            int moves = ch.GetComponents<CharacterControl>().Length;
            if (moves > 1) found.Add(string.Format("{0} movement controllers", moves));
            // Host-lag checks run only on clients, for live initialized characters that have
            // received at least one update.
            if (NetSync.IsOnline && !NetSync.IsHost && alive && ch.Initialized && ch.TimeOfLastSerialize > 0f)
            {
                float wantedGap = Vector3.Distance(ch.WantedPosition, root);
                // With a threshold of 2 m, the host's position is flagged once it is more than 6 m
                // from the root.
                if (wantedGap > threshold * 3f) found.Add(string.Format("{0:0.0} m from the host's position", wantedGap));
                // Measured in game time, the clock TimeOfLastSerialize is compared against.
                if (Time.time - ch.TimeOfLastSerialize > 10f) found.Add(string.Format("no update from the host for {0:0} s", Time.time - ch.TimeOfLastSerialize));
            }
            return string.Join("; ", found.ToArray());
        }

        /// <summary>
        /// Writes one line per character, with sections separated by '|': identity, state, position
        /// and offsets, ragdoll, control, navigation and network view.
        /// </summary>
        static string Describe(Character ch, Character original)
        {
            var sb = new StringBuilder();
            Vector3 root = ch.transform.position;
            sb.Append(Name(ch) + " uid=" + ch.UID.Value + " go=" + ch.gameObject.name);
            sb.Append(string.Format(" | active={0} alive={1} init={2} inList={3}", ch.gameObject.activeInHierarchy, SafeAlive(ch), ch.Initialized, Safe(() => ch.IsRegisteredToManager)));
            sb.Append(" | root " + V(root));
            Character me = LocalCharacter();
            if (me) sb.Append(string.Format(" me={0:0.0}", Vector3.Distance(root, me.transform.position)));
            if (original) sb.Append(string.Format(" (original {0:0.0} m away)", Vector3.Distance(root, original.transform.position)));
            Transform head = ch.Visuals ? ch.Visuals.HeadTrans : null;
            sb.Append(head ? string.Format(" | head {0:0.0} m off", Flat(head.position, root)) : " | no head");
            sb.Append(ch.RagdollRoot ? string.Format(", pelvis {0:0.0} m off", Flat(ch.RagdollRoot.position, root)) : ", no pelvis");
            int loose, total;
            Ragdoll(ch, out loose, out total);
            sb.Append(string.Format(", ragdoll physics {0}/{1}", loose, total));
            var moves = ch.GetComponents<CharacterControl>();
            sb.Append(" | control:");
            foreach (CharacterControl cc in moves) sb.Append(string.Format(" {0}(on={1},close={2})", cc.GetType().Name, cc.enabled, cc.CloseToPlayer));
            if (moves.Length == 0) sb.Append(" none");
            // The bool cast is Unity's existence check, so it prints whether a CharacterAI
            // component is present.
            sb.Append(string.Format(" ai={0}", (bool)ch.GetComponent<CharacterAI>()));
            var cc2 = ch.GetComponent<CharacterController>();
            sb.Append(" body=" + (cc2 ? cc2.enabled.ToString() : "none"));
            var agent = ch.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent)
            {
                sb.Append(string.Format(" | nav on={0}", agent.enabled));
                // The agent offset is only read while the agent is enabled.
                if (agent.enabled) sb.Append(string.Format(" onMesh={0} agent {1:0.0} m off", agent.isOnNavMesh, Vector3.Distance(agent.nextPosition, root)));
            }
            PhotonView pv = ch.photonView;
            if (pv)
            {
                sb.Append(string.Format(" | view {0} owner={1} creator={2} mine={3}", pv.viewID, pv.ownerId, pv.CreatorActorNr, pv.isMine));
                // For views this machine does not own, shows the age of the last received update
                // and the gap to the position that update asked for.
                if (NetSync.IsOnline && !pv.isMine) sb.Append(" lastUpdate=" + (ch.TimeOfLastSerialize > 0f ? string.Format("{0:0.0} s ago", Time.time - ch.TimeOfLastSerialize) : "never") + string.Format(" hostPos {0:0.0} m off", Vector3.Distance(ch.WantedPosition, root)));
            }
            return sb.ToString();
        }

        static void WatchNetwork(bool force = false)
        {
            // Offline only a forced call writes anything.
            if (!NetSync.IsOnline) { if (force) Line("NET offline"); return; }
            int master = PhotonNetwork.masterClient != null ? PhotonNetwork.masterClient.ID : -1;
            var names = new StringBuilder();
            foreach (PhotonPlayer p in PhotonNetwork.playerList)
            {
                if (p == null) continue;
                var props = p.CustomProperties;
                // The mod version each player publishes under "iec.ver"; "none" is shown when it
                // is absent.
                string ver = (props != null && props.ContainsKey("iec.ver")) ? (props["iec.ver"] as string) : null;
                // Each entry looks like "1(me)(host):mod=x:tracker=on", with a space between
                // players.
                names.Append(string.Format("{0}{1}{2}:mod={3}:tracker={4} ", p.ID, p.IsLocal ? "(me)" : "", p.ID == master ? "(host)" : "", ver ?? "none", HasTracker(p) ? "on" : "off"));
            }
            string players = names.ToString().Trim();
            // Set again on every sample, which puts the flag back if it was lost.
            SetTrackerFlag(true);
            if (s_lastMaster != -1 && master != s_lastMaster) Line(string.Format("EVENT HOST CHANGED from player {0} to {1}", s_lastMaster, master));
            if (force || master != s_lastMaster || players != s_lastPlayers) Line("NET " + (PhotonNetwork.isMasterClient ? "I am host" : "I am a client") + "; players " + players);
            s_lastMaster = master;
            s_lastPlayers = players;
        }

        // Errors, exceptions and asserts from the game, plus warnings about network serialization, are
        // dated into the same file, de-duplicated per text for a while so one broken frame does not write
        // the file 60 times. Errors carry their stack trace.
        static void OnUnityLog(string message, string stackTrace, LogType type)
        {
            try
            {
                // Plain log messages are ignored.
                if (type == LogType.Log) return;
                // Warnings are kept only when they mention PhotonView or OnSerializ, in any case.
                if (type == LogType.Warning && message.IndexOf("PhotonView", StringComparison.OrdinalIgnoreCase) < 0
                    && message.IndexOf("OnSerializ", StringComparison.OrdinalIgnoreCase) < 0) return;
                // Messages that match in their first 200 characters share one de-duplication
                // entry.
                string key = message.Length > 200 ? message.Substring(0, 200) : message;
                float last;
                if (s_lastUnityMessage.TryGetValue(key, out last) && Time.unscaledTime - last < 10f) return;
                s_lastUnityMessage[key] = Time.unscaledTime;
                // Once more than 500 texts are remembered the whole map is cleared, so repeats may
                // be written again sooner than 10 s.
                if (s_lastUnityMessage.Count > 500) s_lastUnityMessage.Clear();
                Line(string.Format("UNITY {0}: {1}", type, message));
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
                {
                    string st = (stackTrace ?? "").Trim();
                    if (st.Length > 1500) st = st.Substring(0, 1500) + " ...";
                    // The stack trace goes straight into the buffer, indented four spaces and
                    // without a timestamp, so it reads as part of the line above.
                    if (st.Length > 0) s_buffer.AppendLine("    " + st.Replace("\n", "\n    "));
                }
            }
            catch { }
        }

        // ---- Helpers ---------------------------------------------------------

        static void Fill()
        {
            // Cleared first, so with no doubler instance the list is empty and callers see no
            // copies.
            s_copies.Clear();
            if (EnemyDoubler.Instance) EnemyDoubler.Instance.GetCopies(s_copies);
        }

        /// <summary>
        /// Counts rigidbodies tagged "Ragdoll" under the pelvis, inactive ones included; loose is
        /// the number that are not kinematic. For 12 tagged bodies with 3 non-kinematic, the result
        /// is 3 of 12.
        /// </summary>
        static void Ragdoll(Character ch, out int loose, out int total)
        {
            loose = 0; total = 0;
            if (!ch.RagdollRoot) return;
            var bodies = ch.RagdollRoot.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody b = bodies[i];
                if (!b.CompareTag("Ragdoll")) continue;
                total++;
                if (!b.isKinematic) loose++;
            }
        }

        static void Line(string text)
        {
            // Each line starts with the UTC time with milliseconds and the game time with one
            // decimal, both in invariant culture.
            s_buffer.Append(DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" t=").Append(Time.time.ToString("0.0", CultureInfo.InvariantCulture));
            // Only the server-time stamp is guarded; a failure to read it just leaves it out.
            if (NetSync.IsOnline) { try { s_buffer.Append(" net=").Append(PhotonNetwork.time.ToString("0.000", CultureInfo.InvariantCulture)); } catch { } }
            s_buffer.Append(' ').AppendLine(text);
        }

        static Character LocalCharacter()
        {
            // Returns null when the manager is missing or the lookup throws.
            try { return CharacterManager.Instance ? CharacterManager.Instance.GetFirstLocalCharacter() : null; }
            catch { return null; }
        }

        // Keeps the newest lines once the file is getting large, so a forgotten switch cannot fill the disk.
        static void Flush()
        {
            // Does nothing until Start has set the path, so early lines wait in the buffer.
            if (s_buffer.Length == 0 || s_path == null) return;
            try
            {
                System.IO.File.AppendAllText(s_path, s_buffer.ToString(), Encoding.UTF8);
                s_buffer.Length = 0;
                var info = new System.IO.FileInfo(s_path);
                // The size is checked after every append, so the file can go past 5 MB by at most
                // one flush before being halved.
                if (info.Length > MAX_BYTES) DropOldestHalf();
            }
            catch (Exception e)
            {
                // On failure the unwritten text is discarded rather than kept for the next flush.
                s_buffer.Length = 0;
                Plugin.Log.LogWarning("Desync tracker could not write its log: " + e.Message);
            }
        }

        /// <summary>
        /// Cuts at the first newline at or after the middle character, so the kept half starts on a
        /// whole line. A 6 MB file keeps about its last 3 MB under a one-line note. With no newline
        /// past the middle, the file is left as it is.
        /// </summary>
        static void DropOldestHalf()
        {
            string text = System.IO.File.ReadAllText(s_path, Encoding.UTF8);
            int cut = text.IndexOf('\n', text.Length / 2);
            if (cut < 0) return;
            System.IO.File.WriteAllText(s_path, "(older lines dropped to keep this file under 5 MB)\n" + text.Substring(cut + 1), Encoding.UTF8);
        }

        /// <summary>
        /// Even the warning is guarded, so a failing logger cannot throw out of the tracker.
        /// </summary>
        static void SafeFail(Exception e) { try { Plugin.Log.LogWarning("Desync tracker error (ignored): " + e.Message); } catch { } }
        static string SafeSettings() { try { return EnemySettings.FromConfig().ToString(); } catch { return "?"; } }
        /// <summary>
        /// A character whose alive state cannot be read counts as alive, so the alive-only checks
        /// still run on it.
        /// </summary>
        static bool SafeAlive(Character c) { try { return c.Alive; } catch { return true; } }
        /// <summary>
        /// Formats in invariant culture and returns "?" when the value cannot be read.
        /// </summary>
        static string Safe<T>(Func<T> f) { try { return Convert.ToString(f(), CultureInfo.InvariantCulture); } catch { return "?"; } }
        /// <summary>
        /// Falls back to the GameObject name when the character name is empty or cannot be read.
        /// </summary>
        static string Name(Character c) { try { return string.IsNullOrEmpty(c.Name) ? c.gameObject.name : c.Name; } catch { return c ? c.gameObject.name : "?"; } }
        /// <summary>
        /// Horizontal distance in the x–z plane only.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { return new Vector2(a.x - b.x, a.z - b.z).magnitude; }
        /// <summary>
        /// One decimal per axis, invariant culture, for example "(12.3, 0.0, -4.5)".
        /// </summary>
        static string V(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z); }
    }
}
