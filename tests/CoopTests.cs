/*
 * Runs the mod in a fake Photon room to check how host and client agree on enemy copies. The host
 * is expected to publish its protocol in player property "iec.ver" and its settings in room
 * properties "iec.cfg" and "iec.area". It also publishes a copy manifest in "iec.man". A client
 * follows the host's area settings and then trims or reports copies against that manifest. The
 * last test round-trips the settings wire format.
 */
using System;
using System.Linq;
using IncreasedEnemyCount;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class CoopTests
{
    /// <summary>
    /// The local player becomes this machine's identity. Passing master as local makes this machine
    /// the host; passing the other player makes it a client.
    /// </summary>
    static Room Join(PhotonPlayer master, PhotonPlayer other, PhotonPlayer local)
    {
        var room = new Room("room-" + Guid.NewGuid());
        room.Players.Add(master);
        room.Players.Add(other);
        room.MasterClient = master;
        PhotonNetwork.JoinRoom(room, local);
        return room;
    }

    /// <summary>
    /// Registers a local character with a CharacterUI so that tests can read the notifications it
    /// receives.
    /// </summary>
    static CharacterUI AddLocalPlayer()
    {
        var me = new GameObject("Player").AddComponent<Character>();
        me.SetUID(new UID("player"));
        me.CharacterUI = me.gameObject.AddComponent<CharacterUI>();
        CharacterManager.Instance.AddCharacter(me);
        return me.CharacterUI;
    }

    /// <summary>
    /// Counts root objects with "_x" in their name, so it expects copies at root level.
    /// </summary>
    static int CopyCount(Scene s)
    {
        return s.GetRootGameObjects().Count(g => g.name.Contains("_x"));
    }

    [Fact]
    public void HostPublishesSettingsWarnsAndHoldsBackCopiesForPlayersWithoutTheMod()
    {
        Run.Start();
        CharacterUI ui = AddLocalPlayer();
        var host = new PhotonPlayer(1, "Host");
        Room room = Join(host, new PhotonPlayer(2, "Guest"), host);
        // Ten simulated seconds give the host time to see that the guest never published
        // "iec.ver".
        EngineLoop.Run(10f);
        Assert.Equal(NetSync.PROTOCOL, host.CustomProperties["iec.ver"]);
        Assert.Equal(EnemySettings.FromConfig().Serialize(), room.CustomProperties["iec.cfg"]);
        Assert.Single(ui.Notifications, n => n.Contains("Guest doesn't have More Enemies"));

        Scene area = Host.NewArea("Forest", 5);
        Host.AddEnemy("Wolf", Character.Factions.Bandits, 0f, 0f, 101);
        SceneManager.Loaded(area);
        Assert.Equal(0, CopyCount(area));
        Assert.Contains("Guest doesn't have More Enemies, so no extra enemies were added", Run.Log);
        // When a player lacks the mod, the host creates no copies, its manifest has an empty copy
        // list, and the settings it publishes for the area are disabled.
        Assert.Equal("Forest|1|", room.CustomProperties["iec.man"]);
        // The area value is "Forest|" followed by the serialized settings; Substring(7) strips
        // those seven characters.
        Assert.False(EnemySettings.Deserialize(((string)room.CustomProperties["iec.area"]).Substring(7)).Enabled);
    }

    [Fact]
    public void ClientUsesHostsAreaSettingsAndMatchesItsCopyList()
    {
        Run.Start();
        AddLocalPlayer();
        var host = new PhotonPlayer(1, "Host");
        var guest = new PhotonPlayer(2, "Guest");
        Room room = Join(host, guest, guest);
        // A standard multiplier of 3 gives Wolf and Bear two copies each, so the client first
        // makes 4 copies.
        var hostSettings = new EnemySettings { Enabled = true, StandardMultiplier = 3, UniqueMultiplier = 1, BossMultiplier = 1, MaxMultiplier = 10, Spacing = 2f, ExcludedNames = "", IncludedNames = "" };
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "iec.area", "Forest|" + hostSettings.Serialize() } });

        Scene area = Host.NewArea("Forest", 5);
        Host.AddEnemy("Wolf", Character.Factions.Bandits, 0f, 0f, 101);
        Host.AddEnemy("Bear", Character.Factions.Bandits, 20f, 0f, 102);
        SceneManager.Loaded(area);
        Assert.Equal(4, CopyCount(area));
        Assert.NotNull(CharacterManager.Instance.GetCharacter("Wolf_101_x2"));

        // The test reads this manifest as index:copies, so Wolf keeps 1 and Bear wants 3. From 2
        // and 2, the client removes one Wolf copy and lacks one Bear copy, leaving 3.
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "iec.man", "Forest|2|0:1,1:3" } });
        EngineLoop.Run(1.5f);
        Assert.Equal(3, CopyCount(area));
        Assert.Contains("removed 1 extra, 1 copies are missing here", Run.Log);
        Assert.Equal(NetSync.PROTOCOL, guest.CustomProperties["iec.ver"]);
    }

    [Fact]
    public void ClientLeavesEnemiesAloneWithoutTheHostsMod()
    {
        Run.Start();
        var guest = new PhotonPlayer(2, "Guest");
        Join(new PhotonPlayer(1, "Host"), guest, guest);
        Scene area = Host.NewArea("Forest", 5);
        Host.AddEnemy("Wolf", Character.Factions.Bandits, 0f, 0f, 101);
        SceneManager.Loaded(area);
        Assert.Equal(0, CopyCount(area));
        Assert.Contains("[Forest] The host doesn't have More Enemies - leaving enemies alone.", Run.Log);
    }

    [Fact]
    public void WireFormatsRoundTripAndRejectOtherBuilds()
    {
        var s = new EnemySettings { Enabled = true, StandardMultiplier = 4, MaxMultiplier = 500, Spacing = 2.5f, ExcludedNames = "a\u001Fb", IncludedNames = "", RollSeed = -7 };
        EnemySettings back = EnemySettings.Deserialize(s.Serialize());
        Assert.Equal(4, back.StandardMultiplier);
        Assert.Equal(100, back.MaxMultiplier);
        Assert.Equal(2.5f, back.Spacing);
        Assert.Equal("a,b", back.ExcludedNames);
        Assert.Equal(-7, back.RollSeed);
        // A changed first character or a too-short string makes Deserialize return null.
        Assert.Null(EnemySettings.Deserialize("3" + s.Serialize().Substring(1)));
        Assert.Null(EnemySettings.Deserialize("4\u001F1"));
    }
}
