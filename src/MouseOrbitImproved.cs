using UnityEngine;

/// <summary>
/// The finish camera, which circles its target.
/// </summary>
public class MouseOrbitImproved : MonoBehaviour
{
    public Transform target;
}
