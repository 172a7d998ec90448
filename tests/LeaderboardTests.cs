/*
 * Checks race progress and the on-screen leaderboard on a 400 m square track. `Track` lays out
 * four corner waypoints, and `Car` makes a car with its vehicle disabled so it moves only when a
 * test sets its position, which keeps every distance exact. One test lets a GameController over
 * three cars drive a Leaderboard's position, lap, gap and wrong-way displays. The others follow
 * one car's lap and distance counters and the ranking of cars not yet past the start.
 */
using EVP;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LeaderboardTests : WorldTest
{
    /// <summary>A square track of 400 m starting at the origin and going along x first.</summary>
    protected static SAICWaypointsContainer Track()
    {
        var track = Obj("track").AddComponent<SAICWaypointsContainer>();
        foreach (var p in new[] { new Vector3(0, 0, 0), new Vector3(100, 0, 0), new Vector3(100, 0, 100), new Vector3(0, 0, 100) })
            track.waypoints.Add(Obj("waypoint", track.transform, p).transform);
        return track;
    }

    /// <summary>
    /// `speed` is written directly and the controller disabled, so the speed the leaderboard reads
    /// stays fixed and no physics moves the car. `user` marks the one car the board reports on.
    /// </summary>
    static EVPSmartAICarController Car(SAICWaypointsContainer track, float x, bool user, float speed)
    {
        var car = Obj(user ? "player" : "car", null, new Vector3(x, 0, 0));
        var vehicle = car.AddComponent<VehicleController>();
        vehicle.speed = speed;
        vehicle.enabled = false;
        var ai = car.AddComponent<EVPSmartAICarController>();
        ai.waypointsContainer = track;
        ai.controlledByUser = user;
        return ai;
    }

    static void MoveTo(EVPSmartAICarController car, float x) { car.transform.position = new Vector3(x, 0, 0); }

    [Fact]
    public void GameControllerRunsTheLeaderboardForThePlayersCar()
    {
        var track = Track();
        var player = Car(track, 1, true, 10);
        var ahead = Car(track, 2, false, 10);
        var behind = Car(track, 3, false, 5);
        var board = Add<Leaderboard>("board", b =>
        {
            b.positionText = Text(); b.lapsText = Text(); b.gapTimeText = Text(); b.wrongWayIndicator = Obj("wrong way");
            b.GetComponent<GameController>().cars = new[] { player.gameObject, ahead.gameObject, behind.gameObject };
            b.GetComponent<GameController>().laps = 3;
        });
        FrameLoop.Step();

        // Ann's car at 50 is behind the car at 60 and ahead of the one at 20, so she is second of
        // three.
        MoveTo(player, 50); MoveTo(ahead, 60); MoveTo(behind, 20);
        FrameLoop.Run(0.6f);
        Assert.Equal("2 / 3", board.positionText.text);
        Assert.Equal("1 / 3 laps", board.lapsText.text);
        // The car ahead is 10 m in front at speed 10, which matches the one second shown; a
        // negative gap gets the negative colour.
        Assert.Equal("-1.00 sec", board.gapTimeText.text);
        Assert.Equal(board.negativeGapColor, board.gapTimeText.color);

        // At 70 the player leads the other car at 60 by the same 10 m, so the rank becomes 1 and
        // the gap turns positive.
        MoveTo(player, 70);
        FrameLoop.Run(1.2f);
        Assert.Equal("1 / 3", board.positionText.text);
        Assert.Equal("+1.00 sec", board.gapTimeText.text);
        Assert.Equal(board.positiveGapColor, board.gapTimeText.color);

        // Going back to 40 from a best of 70 is driving the wrong way. The indicator stays hidden
        // after one second and shows by two and a half, so it waits before reporting.
        MoveTo(player, 40);
        FrameLoop.Run(1f);
        Assert.False(board.wrongWayIndicator.activeSelf);
        FrameLoop.Run(1.5f);
        Assert.True(board.wrongWayIndicator.activeSelf);

        // Turning the leaderboard off blanks all three texts and hides the indicator on the next
        // frame.
        board.showLoaderboard = false;
        FrameLoop.Step();
        Assert.Equal("", board.positionText.text);
        Assert.Equal("", board.lapsText.text);
        Assert.Equal("", board.gapTimeText.text);
        Assert.False(board.wrongWayIndicator.activeSelf);
    }

    [Fact]
    public void ProgressCountsLapsAndFallsWhenDrivingBack()
    {
        var car = Car(Track(), 1, true, 0);
        FrameLoop.Step();
        // Starting at x 1, just past the first waypoint at the origin, the next target is waypoint
        // 1.
        Assert.Equal(1, car.currentWaypoint);

        // Visiting every corner and returning to the origin completes one lap of 4 × 100 m.
        foreach (var p in new[] { new Vector3(100, 0, 0), new Vector3(100, 0, 100), new Vector3(0, 0, 100), new Vector3(0, 0, 0) })
        {
            car.transform.position = p;
            FrameLoop.Step();
        }
        Assert.Equal(1, car.lap);
        Assert.Equal(1, car.currentWaypoint);
        Assert.Equal(400f, car.totalDistancePassed, 2);

        // At x −30 the car is 30 m behind the line, so the total falls to 370 while the best
        // distance stays at 400.
        car.transform.position = new Vector3(-30, 0, 0);
        FrameLoop.Step();
        Assert.Equal(370f, car.totalDistancePassed, 2);
        Assert.Equal(400f, car.maxDistancePassed, 2);

        // `Reset` clears the lap and the best distance.
        car.Reset();
        Assert.Equal(0, car.lap);
        Assert.Equal(0f, car.maxDistancePassed);
    }

    [Fact]
    public void CarsWaitingSideBySideBeforeTheStartLineHaveNoDistanceAndNoRank()
    {
        var track = Track();
        var left = Car(track, 0, true, 0);
        var right = Car(track, 0, false, 0);
        // Both cars stand 3 m before the start line, side by side, so neither has passed any
        // distance.
        left.transform.position = new Vector3(-3, 0, -2);
        right.transform.position = new Vector3(-3, 0, 2);
        var board = Add<Leaderboard>("board", b =>
        {
            b.positionText = Text(); b.wrongWayIndicator = Obj("wrong way");
            b.GetComponent<GameController>().cars = new[] { left.gameObject, right.gameObject };
        });

        FrameLoop.Run(1f);
        Assert.Equal(0f, left.totalDistancePassed);
        Assert.Equal(0f, right.totalDistancePassed);
        // With no distance covered the player gets rank 0 rather than a place.
        Assert.Equal("0 / 2", board.positionText.text);
    }
}
