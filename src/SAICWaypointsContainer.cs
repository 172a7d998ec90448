using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The race track: a closed loop of waypoints, the last leading back to the first.
/// </summary>
public class SAICWaypointsContainer : MonoBehaviour
{
    public List<Transform> waypoints = new List<Transform>();
}
