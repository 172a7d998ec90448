using UnityEngine;

/// <summary>
/// The player's balance, kept in PlayerPrefs.
/// </summary>
public class PlayerMoney : MonoBehaviour
{
    public const string MONEY_PREF = "player_money";

    public int Money
    {
        get { return PlayerPrefs.GetInt(MONEY_PREF, 0); }
    }

    public void AddMoney(int amount)
    {
        PlayerPrefs.SetInt(MONEY_PREF, Money + amount);
    }

    /// <summary>
    /// Takes the amount from the balance.
    /// </summary>
    public void GetMoney(int amount)
    {
        PlayerPrefs.SetInt(MONEY_PREF, Money - amount);
    }
}
