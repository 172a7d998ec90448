/*
 * Checks the Photon wrapper layer against the stub server. A `Matchmaker` subclass records each
 * matchmaker event as text, with the player's nickname added when the argument is a player, and
 * `Wait` runs frames until a given entry appears. The tests cover connecting, joining and leaving
 * rooms, reusing a room of the same race type and map, saving player properties, and the static
 * spawn event for local and remote instantiation.
 */
using ExitGames.Client.Photon;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class PhotonTests : WorldTest
{
    class Matchmaker : PhotonMatchmakerBehaviour
    {
        public readonly List<string> events = new List<string>();

        protected override void OnMatchmakerEvent<T>(MatchmakerEventType e, T arg)
        {
            base.OnMatchmakerEvent(e, arg);
            // An event entry is the event name, plus a space and the nickname when the argument is
            // a `PhotonPlayer`, such as "PLAYER_CONNECTED Bob".
            events.Add(e + (arg is PhotonPlayer p ? " " + p.NickName : ""));
        }
    }

    /// <summary>
    /// The event name is the failure message, so a timeout shows which event never came.
    /// </summary>
    static void Wait(Matchmaker m, string e) { Assert.True(FrameLoop.RunUntil(() => m.events.Contains(e), 1f), e); }

    [Fact]
    public void MatchmakerConnectsJoinsSeesPlayersAndDisconnects()
    {
        var m = Add<Matchmaker>("matchmaker");
        m.Connect(Build.MultiplayerVersion);
        Wait(m, "CONNECTED");
        m.JoinRace(RoomType.RACE, "Harbor", 2);
        Wait(m, "ROOM_JOINED");
        // The room's capacity is the player count given to `JoinRace`, and the first player in is
        // the master client.
        Assert.Equal(2, PhotonNetwork.room.maxPlayers);
        Assert.True(PhotonNetwork.player.isMasterClient);

        var bob = PhotonServer.JoinRemotePlayer("Bob");
        Wait(m, "PLAYER_CONNECTED Bob");
        Assert.Equal(2, PhotonNetwork.room.playerCount);
        PhotonServer.LeaveRemotePlayer(bob);
        Wait(m, "PLAYER_DISCONNECTED Bob");

        m.Disconnect();
        Wait(m, "DISCONNECTED");
        Assert.False(PhotonNetwork.inRoom);
        m.Connect(Build.MultiplayerVersion);
        FrameLoop.Step(); FrameLoop.Step();
        // Connection is lost two frames after connecting, while still connecting or just
        // connected, and must still be reported as CONNECTION_LOST.
        PhotonServer.LoseConnection();
        Wait(m, "CONNECTION_LOST");
        Assert.False(PhotonNetwork.connected);
    }

    static void Join(Matchmaker m, RoomType type)
    {
        // Clears old entries so `Wait` cannot match a CONNECTED or ROOM_JOINED from an earlier
        // join.
        m.events.Clear();
        m.Connect(Build.MultiplayerVersion);
        Wait(m, "CONNECTED");
        m.JoinRace(type, "Harbor", 3);
        Wait(m, "ROOM_JOINED");
    }

    [Fact]
    public void PlayersOfOneRaceMeetInItsRoom()
    {
        var m = Add<Matchmaker>("matchmaker");
        Join(m, RoomType.RACE);
        string harbor = PhotonNetwork.room.name;
        PhotonServer.JoinRemotePlayer("Bob");
        FrameLoop.Step(); FrameLoop.Step();
        m.Disconnect();
        Wait(m, "DISCONNECTED");

        Join(m, RoomType.TIME_TRIAL);
        // A time trial on the same map gets a different room from a race.
        Assert.NotEqual(harbor, PhotonNetwork.room.name);
        m.Disconnect();
        Wait(m, "DISCONNECTED");

        Join(m, RoomType.RACE);
        Assert.Equal(harbor, PhotonNetwork.room.name);
        // Rejoining a race on the same map finds Bob's room: two players, and Ann is no longer
        // master.
        Assert.Equal(2, PhotonNetwork.room.playerCount);
        Assert.False(PhotonNetwork.player.isMasterClient);
    }

    [Fact]
    public void PlayerHolderSavesWhatWithReadsBack()
    {
        var saved = PhotonPlayerHolder.With(PhotonNetwork.player);
        saved.Nickname = "Ann";
        saved.Car = 3;
        saved.TuningState = "1,2,0";
        // Values set on the holder are written by `Save`, and a new holder for the same player
        // reads them back.
        saved.Save();

        var read = PhotonPlayerHolder.With(PhotonNetwork.player);
        Assert.Equal("Ann", read.Nickname);
        Assert.Equal(3, read.Car);
        Assert.Equal("1,2,0", read.TuningState);
        // A remote player's "car" property is read the same way.
        Assert.Equal(3, PhotonPlayerHolder.With(PhotonServer.JoinRemotePlayer("Bob", new Hashtable { { "car", 3 } })).Car);
    }

    [Fact]
    public void SpawnControllerTellsOfEachInstantiatedCarAndItsSender()
    {
        var prefab = Obj("Taxi");
        prefab.AddComponent<MultiplayerSpawnController>();
        Resources.Register("Cars/Taxi", prefab);
        var spawned = new List<(GameObject, PhotonPlayer)>();
        PlayerInstantiated handler = (car, info) => spawned.Add((car, info.sender));
        // The event is static, so the handler is removed in `finally` to keep it from firing in
        // later tests.
        MultiplayerSpawnController.onPlayerInstantiated += handler;
        try
        {
            var mine = PhotonNetwork.Instantiate("Cars/Taxi", new Vector3(5, 0, 0), Quaternion.identity, 0);
            var bob = new PhotonPlayer(false);
            var his = PhotonServer.InstantiateRemote(bob, "Cars/Taxi", Vector3.zero, Quaternion.identity);
            // Both the local and the remote spawn raise the event once, in order, each with its
            // own sender.
            Assert.Equal(new[] { (mine, PhotonNetwork.player), (his, bob) }, spawned);
            Assert.Equal(new Vector3(5, 0, 0), mine.transform.position);
        }
        finally
        {
            MultiplayerSpawnController.onPlayerInstantiated -= handler;
        }
    }
}
