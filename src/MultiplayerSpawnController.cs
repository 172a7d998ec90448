using UnityEngine;

public delegate void PlayerInstantiated(GameObject car, PhotonMessageInfo info);

/// <summary>
/// On the network car prefab: tells the race controllers when PUN instantiates a car on this client,
/// the local player's or another player's.
/// </summary>
public class MultiplayerSpawnController : MonoBehaviour
{
    public static event PlayerInstantiated onPlayerInstantiated;

    void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        if (onPlayerInstantiated != null)
        {
            onPlayerInstantiated(gameObject, info);
        }
    }
}
