/*
 * Stand-in for Photon's networking (PhotonNetwork, Room, PhotonPlayer, PhotonView and the
 * Hashtable of custom properties). The server is not rebuilt: one in-process room, which the
 * host's part of a run joins, holds the players, the master client and the custom properties.
 */
using System.Collections.Generic;
using System.Linq;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { return TryGetValue(key, out object v) ? v : null; }
            set { base[key] = value; }
        }
    }
}

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
    }
}

public sealed class PhotonView : UnityEngine.MonoBehaviour
{
    private int m_viewID;
    public int ownerId;

    /// <summary>A view with an id is listed by the networking peer under that id.</summary>
    public int viewID
    {
        get { return m_viewID; }
        set
        {
            Dictionary<int, PhotonView> list = PhotonNetwork.Peer.photonViewList;
            if (list.TryGetValue(m_viewID, out PhotonView old) && ReferenceEquals(old, this)) list.Remove(m_viewID);
            m_viewID = value;
            if (value != 0) list[value] = this;
        }
    }

    public int CreatorActorNr { get { return m_viewID / PhotonNetwork.MAX_VIEW_IDS; } }

    /// <summary>Scene objects (owner 0) belong to the master client; offline everything is ours.</summary>
    public bool isMine
    {
        get
        {
            if (!PhotonNetwork.inRoom || PhotonNetwork.offlineMode) return true;
            return ownerId == PhotonNetwork.player.ID || (ownerId == 0 && PhotonNetwork.isMasterClient);
        }
    }

    void OnDestroy()
    {
        Dictionary<int, PhotonView> list = PhotonNetwork.Peer.photonViewList;
        if (list.TryGetValue(m_viewID, out PhotonView v) && ReferenceEquals(v, this)) list.Remove(m_viewID);
    }
}

public sealed class NetworkingPeer
{
    internal readonly Dictionary<int, PhotonView> photonViewList = new Dictionary<int, PhotonView>();
}

public sealed class PhotonPlayer
{
    public int ID { get; }
    public string NickName { get; set; }
    public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
    public bool IsLocal { get { return ReferenceEquals(this, PhotonNetwork.player); } }

    public PhotonPlayer(int id, string nickName)
    {
        ID = id;
        NickName = nickName;
    }

    public void SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet, ExitGames.Client.Photon.Hashtable expectedValues = null, bool webForward = false)
    {
        Room.Merge(CustomProperties, propertiesToSet);
    }
}

public sealed class Room
{
    public string Name { get; }
    public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
    public List<PhotonPlayer> Players { get; } = new List<PhotonPlayer>();
    public PhotonPlayer MasterClient { get; set; }

    public Room(string name) { Name = name; }

    /// <summary>Set values replace the stored ones; a null value removes its key.</summary>
    public void SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet, ExitGames.Client.Photon.Hashtable expectedValues = null, bool webForward = false)
    {
        Merge(CustomProperties, propertiesToSet);
    }

    internal static void Merge(ExitGames.Client.Photon.Hashtable into, ExitGames.Client.Photon.Hashtable values)
    {
        foreach (KeyValuePair<object, object> kv in values)
            if (kv.Value == null) into.Remove(kv.Key);
            else into[kv.Key] = kv.Value;
    }
}

public static class PhotonNetwork
{
    public const int MAX_VIEW_IDS = 1000;
    private static NetworkingPeer networkingPeer = new NetworkingPeer();
    internal static NetworkingPeer Peer { get { return networkingPeer; } }

    public static bool offlineMode { get; set; }
    public static Room room { get; private set; }
    public static PhotonPlayer player { get; private set; } = new PhotonPlayer(1, "");
    public static bool inRoom { get { return room != null; } }
    public static PhotonPlayer masterClient { get { return room?.MasterClient; } }
    public static bool isMasterClient { get { return inRoom && ReferenceEquals(masterClient, player); } }
    public static PhotonPlayer[] playerList { get { return room == null ? new[] { player } : room.Players.ToArray(); } }
    public static PhotonPlayer[] otherPlayers { get { return playerList.Where(p => !ReferenceEquals(p, player)).ToArray(); } }
    public static double time { get { return UnityEngine.Time.unscaledTime; } }

    /// <summary>The local player enters the room, which lists it among its players.</summary>
    public static void JoinRoom(Room joined, PhotonPlayer local)
    {
        room = joined;
        player = local;
        if (!joined.Players.Contains(local)) joined.Players.Add(local);
    }

    public static void LeaveRoom()
    {
        room = null;
        player = new PhotonPlayer(1, player.NickName);
    }
}
