// Stand-in for Photon PUN (classic API). Photon's cloud is a game server and is not rebuilt: this
// is a plain in-memory version on one machine, with the members the project calls. Not PUN.
using ExitGames.Client.Photon;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>The properties table: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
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

    /// <summary>PUN's callbacks, which the stand-in sends to every active MonoBehaviour that has them.</summary>
    public class PunBehaviour : MonoBehaviour
    {
        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnPhotonRandomJoinFailed(object[] codeAndMsg) { }
        public virtual void OnPhotonCreateRoomFailed(object[] codeAndMsg) { }
        public virtual void OnDisconnectedFromPhoton() { }
        public virtual void OnConnectionFail(DisconnectCause cause) { }
        public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }
        public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer) { }
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}

public enum PhotonTargets { All, AllViaServer }

public enum DisconnectCause { ServerTimeout }

public struct PhotonMessageInfo
{
    public readonly PhotonPlayer sender;

    public PhotonMessageInfo(PhotonPlayer sender) { this.sender = sender; }
}

public class PhotonPlayer
{
    public PhotonPlayer(bool isLocal) { this.isLocal = isLocal; }

    public int ID { get; internal set; } = -1;
    public bool isLocal { get; }
    public string NickName { get; set; } = "";
    public Hashtable CustomProperties { get; } = new Hashtable();

    /// <summary>The first player in the room.</summary>
    public bool isMasterClient
    {
        get { return PhotonNetwork.room != null && PhotonNetwork.room.players.FirstOrDefault() == this; }
    }

    /// <summary>Set at once on this machine, where every client reads them; a null value removes the key.</summary>
    public void SetCustomProperties(Hashtable propertiesToSet)
    {
        foreach (var p in propertiesToSet)
        {
            if (p.Value == null) CustomProperties.Remove(p.Key);
            else CustomProperties[p.Key] = p.Value;
        }
    }

    public override string ToString() { return "#" + ID + " '" + NickName + "'"; }
}

public class Room
{
    internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();
    internal string version;
    internal int lastActorId;
    internal string[] lobbyProperties;

    public string name { get; internal set; }
    public int maxPlayers { get; internal set; }
    public bool open { get; set; } = true;
    public Hashtable CustomProperties { get; internal set; } = new Hashtable();
    public int playerCount { get { return players.Count; } }
}

public class RoomOptions
{
    public byte MaxPlayers;
    public Hashtable CustomRoomProperties;
    /// <summary>The custom properties that JoinRandomRoom can filter on.</summary>
    public string[] CustomRoomPropertiesForLobby = new string[0];
}

public class TypedLobby
{
}

public class PhotonView : Photon.MonoBehaviour
{
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        PhotonNetwork.RPC(this, methodName, target, false, parameters);
    }
}

public static class PhotonNetwork
{
    internal static readonly List<Room> rooms = new List<Room>();
    static readonly List<KeyValuePair<int, Action>> messages = new List<KeyValuePair<int, Action>>();
    /// <summary>The objects that Instantiate made, with their owners: they go when their room is left.</summary>
    internal static readonly List<KeyValuePair<GameObject, PhotonPlayer>> instantiated = new List<KeyValuePair<GameObject, PhotonPlayer>>();
    static string gameVersion;
    static Handler handler;

    static PhotonNetwork()
    {
        FrameLoop.onReset += () =>
        {
            rooms.Clear();
            messages.Clear();
            instantiated.Clear();
            connected = connecting = false;
            room = null;
            player = new PhotonPlayer(true);
        };
    }

    public static bool connected { get; private set; }
    public static bool connecting { get; private set; }
    public static bool connectedAndReady { get { return connected; } }
    public static bool inRoom { get { return room != null; } }
    public static Room room { get; private set; }
    public static PhotonPlayer player { get; private set; } = new PhotonPlayer(true);

    /// <summary>
    /// Pumps the server's answers, each on a frame after it was sent, in the order sent. An answer
    /// that a disconnect ended on the way does not arrive.
    /// </summary>
    class Handler : UnityEngine.MonoBehaviour
    {
        void Update()
        {
            foreach (var m in messages.Where(m => m.Key < Time.frameCount).ToList())
                if (messages.Remove(m)) m.Value();
        }
    }

    internal static void Later(Action answer)
    {
        if (!handler) handler = new GameObject("PhotonMono").AddComponent<Handler>();
        messages.Add(new KeyValuePair<int, Action>(Time.frameCount, answer));
    }

    /// <summary>Sends the callback to every active MonoBehaviour that has it.</summary>
    internal static void Callback(string name, params object[] args)
    {
        foreach (var b in UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>())
            if (b) Messages.Send(b, name, args);
    }

    public static bool ConnectUsingSettings(string version)
    {
        gameVersion = version;
        connecting = true;
        Later(() =>
        {
            connecting = false;
            connected = true;
            Callback("OnConnectedToMaster");
        });
        return true;
    }

    /// <summary>Ends every request still pending; the room is left when the answer comes.</summary>
    public static void Disconnect()
    {
        messages.Clear();
        Later(() =>
        {
            Drop();
            Callback("OnDisconnectedFromPhoton");
        });
    }

