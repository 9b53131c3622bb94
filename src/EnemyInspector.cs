/*
 * Writes diagnostic log entries for enemies whose names match the inspect setting. Wants decides
 * whether an enemy is of interest, Report logs one detailed entry about it, and Track registers
 * the original with its copies. Tick, called repeatedly, then logs a compact snapshot line each
 * time one of their sampled values changes. The tracked list is shared static state: ClearTracking
 * empties it, and Tick drops entries whose character has been destroyed. Reflection does most of
 * the reading, and each reflective step is guarded so a failed read thins the output instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IncreasedEnemyCount
{
    /// <summary>
    /// Diagnostic trap. Enemies that spawn but do nothing are completely
    /// invisible to the mod, so list the names that get copied here and,
    /// for each copy, everything that references it, plus its condition
    /// values sampled once a second. What changes things is in the log.
    /// </summary>
    internal static class EnemyInspector
    {
        /// <summary>
        /// Every tracked character with the snapshot it last logged; Track appends to it and Tick
        /// prunes it.
        /// </summary>
        private static readonly List<Tracked> s_tracked = new List<Tracked>();
        /// <summary>
        /// Unscaled time before which Tick does nothing, which limits sampling to about once a
        /// second.
        /// </summary>
        private static float s_nextTick;
        /// <summary>
        /// DeclaredOnly makes GetFields return only the fields each type declares itself, so
        /// FindReferences walks the base chain explicitly and reads each field once.
        /// </summary>
        private const BindingFlags FIELDS = BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private class Tracked
        {
            public string Label;
            public Character Character;
            /// <summary>
            /// Last snapshot logged; it stays null until the first Tick, so every newly tracked
            /// character is logged once straight away.
            /// </summary>
            public string Last;
        }

        /// <summary>
        /// Comma-separated, case-insensitive substring filters; it matches when any filter is
        /// contained in either the given name or the game object's name. For example the spec
        /// "wolf, ,Boss" skips the blank entry and matches a name "Alpha Wolf" or an object named
        /// "BossArena(Clone)". c must not be null, because its game object is read.
        /// </summary>
        public static bool Wants(Character c, string name)
        {
            string spec = Plugin.InspectEnemies.Value;
            // An empty or missing spec turns inspection off.
            if (string.IsNullOrEmpty(spec)) return false;
            foreach (string raw in spec.Split(','))
            {
                string f = raw.Trim();
                if (f.Length == 0) continue;
                // A null name is treated as empty, so only the object name can match.
                if ((name ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                    || c.gameObject.name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public static void ClearTracking()
        {
            s_tracked.Clear();
        }

        /// <summary>
        /// Builds the whole report in one buffer and logs it as a single entry, so it is not
        /// interleaved with other log output. Any exception ends the report with a warning only.
        /// </summary>
        public static void Report(Scene scene, Character c, string name)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("===== INSPECT [" + scene.name + "] " + name + " =====");
                sb.AppendLine(string.Format("  path: {0} | activeSelf {1} | activeInHierarchy {2}",
                    PathOf(c.transform), c.gameObject.activeSelf, c.gameObject.activeInHierarchy));
                sb.AppendLine(string.Format("  faction {0} | UID {1}", c.Faction, c.UID.Value));

                TargetingSystem ts = c.GetComponent<TargetingSystem>();
                if (ts != null)
                    sb.AppendLine(string.Format("  targeting: StartAlliedFactions [{0}] AlliedToSameFaction {1}",
                        Join(ts.StartAlliedFactions), ts.AlliedToSameFaction));

                CharacterAI ai = c.GetComponent<CharacterAI>();
                if (ai != null)
                {
                    // The quest-event gate is read by reflection, first from a field on the held
                    // object and then from an EventUID property; it prints empty when neither
                    // exists.
                    object aq = AccessField(ai, "m_aiActiveOnQuestEvent");
                    object activeOnEvent = aq == null ? null
                        : (AccessField(aq, "m_eventUID")
                           ?? aq.GetType().GetProperty("EventUID")?.GetValue(aq, null));
                    sb.AppendLine(string.Format(
                        "  AI: enabled {0} | AIStatesPrefab {1} | active-on-quest-event '{2}'",
                        ai.enabled, ai.AIStatesPrefab ? ai.AIStatesPrefab.name : "none", activeOnEvent));
                    // Includes inactive children, so states whose objects are switched off are
                    // listed too.
                    foreach (AIState s in c.GetComponentsInChildren<AIState>(true))
                        sb.AppendLine(string.Format("    state {0} '{1}' active {2}",
                            s.GetType().Name, s.name, s.gameObject.activeSelf));
                }

                sb.AppendLine("  components (type x count):");
                // The Where drops null or destroyed entries, which would otherwise throw in
                // GetType; the groups are sorted by type name.
                foreach (var grp in c.GetComponentsInChildren<Component>(true)
                             .Where(x => x).GroupBy(x => x.GetType().Name).OrderBy(g => g.Key))
                    sb.AppendLine(string.Format("    {0} x{1}", grp.Key, grp.Count()));

                sb.AppendLine("  referenced by (outside its own object):");
                int n = 0;
                foreach (string r in FindReferences(scene, c.transform))
                {
                    sb.AppendLine("    " + r);
                    // References are capped at 60 lines; because FindReferences yields lazily,
                    // breaking here also stops the scene scan.
                    if (++n >= 60) { sb.AppendLine("    ..."); break; }
                }
                if (n == 0) sb.AppendLine("    (nothing found)");

                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("Inspect failed for {0}: {1}", name, ex));
            }
        }

        /// <summary>
        /// The original is labelled separately and copies are numbered from 1 in enumeration order,
        /// e.g. "Wolf (original)", "Wolf (copy 1)", "Wolf (copy 2)".
        /// </summary>
        public static void Track(Character original, string name, IEnumerable<Character> clones)
        {
            s_tracked.Add(new Tracked { Label = name + " (original)", Character = original });
            int i = 1;
            foreach (Character c in clones)
                s_tracked.Add(new Tracked { Label = name + " (copy " + (i++) + ")", Character = c });
        }

        /// <summary>Once a second: sample the behaviour inputs of every copy and log what changed.</summary>
        public static void Tick()
        {
            if (s_tracked.Count == 0) return;
            // Unscaled time keeps the one-second interval even when the game's time scale is
            // slowed or paused.
            if (Time.unscaledTime < s_nextTick) return;
            s_nextTick = Time.unscaledTime + 1f;

            // Walks backwards so RemoveAt does not shift an entry that has not been visited yet.
            for (int i = s_tracked.Count - 1; i >= 0; i--)
            {
                Tracked t = s_tracked[i];
                // Unity's bool conversion is false once the character has been destroyed, which is
                // how dead or unloaded entries leave the list.
                if (!t.Character) { s_tracked.RemoveAt(i); continue; }
                string snap = Snapshot(t.Character);
                // Only changes are logged, so an idle enemy produces one line and then nothing
                // more.
                if (snap != t.Last)
                {
                    Plugin.Log.LogInfo("[inspect] " + t.Label + ": " + snap);
                    t.Last = snap;
                }
            }
        }

        private static string Snapshot(Character c)
        {
            var parts = new List<string>();
            // Each value is read inside its own try, so one failing getter shows as "key=?" while
            // the rest of the line still appears. The lambdas run immediately, not later.
            Action<string, Func<object>> add = delegate(string k, Func<object> f)
            {
                try { parts.Add(k + "=" + f()); } catch { parts.Add(k + "=?"); }
            };
            add("active", () => c.gameObject.activeInHierarchy);
            add("alive", () => c.Alive);
            add("faction", () => c.Faction);
            add("inCombat", () => c.InCombat);
            CharacterAI ai = c.GetComponent<CharacterAI>();
            add("ai", () => ai ? (ai.enabled ? "on" : "off") : "none");
            add("aiRoot", () => ai && ai.AIStatesRoot ? (ai.AIStatesRoot.gameObject.activeSelf ? "on" : "off") : "-");
            add("state", () => ai ? ai.CurrentAiState.name : "-");
            add("closeToPlayer", () => ai ? ai.CloseToPlayer : (object)"-");
            // ts is captured by the lambdas below; without a targeting system, targets prints "-"
            // and locked prints "none".
            TargetingSystem ts = c.TargetingSystem;
            add("targets", () => ts ? Join(ts.TargetableFactions) : "-");
            add("locked", () => ts && ts.LockedCharacter ? ts.LockedCharacter.Name : "none");
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Scans every MonoBehaviour in the scene, inactive ones included, for fields that point at
        /// the target or anything under it. It yields one line per component, listing the matching
        /// field names. Components inside the target's own hierarchy are skipped so the enemy does
        /// not report itself.
        /// </summary>
        private static IEnumerable<string> FindReferences(Scene scene, Transform target)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!mb || mb.transform.IsChildOf(target)) continue;
                    var found = new List<string>();

                    // Blackboard components hold their real data in dictionaries
                    // that the generic walk cannot see into.
                    if (mb.GetType().Name.Contains("Blackboard"))
                    {
                        try
                        {
                            // Looked up by name: a "variables" property that holds an IDictionary
                            // whose values each have a "value" property. Any other shape is
                            // skipped without output.
                            PropertyInfo pv = mb.GetType().GetProperty("variables");
                            var dict = pv == null ? null : pv.GetValue(mb, null) as IDictionary;
                            if (dict != null)
                            {
                                foreach (DictionaryEntry kv in dict)
                                {
                                    object val = kv.Value == null ? null
                                        : kv.Value.GetType().GetProperty("value")?.GetValue(kv.Value, null);
                                    if (Points(val, target)) found.Add("blackboard var '" + kv.Key + "'");
                                }
                            }
                        }
                        catch { }
                    }

                    // Stops before MonoBehaviour so only the component's own class chain is read,
                    // not Unity's base class internals.
                    for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(FIELDS))
                        {
                            object val;
                            try { val = f.GetValue(mb); }
                            catch { continue; }
                            if (val == null) continue;
                            // A direct hit is recorded, and the collection check is skipped for
                            // that field.
                            if (Points(val, target)) { found.Add(f.Name); continue; }
                            // Strings are excluded because they enumerate as characters and can
                            // never hold a reference.
                            if (val is IEnumerable e && !(val is string))
                            {
                                int m = 0;
                                try
                                {
                                    // Only the first 300 items are examined, and the field is
                                    // listed once as "name[]" at the first match. Errors while
                                    // enumerating are swallowed.
                                    foreach (object item in e)
                                        if (++m > 300)
                                            break;
                                        else if (Points(item, target))
                                        {
                                            found.Add(f.Name + "[]");
                                            break;
                                        }
                                }
                                catch { }
                            }
                        }

                    if (found.Count > 0)
                        yield return mb.GetType().Name + " on '" + PathOf(mb.transform)
                            + "' -> " + string.Join(", ", found.ToArray());
                }
        }

        /// <summary>
        /// True when the value is a GameObject or Component at or beneath the target; IsChildOf
        /// also counts the target itself. Any other type, or a destroyed object, gives false.
        /// </summary>
        private static bool Points(object val, Transform target)
        {
            try
            {
                GameObject go = val as GameObject;
                if (go != null) return go && go.transform.IsChildOf(target);
                Component co = val as Component;
                if (co != null) return co && co.transform.IsChildOf(target);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Searches up the base types because asking the derived type does not return a private
        /// field declared on a base class. Returns null both when the field is missing and when it
        /// holds null.
        /// </summary>
        private static object AccessField(object obj, string name)
        {
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(obj);
            }
            return null;
        }

        private static string Join(Character.Factions[] fs)
        {
            // A null array prints as an empty string, so the report shows [] rather than failing.
            return fs == null ? "" : string.Join(",", fs.Select(f => f.ToString()).ToArray());
        }

        /// <summary>
        /// Builds a root-first, slash-separated path such as "Enemies/Camp/Wolf", stopping when the
        /// parent is null.
        /// </summary>
        private static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }
    }
}
