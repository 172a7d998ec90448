/*
 * Checks multiplayer races and time trials from the race point to the return to free roam. Each
 * test builds a `RaceScene` with 1000 money, places one race point through `Point`, and records
 * the free-roam car so it can check that car is hidden and then restored. `EnterAndJoin` goes
 * through the enter, start and nickname steps until a room is joined and closed; the stub Photon
 * server then lets a remote player "Bob" join, spawn a car, leave or lose the connection. The
 * tests check money, the countdown, leaderboard rows and the cleanup after normal exits, early
 * exits and lost connections.
 */
using EVP;
using ExitGames.Client.Photon;
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

public class MultiplayerTests : WorldTest
{
    RaceScene scene;
    Transform freeRoamCar;
    PhotonPlayer bob;

    /// <summary>
    /// Builds a fresh scene with the two car models and one race point of type `T`. It runs one
    /// frame so the point is set up, then captures the free-roam car before any race replaces it.
    /// </summary>
    T Point<T>(Action<T> setup) where T : Component
    {
        scene = new RaceScene(1000, "Taxi", "Police");
        var point = scene.AddRace(typeof(T).Name, setup);
        FrameLoop.Step();
        freeRoamCar = scene.game.GetPlayerCar();
        return point;
    }

    void Click(Button button) { button.onClick.Invoke(); }
    Transform Spawn(int i) { return scene.spawnPoints.GetChild(i); }
    /// <summary>
    /// True once the player's current car accepts driver input, which marks the end of the
    /// countdown.
    /// </summary>
    bool InputOn { get { return scene.game.GetPlayerCar().GetComponent<VehicleStandardInput>().enabled; } }
    /// <summary>
    /// True while the countdown text is non-empty.
    /// </summary>
    bool CountingDown { get { return scene.ui.countDownText.text != ""; } }

    /// <summary>OnCarEnter, start, the nickname; then the room is joined, filled by Bob when he plays, and READY.</summary>
    void EnterAndJoin(Component point, bool withBob)
    {
        point.SendMessage("OnCarEnter");
        Click(scene.info.startButton.GetComponent<Button>());
        // The nickname field starts with "Player", and the name typed before confirming is the one
        // sent as the Photon nickname.
        Assert.Equal("Player", scene.ui.nicknameField.text);
        scene.ui.nicknameField.text = "Ann";
        Click(scene.ui.enterNicknameButton);
        Assert.True(FrameLoop.RunUntil(() => PhotonNetwork.inRoom, 1f));
        Assert.Equal("Ann", PhotonNetwork.player.NickName);
        // Bob's "car" property is the car index he joins with.
        if (withBob) bob = PhotonServer.JoinRemotePlayer("Bob", new Hashtable { { "car", 1 } });
        // The room closes once it is full, which the tests treat as ready.
        Assert.True(FrameLoop.RunUntil(() => !PhotonNetwork.room.open, 1f));
    }

