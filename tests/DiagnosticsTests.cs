/*
 * Covers the debugging aids: the enemy inspector that writes matching enemies to Run.Log, and the
 * desync tracker file. The tracker file opens when Plugin.DesyncTracker is switched on and closes
 * with a final line when it is switched off. Snapshots are taken with the snapshot key and
 * numbered across players through room property "iec.snap". The file is cut down once it passes 5
 * MB.
 */
using System.IO;
using System.Linq;
using IncreasedEnemyCount;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class DiagnosticsTests
{
    [Fact]
    public void InspectorReportsMatchingEnemiesAndLogsOnlyChanges()
    {
        // "wolf" matches Wolf regardless of case, so Bear is not inspected.
        Run.Start("[Debug]\nInspectEnemies = wolf\n");
        Scene area = Host.NewArea("Forest", 5);
        Character wolf = Host.AddEnemy("Wolf", Character.Factions.Bandits, 0f, 0f, 101);
        Host.AddEnemy("Bear", Character.Factions.Bandits, 20f, 0f, 102);
        // A blackboard variable that points at the wolf must show up as a reference in the inspect
        // report.
        var board = new GameObject("Brain").AddComponent<Blackboard>();
        board.variables["target"] = new Blackboard.Variable { value = wolf.gameObject };
        SceneManager.Loaded(area);
        Assert.Contains("===== INSPECT [Forest] Wolf =====", Run.Log);
        Assert.Contains("faction Bandits | UID Wolf_101", Run.Log);
        Assert.Contains("Blackboard on 'Brain' -> blackboard var 'target'", Run.Log);
        Assert.DoesNotContain("INSPECT [Forest] Bear", Run.Log);

        EngineLoop.Run(2.5f);
        Assert.Contains("[inspect] Wolf (copy 1): active=True alive=True", Run.Log);
        // The per-copy state lines repeat only when something changes, so 2.5 s of running gives
        // exactly one line for the original.
        int lines = Run.Log.Split('\n').Count(l => l.Contains("[inspect] Wolf (original)"));
        Assert.Equal(1, lines);
        wolf.Health = 0f;
        EngineLoop.Run(1.5f);
        Assert.Contains("[inspect] Wolf (original): active=True alive=False", Run.Log);
    }

    [Fact]
    public void DesyncLogLivesFromSwitchOnToSwitchOff()
    {
        // With two copies plus the original, the "nearest to me" line lists three entries, each
        // ended by ';', and names Wolf_101 once.
        Run.Start("[Multipliers]\nStandardEnemies = 3\n");
        string path = Path.Combine(Run.Root, DesyncTracker.FILE_NAME);
        Plugin.DesyncTracker.Value = true;
        Scene area = Host.NewArea("Forest", 5);
        Character wolf = Host.AddEnemy("Wolf", Character.Factions.Bandits, 0f, 0f, 101);
        wolf.Visuals = wolf.gameObject.AddComponent<CharacterVisuals>();
        wolf.Visuals.HeadTrans = new GameObject("Head").transform;
        // The head at (9,1,0) against a root at the origin is √82 ≈ 9.06 m away, which the log
        // shows as 9.0.
        wolf.Visuals.HeadTrans.position = new Vector3(9f, 1f, 0f);
        var me = new GameObject("Me").AddComponent<Character>();
        me.transform.position = new Vector3(1f, 0f, 0f);
        me.SetUID(new UID("player"));
        me.CharacterUI = me.gameObject.AddComponent<CharacterUI>();
        CharacterManager.Instance.AddCharacter(me);
        SceneManager.Loaded(area);
        // F8 is the default snapshot key, as the config check in PluginStartTests shows.
        Input.Press(KeyCode.F8);
        EngineLoop.Run(3f);
        Debug.LogError("boom");
        Plugin.DesyncTracker.Value = false;
        // One frame after switching off is enough for the closing line to be the file's last.
        EngineLoop.Frame();

        string log = File.ReadAllText(path);
        Assert.Contains("More Enemies desync log", log);
        Assert.Contains("EVENT AREA Forest:", log);
        Assert.Contains("SNAPSHOT: snapshot key pressed on this machine (snapshot 1)", log);
        string near = log.Split('\n').First(l => l.Contains("nearest to me:"));
        Assert.Equal(3, near.Split(';').Length - 1);
        Assert.Equal(2, near.Split(" uid=Wolf_101 ").Length);
        Assert.Contains("DRIFT original [head 9.0 m from root]", log);
        Assert.Contains("UNITY Error: boom", log);
        Assert.EndsWith("Tracker switched off." + System.Environment.NewLine, log);
    }

    [Fact]
    public void SharedSnapshotsAreNumberedAcrossPlayers()
    {
        Run.Start();
        var host = new PhotonPlayer(1, "Host");
        var room = new Room("snap-" + System.Guid.NewGuid());
        room.Players.Add(new PhotonPlayer(2, "Guest"));
        room.MasterClient = host;
        PhotonNetwork.JoinRoom(room, host);
        // The test reads "3|2|Guest" as snapshot number, actor number and name. A press on the
        // host should therefore publish 4 as actor 1, Host.
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "iec.snap", "3|2|Guest" } });
        Plugin.DesyncTracker.Value = true;
        EngineLoop.Frame();
        Input.Press(KeyCode.F8);
        EngineLoop.Frame();
        Assert.Equal("4|1|Host", room.CustomProperties["iec.snap"]);
        Assert.Contains("Guest must also switch on the desync tracker", Run.Log);
        // A snapshot the guest requests must be written to the host's own file, naming the
        // requester.
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "iec.snap", "5|2|Guest" } });
        EngineLoop.Frame();
        Plugin.DesyncTracker.Value = false;
        EngineLoop.Frame();
        Assert.Contains("SNAPSHOT: snapshot 5, asked for by Guest", File.ReadAllText(Path.Combine(Run.Root, DesyncTracker.FILE_NAME)));
    }

    [Fact]
    public void LogPastFiveMegabytesKeepsItsNewestHalf()
    {
        Run.Start();
        string path = Path.Combine(Run.Root, DesyncTracker.FILE_NAME);
        // 140,000 lines of 40 characters come to 5.6 million, above the 5 MB limit. Keeping the
        // newest half gives about 2.8 million characters, plus the notice line.
        File.WriteAllText(path, string.Concat(Enumerable.Repeat("old line of forty characters, padded...\n", 140000)));
        Plugin.DesyncTracker.Value = true;
        EngineLoop.Frame();
        Plugin.DesyncTracker.Value = false;
        EngineLoop.Frame();
        string log = File.ReadAllText(path);
        Assert.StartsWith("(older lines dropped to keep this file under 5 MB)", log);
        Assert.InRange(log.Length, 2_500_000, 3_000_000);
        Assert.Contains("Tracker switched off.", log);
    }
}
