/*
 * Added to each car prefab; it declares no fields or methods.
 */
using UnityEngine;

public class NetworkCar : MonoBehaviour
{
}
