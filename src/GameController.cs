using System;
using UnityEngine;

/// <summary>
/// The race scene's game: hands its cars to the Leaderboard on the same object and has it update
/// every frame for the player's car, the one controlled by the user.
/// </summary>
public class GameController : MonoBehaviour
{
    public int laps = 1;
    public GameObject[] cars;

    Leaderboard leaderboard;
    GameObject playerCar;

    void Start()
    {
        leaderboard = GetComponent<Leaderboard>();
        leaderboard.SetCars(cars);
        playerCar = Array.Find(cars, car => car.GetComponent<EVPSmartAICarController>().controlledByUser);
    }

    void Update()
    {
        if (playerCar)
        {
            leaderboard.UpdateUI(playerCar);
        }
    }
}