    /// <summary>Leaves the room, destroying its networked objects at the end of the frame, and the connection.</summary>
    internal static void Drop()
    {
        messages.Clear();
        instantiated.ForEach(o => UnityEngine.Object.Destroy(o.Key));
        instantiated.Clear();
        room?.players.Remove(player);
        if (room != null && room.playerCount == 0) rooms.Remove(room);
        room = null;
        connected = connecting = false;
    }

    /// <summary>
    /// Joins an open room of this game version with a free place whose properties listed for the
    /// lobby match. Needs a connection.
    /// </summary>
    public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, byte expectedMaxPlayers)
    {
        if (!connected) return false;
        Later(() =>
        {
            Room found = rooms.FirstOrDefault(r => r.open && r.version == gameVersion && r.playerCount < r.maxPlayers
                && (expectedMaxPlayers == 0 || r.maxPlayers == expectedMaxPlayers)
                && expectedCustomRoomProperties.All(p => r.lobbyProperties.Contains(p.Key as string) && Equals(r.CustomProperties[p.Key], p.Value)));
            if (found == null) Callback("OnPhotonRandomJoinFailed", (object)new object[] { (short)32760, "No match found" });
            else Join(found);
        });
        return true;
    }

    /// <summary>Needs a connection.</summary>
    public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        if (!connected) return false;
        Later(() =>
        {
            roomName = roomName ?? Guid.NewGuid().ToString();
            if (rooms.Any(r => r.name == roomName))
            {
                Callback("OnPhotonCreateRoomFailed", (object)new object[] { (short)32766, "A game with this name exists already" });
                return;
            }
            var created = new Room { name = roomName, version = gameVersion, maxPlayers = roomOptions.MaxPlayers, CustomProperties = roomOptions.CustomRoomProperties ?? new Hashtable(), lobbyProperties = roomOptions.CustomRoomPropertiesForLobby };
            rooms.Add(created);
            Join(created);
        });
        return true;
    }

    static void Join(Room joined)
    {
        player.ID = ++joined.lastActorId;
        joined.players.Add(player);
        room = joined;
        Callback("OnJoinedRoom");
    }

    /// <summary>Loads the prefab through Resources and copies it, owned by the local player.</summary>
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group)
    {
        return Spawn(prefabName, position, rotation, player);
    }

    internal static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, PhotonPlayer owner)
    {
        GameObject copy = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(prefabName), position, rotation);
        instantiated.Add(new KeyValuePair<GameObject, PhotonPlayer>(copy, owner));
        var info = new PhotonMessageInfo(owner);
        foreach (var b in copy.GetComponents<UnityEngine.MonoBehaviour>()) Messages.Send(b, "OnPhotonInstantiate", info);
        return copy;
    }

    /// <summary>
    /// Calls the [PunRPC] method on the view's object: All at once, AllViaServer on the next frame
    /// as the server's echo. Needs a room.
    /// </summary>
    public static void RPC(PhotonView view, string methodName, PhotonTargets target, bool encrypt, params object[] parameters)
    {
        if (!inRoom) return;
        Action call = () =>
        {
            if (!view) return;
            foreach (var b in view.gameObject.GetComponents<UnityEngine.MonoBehaviour>())
            {
                var method = Messages.Find(b.GetType(), methodName, parameters.Length);
                if (method != null && method.IsDefined(typeof(PunRPC), true)) Messages.Call(method, b, parameters);
            }
        };
        if (target == PhotonTargets.All) call();
        else Later(call);
    }
}

/// <summary>
/// Stand-in only: the server side, through which the host or a test plays the other clients. Each
/// change reaches this client on a later frame, as from the server.
/// </summary>
public static class PhotonServer
{
    /// <summary>A remote player joins the local player's room.</summary>
    public static PhotonPlayer JoinRemotePlayer(string nickname, Hashtable properties = null)
    {
        var remote = new PhotonPlayer(false) { NickName = nickname };
        if (properties != null) remote.SetCustomProperties(properties);
        PhotonNetwork.Later(() =>
        {
            remote.ID = ++PhotonNetwork.room.lastActorId;
            PhotonNetwork.room.players.Add(remote);
            PhotonNetwork.Callback("OnPhotonPlayerConnected", remote);
        });
        return remote;
    }

    /// <summary>A remote player leaves the room, taking the objects it instantiated with it.</summary>
    public static void LeaveRemotePlayer(PhotonPlayer remote)
    {
        PhotonNetwork.Later(() =>
        {
            PhotonNetwork.room?.players.Remove(remote);
            foreach (var o in PhotonNetwork.instantiated.Where(o => o.Value == remote)) UnityEngine.Object.Destroy(o.Key);
            PhotonNetwork.instantiated.RemoveAll(o => o.Value == remote);
            PhotonNetwork.Callback("OnPhotonPlayerDisconnected", remote);
        });
    }

    /// <summary>A remote player's PhotonNetwork.Instantiate, as it arrives on this client.</summary>
    public static GameObject InstantiateRemote(PhotonPlayer owner, string prefabName, Vector3 position, Quaternion rotation)
    {
        return PhotonNetwork.Spawn(prefabName, position, rotation, owner);
    }

    public static void LoseConnection()
    {
        PhotonNetwork.Later(() =>
        {
            PhotonNetwork.Drop();
            PhotonNetwork.Callback("OnConnectionFail", DisconnectCause.ServerTimeout);
        });
    }
}
