using ExitGames.Client.Photon;

/// <summary>
/// What a network player carries: its nickname, and its car and tuning in its custom properties.
/// </summary>
public class PhotonPlayerHolder
{
    const string CAR_PROPERTY = "car";
    const string TUNING_PROPERTY = "tuning";

    public PhotonPlayer Player { get; private set; }
    public string Nickname { get; set; }
    public int Car { get; set; }
    public string TuningState { get; set; }

    public static PhotonPlayerHolder With(PhotonPlayer player)
    {
        object car = player.CustomProperties[CAR_PROPERTY];
        return new PhotonPlayerHolder
        {
            Player = player,
            Nickname = player.NickName,
            Car = car is int ? (int)car : 0,
            TuningState = player.CustomProperties[TUNING_PROPERTY] as string
        };
    }

    /// <summary>
    /// Puts the values on the player, where every client reads them back through With.
    /// </summary>
    public void Save()
    {
        Player.NickName = Nickname;
        Player.SetCustomProperties(new Hashtable { { CAR_PROPERTY, Car }, { TUNING_PROPERTY, TuningState } });
    }
}
