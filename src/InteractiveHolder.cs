using EVP;
using UnityEngine;

/// <summary>
/// A world car the player can enter.
/// </summary>
public class InteractiveHolder : MonoBehaviour
{
    /// <summary>
    /// Readies the car to be placed by its transform: it stops, so no motion carries over.
    /// </summary>
    public void ForceTranslate(bool value)
    {
        if (value)
        {
            GetComponent<VehicleController>().Reset();
        }
    }
}
