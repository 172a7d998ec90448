using EVP;
using UnityEngine;

/// <summary>
/// The free-roam game: which of the world's cars the player drives.
/// </summary>
public class GameController3 : MonoBehaviour
{
    public GameObject[] interactiveCars;
    public InputManager3 inputManager;
    public VehicleCameraController cameraController;

    Transform playerCar;

    /// <summary>
    /// The player starts in the car of PlayerInfo.CurrentCarID, which the races give back after a race.
    /// </summary>
    void Start()
    {
        foreach (GameObject car in interactiveCars)
        {
            if (car.GetComponent<CarDataHolder>().ID == PlayerInfo.CurrentCarID)
            {
                SetPlayerCar(car, false);
            }
        }
    }

    public Transform GetPlayerCar()
    {
        return playerCar;
    }

    /// <summary>
    /// The car becomes the player's and is shown, and the camera follows it. hidePrevious hides the
    /// car the player leaves.
    /// </summary>
    public void SetPlayerCar(GameObject car, bool hidePrevious)
    {
        if (hidePrevious && playerCar && playerCar != car.transform)
        {
            playerCar.gameObject.SetActive(false);
        }
        playerCar = car.transform;
        car.SetActive(true);
        cameraController.target = playerCar;
    }
}