    [Fact]
    public void MultiplayerRaceRunsWithARemotePlayerToTheFinishAndBack()
    {
        bool finished = false;
        int started = 0;
        var race = Point<RaceControllerMultiplayer>(r =>
        {
            r.countDownSeconds = 2; r.resetSeconds = 20f;
            r.mainEvents.onRaceStart.AddListener(() => started++);
            r.mainEvents.onRaceEnd.AddListener(() => finished = true);
        });
        EnterAndJoin(race, true);
        Transform car = scene.game.GetPlayerCar();
        // Entering the race costs 250 of the 1000.
        Assert.Equal(750, scene.money.Money);
        // The race gives the player a new car at the first spawn point and hides the free-roam
        // car.
        Assert.NotSame(freeRoamCar, car);
        Assert.False(freeRoamCar.gameObject.activeSelf);
        Assert.Equal(Spawn(0).position, car.position);
        // Bob's car comes after the master's countdown message.
        Assert.True(FrameLoop.RunUntil(() => CountingDown, 1f));
        Transform bobCar = PhotonServer.InstantiateRemote(bob, "Cars/Police", Spawn(1).position, Spawn(1).rotation).transform;

        Assert.True(FrameLoop.RunUntil(() => InputOn, 5f));
        // Bob's countdown ends too, and his client also sends StartRace.
        race.photonView.RPC("StartRace", PhotonTargets.AllViaServer);
        FrameLoop.Step();
        Assert.Equal(1, started);
        bobCar.position = new Vector3(50, 0, 0);
        FrameLoop.Run(0.5f);
        // Row objects are captured once; later asserts read the same rows after Bob leaves.
        var rows = scene.ui.leaderboardContainer.Cast<Transform>().Select(t => t.GetComponent<LeaderboardPlayerHolder>()).ToArray();
        Assert.Equal(new[] { "Bob", "Ann" }, rows.Take(2).Select(r => r.nameText.text));
        // Bob, moved to x 50, leads, and his row shows the distance as "-50.0m", which puts Ann
        // last of two.
        Assert.Equal("-50.0m", rows[0].distantionText.text);
        Assert.Equal("2 / 2", scene.ui.positionText.text);

        // Drives Bob through every track point after the first and back to the first, a full lap,
        // with two frames per point.
        foreach (var p in RaceScene.TrackPoints.Skip(1).Concat(RaceScene.TrackPoints.Take(1)))
        {
            bobCar.position = p;
            FrameLoop.Step(); FrameLoop.Step();
        }
        PhotonServer.LeaveRemotePlayer(bob);
        FrameLoop.Run(0.5f);
        // Bob's car is destroyed once he leaves, and only his row shows the disconnected marker.
        Assert.False(bobCar);
        Assert.True(rows[0].disconnectedImage.gameObject.activeSelf);
        Assert.False(rows[1].disconnectedImage.gameObject.activeSelf);
        // Ann is driven until the race ends. Bob finished first, so she gets the fail screen and
        // 125 for her place.
        Assert.True(FrameLoop.RunUntil(() => { scene.DrivePlayer(1f); return finished; }, 60f));
        Assert.True(scene.ui.failUI.activeSelf);
        Assert.Equal(750 + 125, scene.money.Money);

        // Waiting for the car to stop makes its final position stable before it is compared with
        // the free-roam car.
        Assert.True(FrameLoop.RunUntil(() => car.GetComponent<VehicleController>().speed == 0f, 5f));
        Vector3 end = car.position;
        race.EndRace();
        Assert.True(FrameLoop.RunUntil(() => freeRoamCar.gameObject.activeSelf, 1f));
        FrameLoop.Step();
        Assert.False(car);
        // The free-roam car reappears where the race car stopped, and the race car is destroyed.
        Assert.Equal(end, freeRoamCar.position);
        Assert.Same(freeRoamCar, scene.game.GetPlayerCar());
        race.OnCarEnter();
        // After a finished race the start is locked.
        Assert.False(scene.info.startButton.activeSelf);
        Assert.True(scene.info.lockedObject.activeSelf);
    }

    [Fact]
    public void LeavingBeforeTheRoomIsReadyResetsAtOnceWithoutALock()
    {
        int entered = 0;
        var race = Point<RaceControllerMultiplayer>(r => r.mainEvents.onRaceEnter.AddListener(() => entered++));
        race.OnCarEnter();
        Click(scene.info.startButton.GetComponent<Button>());
        // `ExitRace(false)` before the nickname step: the start button is offered again with no
        // lock, no money is taken, and `onRaceEnter` fires for both attempts.
        race.ExitRace(false);
        race.OnCarEnter();
        Assert.True(scene.info.startButton.activeSelf);
        Click(scene.info.startButton.GetComponent<Button>());
        Assert.Equal(2, entered);
        Assert.Equal(1000, scene.money.Money);
    }

