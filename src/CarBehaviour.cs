using UnityEngine;

public class CarBehaviour : MonoBehaviour
{
    /// <summary>
    /// The car radio, off during a race.
    /// </summary>
    public GameObject musicPlayer;
    public GameObject frontLights;

    public void FrontLight(bool on)
    {
        frontLights.SetActive(on);
    }
}
