// Stand-ins for the game's own classes that the mod patches: the portal, the HUD, and the
// networking records of the server. Written from the mod's and the host's calls; the host fills
// their public fields in place of the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public Color m_colorUnconnected = Color.white;
    public Color m_colorTargetfound = Color.white;
    public Component m_target_found;

    private void Awake()
    {
    }
}

public class Hud : MonoBehaviour
{
    public GameObject m_teleportingProgress;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
    }

    /// <summary>
    /// Shows the teleport screen while the local player is teleporting and hides it otherwise.
    /// </summary>
    private void Update()
    {
        bool teleporting = Player.m_localPlayer != null && Player.m_localPlayer.m_teleporting;
        if (m_teleportingProgress != null && m_teleportingProgress.activeSelf != teleporting)
        {
            m_teleportingProgress.SetActive(teleporting);
        }
    }

    private void OnDestroy()
    {
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_teleporting;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID left, ZDOID right) => left.Equals(right);
    public static bool operator !=(ZDOID left, ZDOID right) => !left.Equals(right);
}

/// <summary>
/// A networked record; the host moves it with SetPosition.
/// </summary>
public class ZDO
{
    private Vector3 position;

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    public ZDOID m_uid;

    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
}

/// <summary>
/// Holds the records; ForceSendZDO queues a record to be sent to every peer, where the host reads it.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();
    private readonly Dictionary<ZDOID, ZDO> records = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateZDO(ZDOID id, Vector3 position)
    {
        ZDO zdo = new ZDO(id);
        zdo.SetPosition(position);
        records[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        records.TryGetValue(id, out ZDO zdo);
        return zdo;
    }

    public void ForceSendZDO(ZDOID id)
    {
        if (records.ContainsKey(id))
        {
            m_forceSent.Add(id);
        }
    }
}

public class ZNetPeer
{
    public ZDOID m_characterID;
    public bool m_ready;

    public bool IsReady() => m_ready;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNet : MonoBehaviour
{
    public bool m_isServer;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    private void Update()
    {
    }

    private void OnDestroy()
    {
    }
}
