using System;
using UnityEngine;

/// <summary>
/// On the sun: while enabled it turns through a day of dayLength seconds. It is day while the sun is
/// above the horizon, its x angle below 180.
/// </summary>
public class DayTimeCycle : MonoBehaviour
{
    public enum DayState { DAY, NIGHT }

    public float dayLength = 600f;
    public DayState currentState;

    public event Action<DayState> onDayStateChanged;

    void Awake()
    {
        currentState = StateAt(transform.eulerAngles.x);
    }

    void Update()
    {
        float angle = transform.eulerAngles.x + 360f * Time.deltaTime / dayLength;
        transform.rotation = Quaternion.Euler(angle, transform.eulerAngles.y, 0f);

        DayState state = StateAt(angle);
        if (state != currentState)
        {
            currentState = state;
            if (onDayStateChanged != null)
            {
                onDayStateChanged(state);
            }
        }
    }

    static DayState StateAt(float angle)
    {
        return Mathf.Repeat(angle, 360f) < 180f ? DayState.DAY : DayState.NIGHT;
    }
}
