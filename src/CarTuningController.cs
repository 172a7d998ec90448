using UnityEngine;

/// <summary>
/// The car's tuning: the chosen variant of each tunable part.
/// </summary>
public class CarTuningController : MonoBehaviour
{
    public const string TUNING_PREF = "car_tuning_";

    public bool saveInPrefs = true;
    /// <summary>
    /// How many variants each part has.
    /// </summary>
    public int[] partVariants = { 4, 4, 4 };
    public int[] tuningState = new int[3];

    public void Randomize()
    {
        for (int i = 0; i < tuningState.Length; i++)
        {
            tuningState[i] = Random.Range(0, partVariants[i]);
        }
        if (saveInPrefs)
        {
            PlayerPrefs.SetString(TUNING_PREF + GetComponent<CarDataHolder>().ID, SerializeTuningState());
        }
    }

    public string SerializeTuningState()
    {
        return string.Join(",", tuningState);
    }
}
