/*
 * Reads and writes the player's nickname and current car in PlayerPrefs. Unset values fall back to
 * "Player" and car 0, and the car ID has no setter here.
 */
using UnityEngine;

/// <summary>
/// The player's own data, kept in PlayerPrefs.
/// </summary>
public static class PlayerInfo
{
    public const string NICKNAME_PREF = "player_nickname";
    public const string CURRENT_CAR_PREF = "player_current_car";

    public static string Nickname
    {
        get { return PlayerPrefs.GetString(NICKNAME_PREF, "Player"); }
        set { PlayerPrefs.SetString(NICKNAME_PREF, value); }
    }

    public static int CurrentCarID
    {
        get { return PlayerPrefs.GetInt(CURRENT_CAR_PREF, 0); }
    }
}
