// The example: the single-player race, played as the player would, on the stand-ins' frame loop.
using System;
using UnityEngine;
using UnityEngine.UI;

// FrameLoop.Reset starts the frame loop afresh before any object is built, so earlier frames do
// not carry over into this run.
FrameLoop.Reset();
var scene = new RaceScene(1000, "Taxi", "Police", "Sports");
var race = scene.AddRace<RaceController>("Race point", r =>
{
    r.info.raceName = "Harbour loop";
    r.info.laps = 2;
    r.opponentsCount = 3;
});
bool finished = false;
race.mainEvents.onRaceEnd.AddListener(() => finished = true);
FrameLoop.Step();
Console.WriteLine("Money: " + scene.money.Money);

race.OnCarEnter();
// The click passes through the start button's PaymentButton, which raises the dialog's
// onStartButtonClick only when the balance covers the cost.
scene.info.startButton.GetComponent<Button>().onClick.Invoke();
// The 600-second cap ends the loop if the race never finishes; each pass steers the player's car
// toward its waypoint at full throttle, then advances one frame.
while (!finished && Time.time < 600f)
{
    scene.DrivePlayer(1f);
    FrameLoop.Step();
}

Console.WriteLine("Leaderboard at " + Time.time.ToString("0.0") + " s:");
foreach (Transform row in scene.ui.leaderboardContainer)
{
    var holder = row.GetComponent<LeaderboardPlayerHolder>();
    if (row.gameObject.activeSelf)
        Console.WriteLine("  " + holder.positionText.text + ". " + holder.nameText.text + " " + holder.distantionText.text);
}
Console.WriteLine(scene.ui.successUI.activeSelf ? "You won!" : "You lost.");
// One more frame after leaving lets the exit take effect before the balance is printed again.
race.ExitRace();
FrameLoop.Step();
Console.WriteLine("Money: " + scene.money.Money);
