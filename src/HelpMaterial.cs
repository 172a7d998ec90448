using UnityEngine;

/// <summary>
/// The help shown on the car's screen; GuiController3 switches it off at Start.
/// </summary>
public class HelpMaterial : MonoBehaviour
{
}
