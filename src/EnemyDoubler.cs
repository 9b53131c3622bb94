/*
 * Multiplies hostile AI enemies when an area loads. ProcessScene gathers candidate characters and
 * takes copy counts from the settings NetSync resolves for the scene. It instantiates each copy
 * under an inactive holder and gives it derived UIDs and PhotonView ids from a block of owner
 * numbers computed from the scene, so every machine arrives at the same ids. Each copy is tracked
 * in a CloneRecord held in m_records and, when it has a UID, also in m_recordsByCloneUID; records
 * are added to and removed from both together. Update drives the later work: once a second it
 * ticks NetSync and, on a client, trims copies the host didn't make, and at most four times a
 * second it mirrors each original's switching on and off onto its copies. OnFactionChanged and
 * ApplySavesToClones use the same records to hide or restore copies when an original turns
 * peaceful or hostile, and to give copies their original's saved death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace IncreasedEnemyCount
{
    /// <summary>
    /// Adds enemies by making real copies of hostile characters in each loaded area, placed a little apart
    /// from the original. Every copy is a network object, so its PhotonView ids are handed out the same way
    /// on every machine, and the host's settings decide how many copies each enemy gets.
    /// </summary>
    public class EnemyDoubler : MonoBehaviour
    {
        internal static EnemyDoubler Instance;

        /// <summary>Appended, with the copy's number, to the names and UIDs of every copy.</summary>
        private const string CLONE_SUFFIX = "_x";

        /// <summary>The first Photon owner id used for copies. Each area gets its own block of owners.</summary>
        private const int COPY_OWNER_BASE = 2000000;
        /// <summary>
        /// Size of each area's owner block: FirstCopyOwnerFor steps the start by this much per
        /// block, and ViewIDAllocator gives up after this many owners, so one area can hand out at
        /// most 1000 × (MAX_VIEW_IDS − 1) ids.
        /// </summary>
        private const int OWNERS_PER_AREA = 1000;
        /// <summary>
        /// How many blocks there are. The scene key is reduced modulo this, so build indices 5 and
        /// 105 both start at owner 2,005,000, and the highest owner any area can reach is 2,000,000
        /// + 99 × 1000 + 999 = 2,099,999.
        /// </summary>
        private const int AREA_BLOCKS = 100;

        /// <summary>What this machine decided about the scene we're standing in now, so that when the host's
        /// copy list arrives it can be compared with ours.</summary>
        private SceneState m_currentScene;

        /// <summary>
        /// Every copy created and not yet purged, in creation order and across all scenes;
        /// ReconcileWithHost filters it by SceneName and MirrorActivation walks it by index.
        /// </summary>
        private readonly List<CloneRecord> m_records = new List<CloneRecord>();
        /// <summary>
        /// The same records keyed by copy UID, holding only copies that have a UID; IsCandidate
        /// uses it so a known copy isn't copied again, and each removal from m_records also removes
        /// the key here.
        /// </summary>
        private readonly Dictionary<string, CloneRecord> m_recordsByCloneUID = new Dictionary<string, CloneRecord>();
        /// <summary>
        /// Unscaled time before which MirrorActivation returns early, which limits it to at most
        /// four passes per second.
        /// </summary>
        private float m_nextMirrorCheck;
        /// <summary>
        /// Unscaled time of the next network tick in Update, moved one second ahead each time it
        /// fires.
        /// </summary>
        private float m_nextNetTick;

        // Resolved by reflection; copy-ID collision detection just doesn't run when these don't exist.
        private static readonly FieldInfo f_networkingPeer
            = AccessTools.Field(typeof(PhotonNetwork), "networkingPeer");
        /// <summary>
        /// Looked up on the declared type of the peer field, and left null when the peer field
        /// itself wasn't found; GetLivePhotonViews then returns null.
        /// </summary>
        private static readonly FieldInfo f_photonViewList
            = f_networkingPeer == null ? null : AccessTools.Field(f_networkingPeer.FieldType, "photonViewList");

        // The AI's snapshot of its state hierarchy; the copy's matching states are switched on from these.
        private static readonly FieldInfo f_aiStates = AccessTools.Field(typeof(CharacterAI), "m_aiStates");
        /// <summary>
        /// The AIRoot whose counterpart RestoreAIStates switches on in the copy, alongside the
        /// m_aiStates array.
        /// </summary>
        private static readonly FieldInfo f_aiStatesRoot = AccessTools.Field(typeof(CharacterAI), "m_aiStatesRoot");

        // Used for matching names against the include/exclude lists and the category lists.
        private static readonly FieldInfo f_nameLocKey = AccessTools.Field(typeof(Character), "m_nameLocKey");
        /// <summary>
        /// The raw name, tried by Classify when the display name gives only Standard, and also
        /// checked by MatchesAnyName.
        /// </summary>
        private static readonly FieldInfo f_name = AccessTools.Field(typeof(Character), "m_name");

        void Awake()
        {
            Instance = this;
        }

        // ------------------------------------------------------------------
        // Scene setup
        // ------------------------------------------------------------------

        internal void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Any exception is logged with the scene name and swallowed, so a failure ends only
            // that area's processing and the handler still returns normally.
            try { ProcessScene(scene); }
            catch (Exception e) { Plugin.Log.LogError($"Error while multiplying enemies in '{scene.name}': {e}"); }
        }

        /// <summary>
        /// Purges records first, then on the host picks the spawn-chance seed for the next area.
        /// </summary>
        internal void OnSceneUnloaded(Scene scene)
        {
            // Drops records whose copy or original has been destroyed, which is what unloading a
            // scene does to its objects.
            PurgeDeadRecords();

            // Leaving an area makes the host roll a new spawn-chance seed for the next one and publish it.
            try
            {
                // Only the host reseeds, and only when the unloaded scene is the one recorded by
                // the last ProcessScene that had settings, so unloading some other scene leaves
                // the seed alone.
                if (NetSync.IsHost && m_currentScene != null && scene.name == m_currentScene.SceneName)
                {
                    EnemySettings.NewRollSeed();
                    NetSync.PublishConfigNow();
                    // The logged seed is read back through EnemySettings.FromConfig after
                    // NewRollSeed has stored the new one.
                    DesyncTracker.Event(
                        $"Left {scene.name}: new spawn-chance roll seed {EnemySettings.FromConfig().RollSeed} for the next area");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not pick a new spawn-chance seed: " + e.Message); }
        }

        /// <summary>
        /// Steps run in a fixed order: gather candidates, get the host's settings, apply the
        /// all-players rule, record this machine's SceneState, then either publish a no-copies list
        /// or create copies and publish what was made. Candidate order comes from the root objects
        /// and their children in hierarchy order. The index ci into that list keys the rolls, the
        /// view ids and the host's copy list, so machines agree only while their candidate lists
        /// match.
        /// </summary>
        private void ProcessScene(Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();

            // Re-entering an area reuses the same scene object, so last time's report has to go.
            EnemyInspector.ClearTracking();

            // Find everything first.
            var candidates = new List<Character>();
            // Inactive children are searched too, so enemies the game hasn't switched on yet are
            // copied and later follow their original's activation.
            foreach (GameObject root in roots)
                foreach (Character c in root.GetComponentsInChildren<Character>(true))
                    if (IsCandidate(c)) candidates.Add(c);
            // With no candidates, nothing is published for the area and no holder is made.
            if (candidates.Count == 0) return;

            // The host's settings. If the host doesn't have this mod there are no settings at all and the mod
            // does nothing here.
            EnemySettings settings = NetSync.ResolveSettingsForScene(scene.name, out string source);
            // Clearing m_currentScene here means ReconcileWithHost has nothing to compare, and
            // leaving this area won't reseed.
            if (settings == null)
            {
                Plugin.Log.LogMessage($"[{scene.name}] The host doesn't have More Enemies - leaving enemies alone.");
                m_currentScene = null;
                return;
            }

            // "Every player in the area has the mod" is the host's decision, and the host's alone: if anybody
            // is missing it, no copies are made in this area.
            if (settings.AnyCopies && NetSync.IsOnline && NetSync.IsHost && Plugin.RequireModOnAllPlayers.Value)
            {
                // Names of players in the room who lack the mod; an empty list lets copying go
                // ahead.
                List<string> without = NetSync.PlayersWithoutMod();
                if (without.Count > 0)
                {
                    NetSync.Notify(string.Join(", ", without.ToArray()) + " " + (without.Count == 1 ? "doesn't" : "don't") +
                                   " have More Enemies, so no extra enemies were added in this area.");
                    // The rest of the method then runs with the disabled settings, and those are
                    // what get published for the area.
                    settings = settings.WithEnabled(false);
                }
            }

            // This machine's decision about this scene; it is published so others can compare.
            var state = new SceneState { SceneName = scene.name, CandidateCount = candidates.Count };
            // Set before any copy exists. CopyCounts fills in as copies succeed, and
            // ReconcileWithHost later reads both counts.
            m_currentScene = state;

            // CopyCounts is still empty here, so the published list gives no copies for any
            // candidate.
            if (!settings.AnyCopies)
            {
                // The decision to make no copies still has to reach everyone.
                NetSync.PublishArea(scene.name, settings, candidates.Count, state.CopyCounts);
                DesyncTracker.AreaProcessed(scene.name,
                    $"settings from {source}: {settings}, roll seed {settings.RollSeed}; {candidates.Count} enemies, no copies");
                return;
            }

            if (NetSync.IsOnline)
                Plugin.Log.LogInfo($"[{scene.name}] Using settings from {source}: {settings}.");

            // Every machine starts from the same first owner for the same scene and calls Take in
            // the same candidate order, so the same candidate gets the same ids everywhere.
            var ids = new ViewIDAllocator(FirstCopyOwnerFor(scene));
            // Null when the Photon internals can't be read; CreateClone then skips its collision
            // check.
            Dictionary<int, PhotonView> liveViews = GetLivePhotonViews();
            int total = 0, skippedByName = 0, skippedForIDs = 0;
            var perCategory = new Dictionary<EnemyCategory, int>();

            // Per-category count for the summary line, giving 0 for a category with no copies.
            int Cat(EnemyCategory c) => perCategory.TryGetValue(c, out int n) ? n : 0;

            // Copies are created under an inactive holder in this scene, so they don't wake up before they
            // get their own network ids; they are moved to their real positions and parents afterwards.
            var holder = new GameObject("IncreasedEnemyCount_Holder");
            // Deactivated before any copy is instantiated under it, so nothing in a copy runs
            // while its ids are being replaced.
            holder.SetActive(false);
            // Moving it keeps the holder, and the copies instantiated under it, in the scene being
            // processed rather than in whichever scene is active.
            SceneManager.MoveGameObjectToScene(holder, scene);

            // The finally removes the holder even if the loop throws. Copies that succeeded have
            // already been re-parented out of it, and failed ones were destroyed inside
            // CreateClone.
            try
            {
                for (int ci = 0; ci < candidates.Count; ci++)
                {
                    Character orig = candidates[ci];
                    // Counts PhotonViews with a non-zero id, inactive ones included, which are
                    // exactly the views CreateClone renumbers.
                    int viewCount = CountViews(orig);
                    // Ids for settings.MaxCopies copies are reserved before any skip check, so an
                    // excluded, unrolled or UID-less enemy still uses its share and later
                    // candidates' ids don't shift. Example: 2 views and MaxCopies 3 take 6 ids;
                    // copy j uses ids[(j−1)×2] and ids[(j−1)×2+1]. An enemy with no views gets an
                    // empty array, not null.
                    int[] viewIDs = ids.Take(viewCount * settings.MaxCopies);

                    string safeName = SafeName(orig);
                    float baseHP = SafeBaseMaxHealth(orig);
                    EnemyCategory category = Classify(orig, settings, out string how);
                    // An excluded enemy gets no copies. Otherwise the category's maximum (used for
                    // the log) and a roll tied to the candidate index decide the count.
                    int categoryMax = (how == "excluded") ? 0 : settings.CopiesFor(category);
                    int copies = (how == "excluded") ? 0 : settings.RollCopies(category, ci);
                    int chance = settings.ChanceFor(category);

                    if (Plugin.LogEachEnemy.Value || Plugin.DesyncTracker.Value)
                    {
                        // The roll note appears only when copies are possible and the chance is
                        // below 100%, e.g. " (rolled at 40% each, up to 2)".
                        string rolled = (categoryMax > 0 && chance < 100) ? $" (rolled at {chance}% each, up to {categoryMax})" : "";
                        Plugin.Log.LogInfo($"[{scene.name}] {safeName} | HP {baseHP:0} | faction {orig.Faction} | " +
                                           $"{category}{(how != null ? " (" + how + ")" : "")} | {copies} {(copies == 1 ? "copy" : "copies")}{rolled}" +
                                           (orig.gameObject.activeInHierarchy ? "" : " | currently inactive"));
                    }

                    // The inspector's report of this same decision.
                    bool watched = EnemyInspector.Wants(orig, safeName);
                    // Reported before the skip checks, so the inspector also sees enemies that end
                    // up with no copies.
                    if (watched) EnemyInspector.Report(scene, orig, safeName);

                    // Excluded enemies are counted for the summary; zero rolls are not counted at
                    // all.
                    if (how == "excluded") { skippedByName++; continue; }
                    if (copies <= 0) continue;

                    // Null means the area's owner block is used up; this candidate and every later
                    // one with at least one view are skipped.
                    if (viewIDs == null) { skippedForIDs++; continue; }

                    if (string.IsNullOrEmpty(orig.UID.Value) && NetSync.IsOnline)
                        continue; // copies of an enemy without a UID can't be matched up between players

                    int created = 0;
                    for (int j = 1; j <= copies; j++)
                    {
                        // Copy j gets the j-th run of viewCount ids from the reserved array.
                        int[] ownedIDs = new int[viewCount];
                        Array.Copy(viewIDs, (j - 1) * viewCount, ownedIDs, 0, viewCount);

                        // j counts from 1, the same copy index that the UID suffix, the offset
                        // angle and the host's copy list use.
                        if (CreateClone(scene, holder.transform, orig, ci, j, copies, ownedIDs, settings.Spacing, liveViews))
                            created++;
                    }

                    if (watched)
                    {
                        // Every recorded copy of this original whose Character still exists,
                        // including the ones just created.
                        var mine = new List<Character>();
                        foreach (CloneRecord r in m_records)
                            if (r.Original == orig && r.Clone != null) mine.Add(r.Clone);
                        EnemyInspector.Track(orig, safeName, mine);
                    }

                    // Only copies that actually came into being are counted. For example, 3 rolled
                    // with one lost to an id collision records CopyCounts[ci] = 2, and candidates
                    // with no copies get no entry.
                    if (created > 0)
                    {
                        state.CopyCounts[ci] = created;
                        total += created;
                        perCategory[category] = (perCategory.TryGetValue(category, out int n) ? n : 0) + created;
                    }
                }
            }
            finally
            {
                // Destroy is deferred to the end of the frame.
                Destroy(holder);
            }

            // Published after the loop, so the list reflects copies created rather than copies
            // rolled.
            NetSync.PublishArea(scene.name, settings, candidates.Count, state.CopyCounts);

            Plugin.Log.LogMessage($"[{scene.name}] Enemies found: {candidates.Count}, copies created: {total} " +
                                  $"(standard {Cat(EnemyCategory.Standard)}, unique {Cat(EnemyCategory.Unique)}, bosses {Cat(EnemyCategory.Boss)})" +
                                  (skippedByName > 0 ? $", excluded by name: {skippedByName}" : "") + ".");
            if (skippedForIDs > 0)
                Plugin.Log.LogWarning($"[{scene.name}] Ran out of network IDs for this area: {skippedForIDs} enemies weren't copied.");

            DesyncTracker.AreaProcessed(scene.name,
                $"settings from {source}: {settings}, roll seed {settings.RollSeed}; {candidates.Count} enemies, {total} copies, " +
                $"{skippedByName} excluded, {skippedForIDs} out of IDs, first ID owner {FirstCopyOwnerFor(scene)}");
        }

        /// <summary>
        /// A character qualifies only if it isn't destroyed, isn't a known copy, is AI-driven,
        /// isn't peaceful, isn't a merchant or trainer and carries no dialogue component.
        /// </summary>
        private bool IsCandidate(Character c)
        {
            if (!c) return false;

            // Never re-copy an existing copy that we already know about.
            if (m_recordsByCloneUID.ContainsKey(c.UID.Value ?? "")) return false;

            // Only AI-driven characters.
            if (!c.GetComponent<EditorCharacterAILoadAI>()) return false;

            // Leave peaceful characters alone entirely.
            if (IsPeacefulFaction(c.Faction)) return false;

            // Don't copy merchants or trainers.
            if (c.GetComponentInChildren<Merchant>(true) || c.GetComponentInChildren<Trainer>(true)) return false;

            // Don't copy anything with dialogue attached.
            foreach (var mb in c.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb) continue;
                // Matched on the component type's name, case-insensitively, anywhere in the
                // hierarchy including inactive children.
                if (mb.GetType().Name.IndexOf("Dialogue", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }

            return true;
        }

        /// <summary>
        /// What kind of enemy <paramref name="c"/> is (and therefore how many copies it gets), checking the
        /// name lists first and then the wiki-derived lists.
        /// </summary>
        private static EnemyCategory Classify(Character c, EnemySettings s, out string how)
        {
            // Exclusion is checked first and wins. The returned Standard is a placeholder, and
            // callers check how for "excluded".
            if (MatchesAnyName(c, s.ExcludedNames)) { how = "excluded"; return EnemyCategory.Standard; }

            // The display name is tried first, and the raw m_name only if that gave Standard.
            EnemyCategory category = EnemyCategories.Lookup(SafeName(c));
            if (category == EnemyCategory.Standard)
                category = EnemyCategories.Lookup(f_name?.GetValue(c) as string);

            // The include list forces Standard while how still records a different wiki category:
            // a boss named in the list is copied as Standard with how "always standard, wiki says
            // Boss".
            if (MatchesAnyName(c, s.IncludedNames))
            {
                how = category != EnemyCategory.Standard ? "always standard, wiki says " + category : "always standard";
                return EnemyCategory.Standard;
            }

            // how stays null for an enemy that no list mentions.
            how = category != EnemyCategory.Standard ? "wiki list" : null;
            return category;
        }

        /// <summary>
        /// True when the display name, the GameObject name, m_name or m_nameLocKey contains a
        /// listed term; a field that couldn't be resolved is passed as null and never matches.
        /// </summary>
        private static bool MatchesAnyName(Character c, string commaList)
        {
            if (string.IsNullOrEmpty(commaList)) return false;
            return NameMatchesList(SafeName(c), commaList)
                || NameMatchesList(c.gameObject.name, commaList)
                || NameMatchesList(f_name?.GetValue(c) as string, commaList)
                || NameMatchesList(f_nameLocKey?.GetValue(c) as string, commaList);
        }

        /// <summary>True if <paramref name="name"/> contains any of the comma-separated terms.</summary>
        private static bool NameMatchesList(string name, string commaList)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(commaList)) return false;
            // Terms match as case-insensitive substrings, so a term "bandit" also matches any
            // longer name containing it.
            foreach (string part in commaList.Split(','))
            {
                string term = part.Trim();
                // Empty terms, from "a,,b" or a trailing comma, are skipped, since IndexOf with an
                // empty string returns 0 and would match every name.
                if (term.Length > 0 && name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>The character's name, or its GameObject's name when that can't be read.</summary>
        private static string SafeName(Character c)
        {
            string n = null;
            // Any exception from Name is swallowed, and the GameObject name is used instead.
            try { n = c.Name; } catch { }
            if (string.IsNullOrEmpty(n)) n = c.gameObject.name;
            return n;
        }

        /// <summary>Character.Alive, treating a character whose state can't be read as alive.</summary>
        private static bool SafeAlive(Character c)
        {
            // An unreadable state counts as alive, which in MirrorActivation means the copy is
            // still hidden when such an original is switched off.
            try { return c.Alive; } catch { return true; }
        }

        /// <summary>
        /// Returns 0 when there is no CharacterStats or reading it throws; the value only appears
        /// in the log line.
        /// </summary>
        private static float SafeBaseMaxHealth(Character c)
        {
            try
            {
                var stats = c.GetComponent<CharacterStats>();
                if (stats) return stats.BaseMaxHealth;
            }
            catch { }
            return 0f;
        }

        // ------------------------------------------------------------------
        // Cloning
        // ------------------------------------------------------------------

        /// <summary>
        /// Creates one copy of <paramref name="original"/>. <paramref name="liveViews"/> holds the PhotonViews
        /// already registered on this machine, used to spot an id that's already in use.
        /// </summary>
        private bool CreateClone(Scene scene, Transform holder, Character original, int candidateIndex, int index, int totalCopies,
                                 int[] viewIDs, float spacing, Dictionary<int, PhotonView> liveViews)
        {
            GameObject clone = null;
            try
            {
                Transform origT = original.transform;
                // Worked out from the original's current position before the copy exists.
                Vector3 offset = ComputeOffset(origT, index, totalCopies, spacing);

                // Instantiate under the inactive holder so nothing wakes up before we hand out new ids.
                clone = Instantiate(original.gameObject, origT.position, origT.rotation, holder);
                // An original GameObject named "Enemy" gives copies "Enemy_x1", "Enemy_x2" and so
                // on.
                clone.name = original.gameObject.name + CLONE_SUFFIX + index;
                // The copy takes the original's own active flag, but stays inactive in the
                // hierarchy while it sits under the holder.
                clone.SetActive(original.gameObject.activeSelf);

                // Give the copy its own UID so it registers as a separate character.
                Character cloneChar = clone.GetComponent<Character>();
                string originalUID = original.UID.Value;
                // Derived only from the original's UID and the copy index: original UID "abc"
                // gives copy 2 the UID "abc_x2". An original without a UID gives UID.Empty and no
                // dictionary entry.
                string cloneUID = string.IsNullOrEmpty(originalUID) ? null : originalUID + CLONE_SUFFIX + index;
                cloneChar.SetUID(cloneUID == null ? UID.Empty : new UID(cloneUID));

                // Give every PhotonView its own id. Abandon the copy when one of our ids is already live for an
                // object from another scene on this machine.
                int vi = 0;
                // Views are visited in hierarchy order, which matches the original's, so the same
                // view gets the same id on every machine. Views with id 0 are skipped just as
                // CountViews skips them, which keeps vi within the array.
                foreach (PhotonView pv in clone.GetComponentsInChildren<PhotonView>(true))
                {
                    if (pv.viewID == 0) continue;
                    int newID = viewIDs[vi++];

                    // A clash is treated as one only when the live view with that id belongs to
                    // another scene.
                    if (liveViews != null && liveViews.TryGetValue(newID, out PhotonView existing) && existing && existing.gameObject.scene != scene)
                    {
                        Plugin.Log.LogWarning($"Network ID {newID} is already used by '{existing.name}' on this machine; skipping a copy of {original.name}. " +
                                              "In co-op this copy will be missing for this player.");
                        UnityEngine.Object.DestroyImmediate(clone);
                        return false;
                    }

                    pv.viewID = newID;
                    pv.ownerId = 0;
                }

                // Components that carry their own UID get a copy-specific one too, so they don't share the
                // original's.
                foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // The Character got its UID above, and AISquad components keep the original's
                    // UID.
                    if (mb is Character || mb is AISquad) continue;
                    if (!(mb is IUIDHolder h)) continue;
                    UID hid = h.HolderUID;
                    // Null UIDs stay null; others get the same suffix, so holder UID "h1" becomes
                    // "h1_x1" on copy 1.
                    if (hid.IsNull) continue;
                    h.SetHolderUID(new UID(hid.Value + CLONE_SUFFIX + index));
                }

                // Remove the CharAIDisable components a CharacterAI set to InstantiateCharAIDisable carries.
                CharacterAI cloneAI = clone.GetComponent<CharacterAI>();
                if (cloneAI && cloneAI.InstantiateCharAIDisable)
                    foreach (CharAIDisable d in clone.GetComponents<CharAIDisable>())
                        UnityEngine.Object.DestroyImmediate(d);

                // Switch on the same AI states the original has.
                RestoreAIStates(original, clone);

                // A copy's death must not fire the original's quest events.
                foreach (QuestEventOnDeath qeod in clone.GetComponentsInChildren<QuestEventOnDeath>(true))
                    UnityEngine.Object.DestroyImmediate(qeod);

                // Put it at its offset from the original.
                clone.transform.position = origT.position + offset;

                // Re-parent under the original's own parent.
                clone.transform.SetParent(origT.parent, true);

                // An original at the scene root leaves the copy without a parent; make sure it's in the right scene.
                if (!origT.parent) SceneManager.MoveGameObjectToScene(clone, scene);

                // Each copy is inserted right after the original, pushing earlier copies down, so
                // with three copies the order ends as original, copy 3, copy 2, copy 1.
                clone.transform.SetSiblingIndex(origT.GetSiblingIndex() + 1);
                // Set after re-parenting, so the copy's local scale equals the original's under
                // the same parent.
                clone.transform.localScale = origT.localScale;

                // Joins the original's squad once the copy's parent is final; after this, on
                // online clients, a copy with a UID is also added to the CharacterManager by hand.
                RegisterWithSquad(clone, original);

                // On co-op clients the copy is registered with the CharacterManager by hand.
                if (cloneUID != null && NetSync.IsOnline && !PhotonNetwork.isMasterClient && CharacterManager.Instance)
                    CharacterManager.Instance.AddCharacter(cloneChar);

                // The record keeps what is needed to recompute the offset later, to match the
                // host's list by CandidateIndex and CopyIndex, and to find the original's save by
                // OriginalUID.
                var rec = new CloneRecord
                {
                    SceneName = scene.name,
                    CandidateIndex = candidateIndex,
                    Original = original,
                    Clone = cloneChar,
                    OriginalUID = originalUID,
                    CloneUID = cloneUID,
                    Offset = offset,
                    Spacing = spacing,
                    CopyIndex = index,
                    TotalCopies = totalCopies,
                    OriginalWasActive = original.gameObject.activeSelf,
                };
                m_records.Add(rec);
                // Copies without a UID are held only in m_records.
                if (rec.CloneUID != null) m_recordsByCloneUID[rec.CloneUID] = rec;

                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not copy " + original?.name + ": " + e.Message);
                // A copy that failed part-way is destroyed immediately, so it isn't left half-made
                // under the holder.
                if (clone) UnityEngine.Object.DestroyImmediate(clone);
                return false;
            }
        }

        /// <summary>
        /// Make the copy's AI state hierarchy mirror the original's, by path (sibling index at each level), so
        /// whatever the original's AI has in its state snapshot is switched on in the copy as well.
        /// </summary>
        private static void RestoreAIStates(Character original, GameObject cloneGO)
        {
            CharacterAI ai = original.GetComponent<CharacterAI>();
            if (!ai) return;

            var root = f_aiStatesRoot?.GetValue(ai) as AIRoot;
            var states = f_aiStates?.GetValue(ai) as AIState[];
            // Nothing to do when neither field could be read or both hold nothing.
            if (!root && states == null) return;

            if (root)
            {
                // The root's counterpart is found by path under the copy and switched on.
                Transform c = FindCounterpart(original.transform, root.transform, cloneGO.transform);
                if (c) c.gameObject.SetActive(true);
            }

            if (states == null) return;
            // Counts states found on the copy; null entries are skipped and so show up as
            // unmatched in the warning.
            int matched = 0;
            foreach (AIState s in states)
            {
                if (!s) continue;
                Transform c = FindCounterpart(original.transform, s.transform, cloneGO.transform);
                if (!c) continue;
                c.gameObject.SetActive(true);
                matched++;
            }

            if (matched != states.Length)
                Plugin.Log.LogWarning($"{original.name}: only matched {matched}/{states.Length} AI states on its copy; it may behave oddly.");
        }

        /// <summary>
        /// Records the sibling index at each level from target up to the original root, then
        /// replays them from the copy's root downward. Example: a target that is child 2 of child 0
        /// of the original gives path [2, 0], replayed as GetChild(0) then GetChild(2). A target
        /// equal to the root gives an empty path and returns the copy's root.
        /// </summary>
        private static Transform FindCounterpart(Transform originalRoot, Transform target, Transform cloneRoot)
        {
            var path = new List<int>();
            for (Transform t = target; t != originalRoot; t = t.parent)
            {
                if (!t) return null; // target isn't under the original root
                path.Add(t.GetSiblingIndex());
            }

            Transform cur = cloneRoot;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                int idx = path[i];
                // The copy has fewer children at this level, so there is no counterpart.
                if (idx >= cur.childCount) return null;
                cur = cur.GetChild(idx);
            }
            return cur;
        }

        /// <summary>
        /// Where a copy stands relative to its original: fanned out around it so copies don't stack in the same
        /// place, dropped onto the ground and snapped to the NavMesh. If the spot is off the NavMesh but the
        /// original is on it, the copy stays close to the original instead.
        /// </summary>
        private static Vector3 ComputeOffset(Transform origT, int index, int totalCopies, float spacing)
        {
            // Deterministic per position, so every machine computes the same spot.
            float baseAngle = Mathf.Abs(origT.position.x * 13.7f + origT.position.z * 7.3f) % 360f
                              + index * (360f / (totalCopies + 1));
            // Example: an original at x = 10, z = 20 gives |137 + 146| % 360 = 283. With 2 copies
            // each step is 360/3 = 120, so copy 1 points at 403 (the same as 43) and copy 2 at 523
            // (163). The slice at the start angle itself goes to no copy.
            Vector3 dir = Quaternion.Euler(0f, baseAngle, 0f) * Vector3.forward;

            // spacing is the distance straight out from the original before any ground or NavMesh
            // correction.
            Vector3 desired = origT.position + dir * spacing;
            Vector3 pos = desired;

            // The ray starts 3 units above the spot and reaches 8 down, so ground from 3 above to
            // 5 below it is found; the copy is lifted 0.1 above the hit.
            if (Physics.Raycast(desired + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, Global.FullEnvironmentMask))
                pos = hit.point + Vector3.up * 0.1f;

            // A NavMesh point within 2.5 units wins. Failing that, if the original stands near the
            // NavMesh, the copy goes just 0.75 out from the original at the original's height. If
            // neither is near it, the ground-snapped or unadjusted spot is kept.
            if (NavMesh.SamplePosition(pos, out NavMeshHit nmh, 2.5f, NavMesh.AllAreas))
                pos = nmh.position + Vector3.up * 0.1f;
            else if (NavMesh.SamplePosition(origT.position, out NavMeshHit omh, 2.5f, NavMesh.AllAreas))
                pos = origT.position + dir * 0.75f;

            // Returned as an offset, so callers can add it to the original's position, including a
            // later one.
            return pos - origT.position;
        }

        /// <summary>
        /// A copy of a squad member joins the same squad as its original.
        /// </summary>
        private static void RegisterWithSquad(GameObject cloneGO, Character original)
        {
            AISquadMember member = cloneGO.GetComponent<AISquadMember>();
            if (!member) return; // not a squad member; loner unit

            AISquad squad = null;
            for (Transform t = original.transform.parent; t && !squad; t = t.parent)
                squad = t.GetComponent<AISquad>(); // closest AISquad ancestor: the squad this member actually belongs to

            if (!squad) return;

            // Don't join a squad that has no members.
            if (squad.MemberCount == 0) return;

            // The member and its AI both point at the squad before the squad adds the member.
            member.AISquad = squad;

            CharacterAI memberAI = cloneGO.GetComponent<CharacterAI>();

            if (memberAI) memberAI.AISquad = squad;
            squad.AddCharAI(member);
        }

        /// <summary>
        /// Must count the same views that CreateClone renumbers, since ProcessScene reserves
        /// viewCount ids per copy and CreateClone reads exactly that many.
        /// </summary>
        private static int CountViews(Character c)
        {
            int n = 0;
            foreach (PhotonView pv in c.GetComponentsInChildren<PhotonView>(true))
                if (pv.viewID != 0) n++;
            return n;
        }

        // ------------------------------------------------------------------
        // Photon bookkeeping
        // ------------------------------------------------------------------

        /// <summary>
        /// Start of the owner block this scene's copies use, taken from the scene's build index (or a stable
        /// hash of its name), so every machine derives the same ids for the same scene.
        /// </summary>
        private static int FirstCopyOwnerFor(Scene scene)
        {
            // Example: build index 7 gives 2,000,000 + 7 × 1000 = 2,007,000. A scene without a
            // build index (−1) is keyed by a hash of its name instead.
            int key = scene.buildIndex >= 0 ? scene.buildIndex : StableHash(scene.name);
            return COPY_OWNER_BASE + (int)((uint)key % AREA_BLOCKS) * OWNERS_PER_AREA;
        }

        /// <summary>
        /// 32-bit FNV-1a over the name's characters, depending on nothing but the name, so every
        /// machine gets the same value; a null name hashes as an empty one.
        /// </summary>
        private static int StableHash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char ch in s ?? "") h = (h ^ ch) * 16777619;
                // The top bit is masked off, so the result is non-negative.
                return (int)(h & 0x7FFFFFFF);
            }
        }

        /// <summary>The networking peer's photonViewList; null when it can't be read.</summary>
        private static Dictionary<int, PhotonView> GetLivePhotonViews()
        {
            try
            {
                // The peer is read as a static field, so no instance is passed; any failure along
                // the way gives null.
                object peer = f_networkingPeer?.GetValue(null);
                if (peer != null)
                    return f_photonViewList?.GetValue(peer) as Dictionary<int, PhotonView>;
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------------
        // Faction changes
        // ------------------------------------------------------------------

        /// <summary>
        /// Factions whose characters are treated as peaceful: they are never copied, and copies of an original
        /// that turns peaceful are hidden.
        /// </summary>
        internal static bool IsPeacefulFaction(Character.Factions f)
        {
            return f == Character.Factions.Animal
                || f == Character.Factions.Villagers
                || f == Character.Factions.Strangers;
        }

        /// <summary>
        /// Keeps the copies in step with their original's faction: they're hidden while it is peaceful, and
        /// follow it into a hostile faction, coming back next to it if they were hidden.
        /// </summary>
        internal void OnFactionChanged(Character original)
        {
            try
            {
                // Nothing happens for a destroyed original or when no copies exist.
                if (!original || m_records.Count == 0) return;
                // Originals with an AIFamiliarRoot anywhere below them are ignored, so their
                // copies are neither hidden nor changed.
                if (original.GetComponentInChildren<AIFamiliarRoot>(true)) return;

                Character.Factions f = original.Faction;
                bool peaceful = IsPeacefulFaction(f);

                int hidden = 0, restored = 0;
                foreach (CloneRecord r in m_records)
                {
                    if (r.Original != original || !r.Clone) continue;

                    if (peaceful)
                    {
                        // A copy is hidden only once. The flag also tells MirrorActivation to keep
                        // it off.
                        if (!r.HiddenWhilePeaceful)
                        {
                            r.HiddenWhilePeaceful = true;
                            if (r.Clone.gameObject.activeSelf) r.Clone.gameObject.SetActive(false);
                            hidden++;
                        }
                    }
                    else
                    {
                        // Characters with a DetectabilityEmitter go through ChangeFaction; for the
                        // others, the field is set directly.
                        if (r.Clone.Faction != f)
                        {
                            if (r.Clone.DetectabilityEmitter)
                                r.Clone.ChangeFaction(f, false);
                            else
                                r.Clone.Faction = f;
                        }

                        if (r.HiddenWhilePeaceful)
                        {
                            r.HiddenWhilePeaceful = false;
                            // Brought back only if the original is active and alive and the copy
                            // is off. Otherwise the flag still clears, and MirrorActivation
                            // handles later switching.
                            if (original.gameObject.activeSelf && original.Alive && !r.Clone.gameObject.activeSelf)
                            {
                                // Place it next to the original again before switching it back on.
                                Vector3 pos = original.transform.position + ComputeOffset(original.transform, r.CopyIndex, r.TotalCopies, r.Spacing);
                                DesyncTracker.Teleport(r.Clone, pos, "original turned hostile again");
                                r.Clone.transform.position = pos;
                                r.Clone.transform.rotation = original.transform.rotation;
                                r.Clone.gameObject.SetActive(true);
                            }
                            // Counted whenever the flag clears, whether or not the copy was
                            // switched on here.
                            restored++;
                        }
                    }
                }

                if (hidden > 0)
                    Plugin.Log.LogInfo($"{SafeName(original)} became peaceful ({f}); hid {hidden} cop{(hidden == 1 ? "y" : "ies")}.");
                if (restored > 0)
                    Plugin.Log.LogInfo($"{SafeName(original)} became hostile ({f}); brought back {restored} cop{(restored == 1 ? "y" : "ies")}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not update copies after a faction change: " + e.Message);
            }
        }

        /// <summary>
        /// A copy that has no save record of its own, whose original's record says it is dead, loads the
        /// original's record under its own UID, moved by its placement offset, so it comes back dead as well.
        /// </summary>
        internal void ApplySavesToClones(CharacterSaveData[] saves)
        {
            if (saves == null || m_records.Count == 0) return;
            try
            {
                var byUID = new Dictionary<string, CharacterSaveData>();
                // Indexed by UID; a later record with the same UID replaces an earlier one.
                foreach (CharacterSaveData s in saves)
                    if (s != null && !string.IsNullOrEmpty(s.UID)) byUID[s.UID] = s;

                foreach (CloneRecord r in m_records)
                {
                    if (!r.Clone || r.CloneUID == null || r.OriginalUID == null) continue;
                    if (byUID.ContainsKey(r.CloneUID)) continue;                    // has its own record
                    if (!byUID.TryGetValue(r.OriginalUID, out CharacterSaveData orig)) continue;
                    if (orig.Health > 0f) continue;                                  // original is alive: leave it
                    // Applied only when the character manager resolves the copy's UID to this very
                    // copy.
                    if (CharacterManager.Instance.GetCharacter(r.CloneUID) != r.Clone) continue;

                    // Example: an original saved dead at (10, 0, 5), with a record Offset of (1.5,
                    // 0, −0.5), loads the copy dead at (11.5, 0, 4.5). Offset is the one chosen at
                    // creation, not recomputed. Money is set to 0 rather than copied.
                    var copy = new CharacterSaveData
                    {
                        NewSave = orig.NewSave, VisualData = orig.VisualData, UID = r.CloneUID,
                        Health = orig.Health, ManaPoint = orig.ManaPoint,
                        Position = orig.Position + r.Offset, Forward = orig.Forward,
                        Money = 0, EncounterTime = orig.EncounterTime, IsAiActive = orig.IsAiActive,
                    };
                    r.Clone.LoadCharSave(copy);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not sync saved state to copies: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Activation mirroring and housekeeping
        // ------------------------------------------------------------------

        void Update()
        {
            // Unscaled time keeps these ticks going while the game's time scale is 0.
            if (Time.unscaledTime >= m_nextNetTick)
            {
                m_nextNetTick = Time.unscaledTime + 1f;
                NetSync.Tick();
                ReconcileWithHost();
            }

            // The game switches originals on and off; copies follow suit.
            MirrorActivation();

            EnemyInspector.Tick();
            DesyncTracker.Tick();
        }

        /// <summary>
        /// A snapshot of one record's identifying fields, handed out in place of the record itself.
        /// </summary>
        internal struct CopyInfo { public string Scene; public int CandidateIndex, CopyIndex; public Character Original, Clone; }

        /// <summary>Every copy this machine is running, for the inspector.</summary>
        internal void GetCopies(List<CopyInfo> into)
        {
            // Appends to into without clearing it, and can include records whose copy or original
            // was destroyed since the last purge.
            foreach (CloneRecord r in m_records)
                into.Add(new CopyInfo
                {
                    Scene = r.SceneName, CandidateIndex = r.CandidateIndex, CopyIndex = r.CopyIndex,
                    Original = r.Original, Clone = r.Clone,
                });
        }

        /// <summary>
        /// This machine's result for one processed scene; ProcessScene replaces it whenever it has
        /// settings and candidates.
        /// </summary>
        private class SceneState
        {
            public string SceneName;
            public int CandidateCount;
            /// <summary>candidateIndex to number of copies this machine created for it.</summary>
            public Dictionary<int, int> CopyCounts = new Dictionary<int, int>();
            /// <summary>
            /// Set when the host's list is first found, so the comparison runs once per processed
            /// scene, even when it stops early on a count mismatch.
            /// </summary>
            public bool Reconciled;
        }

        /// <summary>
        /// The copy list the host drew for this scene may differ from ours, and every difference is a visible
        /// desync.
        ///
        /// We can only remove our own extra copies, so copies we're *missing* are reported, not recreated.
        /// </summary>
        private void ReconcileWithHost()
        {
            SceneState s = m_currentScene;
            // Only online clients with a scene still waiting compare; the host's list is the
            // reference.
            if (s == null || s.Reconciled || !NetSync.IsOnline || NetSync.IsHost) return;

            if (!NetSync.TryGetHostManifest(s.SceneName, out int hostCandidates, out Dictionary<int, int> hostCounts))
                return;
            s.Reconciled = true;

            DesyncTracker.Event($"Host's copy list received: host has {hostCandidates} enemies here, this machine {s.CandidateCount}; " +
                $"host copies {string.Join(",", hostCounts.Select(kv => kv.Key + ":" + kv.Value).ToArray())}");

            // A different candidate count means ci no longer names the same enemy on both sides,
            // so nothing is removed.
            if (hostCandidates != s.CandidateCount)
            {
                // Different enemies entirely; the copies can't be matched up.
                NetSync.Notify($"Your copy of this area doesn't match the host's ({s.CandidateCount} enemies here, " +
                               $"{hostCandidates} on the host). Leave and re-enter the area. " +
                               "If it keeps happening, check that everyone has the same mods.");
                return;
            }

            int removed = 0;
            // Walks backwards so RemoveAt doesn't skip entries. Example: with 3 copies here of
            // candidate 4 and a host count of 1, copies 2 and 3 are destroyed. A candidate missing
            // from the host's list counts as 0, so all its copies go.
            for (int i = m_records.Count - 1; i >= 0; i--)
            {
                CloneRecord r = m_records[i];
                if (r.SceneName != s.SceneName) continue;
                int wanted = hostCounts.TryGetValue(r.CandidateIndex, out int h) ? h : 0;
                if (r.CopyIndex <= wanted) continue;

                // Destroy is deferred, but the record leaves both collections at once.
                if (r.Clone) UnityEngine.Object.Destroy(r.Clone.gameObject);
                if (r.CloneUID != null) m_recordsByCloneUID.Remove(r.CloneUID);
                m_records.RemoveAt(i);
                removed++;
            }

            int missing = 0;
            // Missing copies add up per candidate: host 3 and ours 1 adds 2, while extra copies
            // here add nothing.
            foreach (KeyValuePair<int, int> kv in hostCounts)
            {
                int ours = s.CopyCounts.TryGetValue(kv.Key, out int c) ? c : 0;
                if (kv.Value > ours) missing += kv.Value - ours;
            }

            DesyncTracker.Event($"Matched the host's copies: removed {removed} extra here, {missing} missing here.");

            if (removed > 0 || missing > 0)
            {
                Plugin.Log.LogWarning($"[{s.SceneName}] Matched the host's enemy copies: removed {removed} extra, {missing} copies are missing here.");
                if (missing > 0)
                    NetSync.Notify($"{missing} of the host's extra enemies couldn't be created on your side, so they may be invisible to you. " +
                                   "Make sure everyone uses the same game language, mods and More Enemies version.");
            }
        }

        /// <summary>
        /// Copies only the original's own on/off transitions since the last pass, then purges
        /// records whose objects are gone.
        /// </summary>
        private void MirrorActivation()
        {
            if (m_records.Count == 0) return;
            if (Time.unscaledTime < m_nextMirrorCheck) return;
            m_nextMirrorCheck = Time.unscaledTime + 0.25f;

            bool anyDead = false;

            // Destroyed originals or copies are only flagged here and purged after the loop, so
            // indices stay valid while it runs.
            for (int i = 0; i < m_records.Count; i++)
            {
                CloneRecord r = m_records[i];
                if (!r.Original || !r.Clone) { anyDead = true; continue; }

                // activeSelf, not activeInHierarchy, so switching off a parent isn't treated as
                // the original being switched off.
                bool now = r.Original.gameObject.activeSelf;

                if (r.HiddenWhilePeaceful)
                {
                    // Keep the copy hidden while the faction is peaceful, but track the original's state so
                    // that a *new* switch-on gets mirrored.
                    if (r.Clone.gameObject.activeSelf) r.Clone.gameObject.SetActive(false);
                    // Tracking the original keeps OriginalWasActive current, so once the peace
                    // flag clears, only a later switch-on counts as a transition.
                    r.OriginalWasActive = now;
                    continue;
                }

                // Only ever mirror the original's own *transition*.
                if (now && !r.OriginalWasActive && !r.Clone.gameObject.activeSelf)
                {
                    try
                    {
                        // The copy is placed at a freshly computed offset from where the original
                        // stands now.
                        Vector3 pos = r.Original.transform.position + ComputeOffset(r.Original.transform, r.CopyIndex, r.TotalCopies, r.Spacing);
                        DesyncTracker.Teleport(r.Clone, pos, "original was switched on");
                        r.Clone.transform.position = pos;
                        r.Clone.transform.rotation = r.Original.transform.rotation;
                        r.Clone.gameObject.SetActive(true);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Could not activate copy of " + r.Original.name + ": " + e.Message); }
                }
                else if (!now && r.OriginalWasActive && r.Clone.gameObject.activeSelf && SafeAlive(r.Original))
                {
                    // Reached only while the original is alive or unreadable, so a dead original
                    // that the game switches off leaves its copy as it is.
                    r.Clone.gameObject.SetActive(false);
                    Plugin.Log.LogInfo($"{SafeName(r.Original)} was switched off by the game; hid its copy {r.CopyIndex}.");
                }

                // Updated on every pass, so a copy that was switched off while its original stays
                // on is not switched back on here.
                r.OriginalWasActive = now;
            }

            if (anyDead) PurgeDeadRecords();
        }

        private void PurgeDeadRecords()
        {
            // Unity's null check treats destroyed objects as null, so a record goes as soon as
            // either side is destroyed; the walk runs backwards for RemoveAt.
            for (int i = m_records.Count - 1; i >= 0; i--)
            {
                CloneRecord r = m_records[i];
                if (r.Clone && r.Original) continue;

                if (r.CloneUID != null) m_recordsByCloneUID.Remove(r.CloneUID);
                m_records.RemoveAt(i);
            }
        }

        /// <summary>
        /// Everything known about one copy, shared by reconciliation, activation mirroring, faction
        /// changes and save loading.
        /// </summary>
        private class CloneRecord
        {
            public string SceneName;
            public int CandidateIndex;
            public Character Original;
            public Character Clone;
            public string OriginalUID;
            public string CloneUID;
            /// <summary>
            /// Offset chosen at creation. ApplySavesToClones adds it to saved positions, while
            /// reactivation recomputes the offset from CopyIndex, TotalCopies and Spacing.
            /// </summary>
            public Vector3 Offset;
            public float Spacing;
            public int CopyIndex;
            public int TotalCopies;
            /// <summary>
            /// The original's activeSelf at the last check, compared with the current value to spot
            /// transitions.
            /// </summary>
            public bool OriginalWasActive;
            /// <summary>
            /// Set while the original is peaceful: MirrorActivation keeps the copy off, and
            /// OnFactionChanged clears the flag.
            /// </summary>
            public bool HiddenWhilePeaceful;
        }

        /// <summary>
        /// Hands out view ids from an area's block of owners: each owner has MAX_VIEW_IDS slots, slot 0 is
        /// never used, and null is returned once the block's last owner is used up.
        /// </summary>
        private sealed class ViewIDAllocator
        {
            /// <summary>
            /// The last owner in the block: the first owner plus 999.
            /// </summary>
            private readonly int m_lastOwner;
            private int m_owner;
            private int m_slot;

            public ViewIDAllocator(int firstOwner)
            {
                m_owner = firstOwner;
                m_lastOwner = firstOwner + OWNERS_PER_AREA - 1;
                // Starting at 0 means the first id handed out uses slot 1.
                m_slot = 0;
            }

            public int[] Take(int count)
            {
                var ids = new int[count];
                for (int i = 0; i < count; i++)
                {
                    // The slot moves first, so slots run from 1 to MAX_VIEW_IDS − 1 and then roll
                    // over to slot 1 of the next owner.
                    m_slot++;
                    if (m_slot >= PhotonNetwork.MAX_VIEW_IDS) { m_owner++; m_slot = 1; }
                    // Past the block's last owner the whole request fails with null, dropping ids
                    // already taken for it. The counters stay advanced, so every later request
                    // with a non-zero count fails too.
                    if (m_owner > m_lastOwner) return null;

                    // Owner 2,007,000, slot 1 gives 2,007,000 × MAX_VIEW_IDS + 1, so dividing an
                    // id by MAX_VIEW_IDS gives back its owner.
                    ids[i] = m_owner * PhotonNetwork.MAX_VIEW_IDS + m_slot;
                }
                return ids;
            }
        }
    }
}