    [Fact]
    public void ExitingRightAfterTheNicknameLeavesNoRoomForTheRetry()
    {
        var race = Point<RaceControllerMultiplayer>(r => r.customSunPosition = true);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            race.OnCarEnter();
            Click(scene.info.startButton.GetComponent<Button>());
            Click(scene.ui.enterNicknameButton);
            // Only the first attempt exits; the second stays in its room.
            if (attempt == 0) race.ExitRace(false);
            FrameLoop.Run(1f);
            // The world's sun turns on from where it was.
            if (attempt == 0) Assert.InRange(scene.sun.transform.eulerAngles.x, 50f, 51f);
        }
        // One player in the room shows the first attempt's room was left, not joined as well.
        Assert.Equal(1, PhotonNetwork.room.playerCount);
        Assert.Equal(1000, scene.money.Money);
        // The retry's room fills and counts down.
        PhotonServer.JoinRemotePlayer("Bob");
        Assert.True(FrameLoop.RunUntil(() => CountingDown, 5f));
    }

    [Fact]
    public void ExitingATimeTrialAtTheNicknameKeepsTheWorldsSun()
    {
        var trial = Point<TimeTrialControllerMultiplayer>(t => t.customSunPosition = true);
        trial.OnCarEnter();
        Click(scene.info.startButton.GetComponent<Button>());
        Click(scene.ui.enterNicknameButton);
        trial.ExitRace(false);
        FrameLoop.Run(1f);
        Assert.InRange(scene.sun.transform.eulerAngles.x, 50f, 51f);
    }

    /// <summary>The connection is lost in the countdown: the race ends in free roam and does not start later.</summary>
    void LoseConnectionInTheCountdown(UnityEvent onRaceStart)
    {
        int started = 0;
        onRaceStart.AddListener(() => started++);
        Assert.True(FrameLoop.RunUntil(() => CountingDown, 5f));
        PhotonServer.LoseConnection();
        Assert.True(FrameLoop.RunUntil(() => freeRoamCar.gameObject.activeSelf, 1f));
        FrameLoop.Run(5f);
        Assert.Same(freeRoamCar, scene.game.GetPlayerCar());
        Assert.Equal(0, started);
    }

    [Fact]
    public void ALostConnectionInTheCountdownEndsTheRaceAndTakesTheRoomsCars()
    {
        // A free race, and no day cycle.
        var race = Point<RaceControllerMultiplayer>(r => { r.countDownSeconds = 2; r.info.free = true; r.sunTransform = null; });
        EnterAndJoin(race, true);
        var bobCar = PhotonServer.InstantiateRemote(bob, "Cars/Police", Spawn(1).position, Spawn(1).rotation);
        LoseConnectionInTheCountdown(race.mainEvents.onRaceStart);
        // The lost connection also destroys Bob's car.
        Assert.False(bobCar);
        Assert.Equal(1000, scene.money.Money);
    }

    [Fact]
    public void ALostConnectionInTheTimeTrialCountdownSendsNoFinish()
    {
        var trial = Point<TimeTrialControllerMultiplayer>(t =>
        {
            // A free race, and no day cycle.
            t.opponentsCount = 0; t.countDownSeconds = 1; t.raceTime = 2; t.info.free = true; t.sunTransform = null;
            t.coinsSpawnPoints = Obj("Spots").transform; t.coinsContainer = Obj("Coins").transform; t.staticCoin = Obj("Static coin");
        });
        EnterAndJoin(trial, false);
        // The printed output must have no finish message, since the trial never started.
        string printed = Printed(() => LoseConnectionInTheCountdown(trial.mainEvents.onRaceStart));
        Assert.DoesNotContain("MULTIPLAYER_RACE_FINISH", printed);
        Assert.Equal(1000, scene.money.Money);
    }

    [Fact]
    public async Task TimeTrialPlacesCoinsPaysTheirRewardsWhenTheTimerEndsAndRespawns()
    {
        string rewardShown = null;
        int started = 0;
        // Makes a parent with `count` children spaced 10 apart on x at z 20, each set active or
        // inactive.
        Transform Children(string name, int count, bool active)
        {
            var parent = Obj(name).transform;
            for (int i = 0; i < count; i++) Obj(name + i, parent, new Vector3(10 * i, 0, 20)).SetActive(active);
            return parent;
        }
        var trial = Point<TimeTrialControllerMultiplayer>(t =>
        {
            t.opponentsCount = 1; t.countDownSeconds = 1; t.raceTime = 10;
            t.mainEvents.onRaceStart.AddListener(() => started++);
            t.coinsSpawnPoints = Children("Spot", 3, true);
            // Three spots for three coins, so every spot must be used exactly once.
            t.coinsContainer = Children("Coin", 3, false);
            t.staticCoin = Obj("Static coin");
            t.staticCoin.SetActive(false);
            t.respawnSections = Children("Section", 2, true);
            t.timerColorGradient.colorKeys = new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.green, 0.5f), new GradientColorKey(Color.green, 1f) };
            t.onRewardChanged.AddListener(r => rewardShown = r);
        });
        trial.OnCarEnter();
        // The race point shows the trial's cost range before entry.
        Assert.Equal("0 - 500", scene.info.costText.text);
        // With as many spots as coins, a spot picking that never ends fails here instead of hanging.
        await Task.Run(() => EnterAndJoin(trial, true)).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(FrameLoop.RunUntil(() => trial.staticCoin.activeSelf, 1f));
        // Every coin is placed on a spot, so the sorted x values of coins and spots match.
        Assert.Equal(trial.coinsSpawnPoints.Cast<Transform>().Select(s => s.position.x).OrderBy(x => x),
            trial.coinsContainer.Cast<Transform>().Select(c => c.position.x).OrderBy(x => x));

        // Bob's car comes after the master's countdown message.
        Assert.True(FrameLoop.RunUntil(() => CountingDown, 1f));
        PhotonServer.InstantiateRemote(bob, "Cars/Police", Spawn(1).position, Spawn(1).rotation);
        Assert.True(FrameLoop.RunUntil(() => InputOn, 3f));
        // Bob's countdown ends too, and his client also sends StartRace.
        trial.photonView.RPC("StartRace", PhotonTargets.AllViaServer);
        FrameLoop.Run(1f);
        Assert.Equal(1, started);
        var rows = scene.ui.leaderboardContainer.Cast<Transform>().Select(t => t.GetComponent<LeaderboardPlayerHolder>().nameText.text);
        // Row order is not fixed here, so only the two names are compared.
        Assert.Equal(new[] { "Ann", "Bob" }, rows.Take(2).OrderBy(n => n));
        // The gradient is green from its middle to its end, so a fresh timer shows pure green.
        Assert.Equal(Color.green, scene.ui.timerText.color);
        // A regular coin and the static coin together make the reward "1500", and each picked coin
        // is hidden.
        trial.OnCoinCapture(1);
        trial.OnStaticCoinCapture();
        Assert.Equal("1500", rewardShown);
        Assert.False(trial.coinsContainer.GetChild(1).gameObject.activeSelf);
        Assert.False(trial.staticCoin.activeSelf);
        FrameLoop.Step();
        // Two captures are counted out of four pickups, the three coins plus the static one.
        Assert.Equal("2 / 4", scene.ui.detailText.text);

        scene.DrivePlayer(1f);
        FrameLoop.Run(1f);
        // Respawning to section 1 puts the car at that section and stops it.
        trial.OnCarRespawn(1);
        Assert.Equal(trial.respawnSections.GetChild(1).position, scene.game.GetPlayerCar().position);
        Assert.Equal(0f, scene.game.GetPlayerCar().GetComponent<VehicleController>().speed);

        // The timer gains red as it runs toward the red end of the gradient, and input turns off
        // when it ends.
        Assert.True(FrameLoop.RunUntil(() => scene.ui.timerText.color.r > 0f, 10f));
        Assert.True(FrameLoop.RunUntil(() => !InputOn, 10f));
        Assert.True(scene.ui.successUI.activeSelf);
        Assert.Equal("1500", scene.ui.rewardCostText.text);
        // Entry cost 250 and the reward 1500 is paid as the trial ends in success.
        Assert.Equal(1000 - 250 + 1500, scene.money.Money);
    }
}
