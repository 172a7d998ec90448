using UnityEngine;

/// <summary>
/// The race points' parent, which runs the races' coroutines.
/// </summary>
public class CoroutineHost : MonoBehaviour
{
}
