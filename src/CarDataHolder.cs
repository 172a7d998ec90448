/*
 * Gives a car its name and the ID that other code indexes by.
 */
using UnityEngine;

public class CarDataHolder : MonoBehaviour
{
    public string carName;
    public int ID;
}
