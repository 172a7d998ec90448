/*
 * Checks the single-player race from the race point to the exit. `Race` builds a `RaceScene` with
 * a given balance and car models and adds a race point with two opponents, short preloader and
 * countdown times and a 20 second lock. `PressStart`, `StartRace` and `DriveToFinish` move the
 * player from the start button through the countdown to the end event. The tests check opponent
 * spawning and models, countdown text, payouts, the leaderboard, the wrong-way and finish-plane
 * displays, the lock after exit and front lights.
 */
using EVP;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RaceControllerTests : WorldTest
{
    RaceScene scene;
    RaceController race;
    /// <summary>
    /// Set by the race's end event and cleared by `DriveToFinish` before each drive.
    /// </summary>
    bool finished;

    RaceController Race(int balance, params string[] cars)
    {
        scene = new RaceScene(balance, cars.Length > 0 ? cars : new[] { "Taxi", "Police" });
        race = scene.AddRace<RaceController>("Race point", r =>
        {
            r.opponentsCount = 2; r.resetSeconds = 20f; r.preloaderSeconds = 1f; r.countDownSeconds = 2;
            r.mainEvents.onRaceEnd.AddListener(() => finished = true);
        });
        FrameLoop.Step();
        return race;
    }

    void PressStart()
    {
        race.OnCarEnter();
        scene.info.startButton.GetComponent<Button>().onClick.Invoke();
    }

    void StartRace()
    {
        PressStart();
        // The countdown is over once the player's car accepts input.
        Assert.True(FrameLoop.RunUntil(() => Player.GetComponent<VehicleStandardInput>().enabled, 5f));
    }

    void DriveToFinish(float holdSeconds = 0f)
    {
        finished = false;
        // Throttle stays at 0 until `hold`, which lets opponents pull ahead when a test needs a
        // lost race.
        float hold = Time.time + holdSeconds;
        Assert.True(FrameLoop.RunUntil(() => { scene.DrivePlayer(Time.time < hold ? 0f : 1f); return finished; }, 120f));
    }

    Transform Player { get { return scene.game.GetPlayerCar(); } }
    /// <summary>
    /// Every AI controller except the one on the player's current car.
    /// </summary>
    EVPSmartAICarController[] Opponents { get { return Object.FindObjectsOfType<EVPSmartAICarController>().Where(c => c.transform != Player).ToArray(); } }

    [Fact]
    public void RaceRunsFromTheRacePointToTheExitAndLocksTheStart()
    {
        Race(100);
        PressStart();
        // With only 100 money, pressing start spawns no opponents.
        Assert.Empty(Opponents);

        scene.money.AddMoney(150);
        PressStart();
        Assert.True(scene.ui.preloaderUI.activeSelf);
        Assert.False(Player.GetComponent<VehicleStandardInput>().enabled);
        Assert.Equal(scene.spawnPoints.GetChild(0).position, Player.position);
        // The player takes spawn 0 and the two opponents spawns 1 and 2, and input stays off
        // during the preloader.
        Assert.Equal(new[] { 1, 2 }.Select(i => scene.spawnPoints.GetChild(i).position), Opponents.Select(o => o.transform.position));

        // The preloader closes before the countdown shows "2".
        Assert.True(FrameLoop.RunUntil(() => scene.ui.countDownText.text == "2", 2f));
        Assert.False(scene.ui.preloaderUI.activeSelf);
        FrameLoop.Run(1f);
        // Opponents stay on their spawn points during the countdown.
        Assert.Equal(scene.spawnPoints.GetChild(1).position, Opponents[0].transform.position);
        Assert.True(FrameLoop.RunUntil(() => scene.ui.countDownText.text == "GO", 2f));
        Assert.True(Player.GetComponent<VehicleStandardInput>().enabled);
        FrameLoop.Run(3f);
        Assert.All(Opponents, o => Assert.True(o.controller.speed > 5f));
        var rows = scene.ui.leaderboardContainer.Cast<Transform>().Select(t => t.GetComponent<LeaderboardPlayerHolder>()).ToArray();
        Assert.Contains("Player", rows.Select(r => r.nameText.text));
        Assert.Matches("^[1-3] / 3$", scene.ui.positionText.text);
        // The leaderboard has a fourth row that stays hidden with three racers.
        Assert.False(rows[3].gameObject.activeSelf);

        DriveToFinish();
        Assert.True(scene.ui.successUI.activeSelf);
        // The player wins and the balance reaches the expected 250 + 500.
        Assert.Equal(250 + 500, scene.money.Money);

        var opponents = Opponents;
        race.ExitRace();
        FrameLoop.Step();
        // Exiting destroys the opponents, and the start stays locked for 20 seconds: hidden after
        // 19 and shown again by 21.
        Assert.All(opponents, o => Assert.False(o));
        race.OnCarEnter();
        Assert.False(scene.info.startButton.activeSelf);
        Assert.Equal("00:20", scene.info.lockTimerText.text);
        FrameLoop.Run(19f);
        Assert.False(scene.info.startButton.activeSelf);
        FrameLoop.Run(2f);
        Assert.True(scene.info.startButton.activeSelf);
    }

    [Fact]
    public void SecondRaceUpdatesItsLeaderboardAndPaysByItsOwnPosition()
    {
        Race(1000);
        // The player's car now updates after the race point, so the leaderboard's loop, run every
        // frame, sees the finish first and ends.
        race.leaderboardUpdateTime = 0f;
        scene.game.SetPlayerCar(Object.Instantiate(Resources.Load<GameObject>("Cars/Taxi")), true);
        StartRace();
        DriveToFinish();
        Assert.Equal(1500, scene.money.Money);
        race.ExitRace();
        // Waits out the 20 second lock so the second race can start.
        FrameLoop.Run(21f);

        StartRace();
        var firstRow = scene.ui.leaderboardContainer.GetChild(0).GetComponent<LeaderboardPlayerHolder>();
        FrameLoop.Run(1f);
        string before = firstRow.distantionText.text;
        FrameLoop.Run(1f);
        // Leaderboard distances keep updating in the second race.
        Assert.NotEqual(before, firstRow.distantionText.text);
        // Holding still for 8 seconds lets the opponents win, so this race pays the smaller amount
        // for a lower place.
        DriveToFinish(8f);
        Assert.True(scene.ui.failUI.activeSelf);
        Assert.Equal(1500 + 125, scene.money.Money);
    }

    [Theory]
    [InlineData(RaceController.AIRandomType.ALL_CARS, new[] { 0, 1, 2 })]
    [InlineData(RaceController.AIRandomType.EXCLUDE_PLAYER_CAR, new[] { 1, 2 })]
    [InlineData(RaceController.AIRandomType.ONLY_PLAYER_CAR, new[] { 0 })]
    public void OpponentsAreOfTheModelsTheirRandomTypeAllows(RaceController.AIRandomType type, int[] models)
    {
        // Three models make IDs 0, 1 and 2, with the player's own car expected to be ID 0.
        Race(1000, "Taxi", "Police", "Sports");
        race.randomType = type;
        race.opponentsCount = 3;
        PressStart();
        Assert.Equal(3, Opponents.Length);
        Assert.All(Opponents, o => Assert.Contains(o.GetComponent<CarDataHolder>().ID, models));
    }

    [Fact]
    public void WrongWayShowsWhenDrivingBackAndTheFinishPlaneOnTheLastLap()
    {
        Race(1000);
        race.info.laps = 2;
        StartRace();
        // Two frames after each move give the progress and display logic time to react.
        void Put(Vector3 p) { Player.position = p; FrameLoop.Step(); FrameLoop.Step(); }

        // One full lap and four more points; the finish plane stays hidden until the last lap is
        // reached.
        foreach (var p in RaceScene.TrackPoints.Concat(RaceScene.TrackPoints.Take(4)))
        {
            Assert.False(race.finishPlane.activeSelf);
            Put(p);
        }
        Assert.True(race.finishPlane.activeSelf);

        Assert.False(scene.ui.wrongWayUI.activeSelf);
        // Moving to x 50 and then to x 70 along z 100 counts as driving back, so the wrong-way
        // display shows after the second move.
        Put(new Vector3(50, 0, 100));
        Assert.False(scene.ui.wrongWayUI.activeSelf);
        Put(new Vector3(70, 0, 100));
        Assert.True(scene.ui.wrongWayUI.activeSelf);
    }

    [Fact]
    public void RacersFrontLightsFollowNightfall()
    {
        Race(1000);
        PressStart();
        var lights = Object.FindObjectsOfType<CarBehaviour>().Select(c => c.frontLights).ToArray();
        // The player and two opponents each have front lights, all off at the start.
        Assert.Equal(3, lights.Length);
        Assert.All(lights, l => Assert.False(l.activeSelf));

        // The sun is turned to a night angle, and within half a second the cycle reports night and
        // every front light turns on.
        scene.sun.dayLength = 36f;
        scene.sun.transform.rotation = Quaternion.Euler(179f, 0, 0);
        FrameLoop.Run(0.5f);
        Assert.Equal(DayTimeCycle.DayState.NIGHT, scene.sun.currentState);
        Assert.All(lights, l => Assert.True(l.activeSelf));
    }

    [Fact]
    public void WithoutADayCycleTheRaceStartsWithTheLightsOff()
    {
        scene = new RaceScene(1000, "Taxi", "Police");
        // With no sun transform there is no day cycle, and the lights stay off.
        race = scene.AddRace<RaceController>("Race point", r => { r.opponentsCount = 2; r.sunTransform = null; });
        FrameLoop.Step();
        PressStart();
        var lights = Object.FindObjectsOfType<CarBehaviour>().Select(c => c.frontLights).ToArray();
        Assert.Equal(3, lights.Length);
        Assert.All(lights, l => Assert.False(l.activeSelf));
    }
}
