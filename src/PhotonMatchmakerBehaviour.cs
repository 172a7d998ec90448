using ExitGames.Client.Photon;
using UnityEngine;

public enum MatchmakerEventType
{
    CONNECTED,
    ROOM_JOINED,
    FAIL_TO_JOIN_ROOM,
    DISCONNECTED,
    CONNECTION_LOST,
    PLAYER_CONNECTED,
    PLAYER_DISCONNECTED
}

/// <summary>
/// One value per multiplayer mode: players meet only in rooms of their own mode.
/// </summary>
public enum RoomType
{
    RACE,
    TIME_TRIAL
}

public static class Build
{
    /// <summary>
    /// Clients meet only when they share this version.
    /// </summary>
    public const string MultiplayerVersion = "1.0";
}

/// <summary>
/// Gets the player into a race's room through Photon and turns PUN's callbacks into matchmaker
/// events for the race controllers.
/// </summary>
public class PhotonMatchmakerBehaviour : Photon.PunBehaviour
{
    const string ROOM_TYPE_PROPERTY = "type";
    const string RACE_NAME_PROPERTY = "race";

    Hashtable joiningRace;
    byte joiningMaxPlayers;

    public void Connect(string version)
    {
        PhotonNetwork.ConnectUsingSettings(version);
    }

    /// <summary>
    /// Joins a room of this race type and name with a free place, or creates one for maxPlayers.
    /// </summary>
    public void JoinRace(RoomType type, string raceName, byte maxPlayers)
    {
        joiningRace = new Hashtable { { ROOM_TYPE_PROPERTY, (int)type }, { RACE_NAME_PROPERTY, raceName } };
        joiningMaxPlayers = maxPlayers;
        PhotonNetwork.JoinRandomRoom(joiningRace, maxPlayers);
    }

    public void Disconnect()
    {
        PhotonNetwork.Disconnect();
    }

    protected virtual void OnMatchmakerEvent<T>(MatchmakerEventType e, T arg)
    {
        Debug.Log(name + " : Matchmaker event : " + e + ", arg : " + arg);
    }

    public override void OnConnectedToMaster()
    {
        OnMatchmakerEvent<object>(MatchmakerEventType.CONNECTED, null);
    }

    public override void OnJoinedRoom()
    {
        joiningRace = null;
        OnMatchmakerEvent<object>(MatchmakerEventType.ROOM_JOINED, PhotonNetwork.room.name);
    }

    /// <summary>
    /// No room has a free place: only the matchmaker that asked creates one.
    /// </summary>
    public override void OnPhotonRandomJoinFailed(object[] codeAndMsg)
    {
        if (joiningRace != null)
        {
            PhotonNetwork.CreateRoom(null, new RoomOptions
            {
                MaxPlayers = joiningMaxPlayers,
                CustomRoomProperties = joiningRace,
                CustomRoomPropertiesForLobby = new[] { ROOM_TYPE_PROPERTY, RACE_NAME_PROPERTY }
            }, null);
        }
    }

    public override void OnPhotonCreateRoomFailed(object[] codeAndMsg)
    {
        if (joiningRace != null)
        {
            joiningRace = null;
            OnMatchmakerEvent(MatchmakerEventType.FAIL_TO_JOIN_ROOM, codeAndMsg);
        }
    }

    public override void OnDisconnectedFromPhoton()
    {
        OnMatchmakerEvent<object>(MatchmakerEventType.DISCONNECTED, null);
    }

    public override void OnConnectionFail(DisconnectCause cause)
    {
        OnMatchmakerEvent(MatchmakerEventType.CONNECTION_LOST, cause);
    }

    public override void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        OnMatchmakerEvent(MatchmakerEventType.PLAYER_CONNECTED, newPlayer);
    }

    public override void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
    {
        OnMatchmakerEvent(MatchmakerEventType.PLAYER_DISCONNECTED, otherPlayer);
    }
}
