using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the race's leaderboard.
/// </summary>
public class LeaderboardPlayerHolder : MonoBehaviour
{
    public Image avatar;
    public Text positionText;
    public Text nameText;
    public Text distantionText;
    public Image disconnectedImage;
}
