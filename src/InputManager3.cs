/*
 * Turns player input into a Steer value and a gear selection. Setting ControlType shows that
 * control's GUI and prepares its source: 0 for the tilt sensor, 1 for arrow buttons and 2 for the
 * SteeringWheel component. Update then writes Steer every frame from the chosen source, and does
 * nothing while the type is -1. Start hides every control GUI and disables SteeringWheel, so
 * ControlType must be set after Start or its setup is undone. ManualTransmission shows the gear
 * GUI and resets TransmissionInput; GearUp and GearDown then change the gear and swap the sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class InputManager3 : MonoBehaviour {
    public float steerVelocity;
    public float steeringSmoothTime = 0.1f;
    /// <summary>
    /// With the defaults the filter factor is (1/60) / 0.1, about 0.167.
    /// </summary>
    private float AccelerometerUpdateInterval = 1.0f / 60.0f;
    private float LowPassKernelWidthInSeconds = 0.1f;
    /// <summary>
    /// -1 means no control chosen yet; Update returns early until ControlType is assigned.
    /// </summary>
    private int controlType = -1;

    [Space]
    public float deltaSteer = 0.05f;
    public float deltaSteerReturn = 0.5f;

    /// <summary>
    /// Indexed directly by ControlType, so it needs an entry for every type used; a value past its
    /// end throws in the setter.
    /// </summary>
    public GameObject[] controlGui;
    /// <summary>
    /// Indexed by TransmissionInput, which takes the values 0 and 2, so it needs at least three
    /// sprites.
    /// </summary>
    public Sprite[] transmissionPic;
    public GameObject transmissionGui;

    private SteeringWheel steeringWheel;
    private float lowPassValue;
    private float LowPassFilterFactor;
    private bool manualTransmission;

    private float steerAccum;
    private float wheelInput;

    public bool Accelerate { get; set; }
    public bool Brake { get; set; }
    public float Steer { get; set; }
    public bool LeftSteerBtn { get; set; }
    public bool RightSteerBtn { get; set; }

    public int ControlType {
        get { return controlType; }
        // Each assignment activates the new GUI but hides none, so GUIs from earlier types stay
        // visible.
        set {
            controlType = value;
            SetControlType();
        }
    }

    public bool ManualTransmission {
        get { return manualTransmission; }
        set {
            manualTransmission = value;
            EnableManualTransmission();
        }
    }
    public int TransmissionInput { get; set; }

    void Start() {
        foreach (GameObject control in controlGui) {
            control.SetActive(false);
        }
        steeringWheel = GetComponent<SteeringWheel>();
        steeringWheel.enabled = false;
        transmissionGui.SetActive(false);
    }

    void SetControlType() {
        controlGui[ControlType].SetActive(true);
        if (ControlType == 0) // accelerometer
        {
            LowPassFilterFactor = AccelerometerUpdateInterval / LowPassKernelWidthInSeconds;
            // The filter starts from the current tilt so Steer does not sweep in from zero on the
            // first frames.
            lowPassValue = Input.acceleration.x;
        }
        else if (ControlType == 2) // steering wheel
        {
            steeringWheel.enabled = true;
        }
    }

    void EnableManualTransmission() {
        if (manualTransmission) {
            transmissionGui.SetActive(true);
            // Manual mode always starts at gear input 0 and its matching sprite.
            TransmissionInput = 0;
            transmissionGui.GetComponent<Image>().sprite = transmissionPic[0];
        } else {
            transmissionGui.SetActive(false);
        }
    }

    void Update() {
        if (controlType == -1) {
            return;
        }

        switch (controlType) {
            case 0: // accelerometer
                // Each frame moves about 16.7% of the remaining gap toward the raw tilt; from 0
                // toward 0.6, Steer becomes 0.1 after one frame.
                lowPassValue = Mathf.Lerp(lowPassValue, Input.acceleration.x, LowPassFilterFactor);
                Steer = lowPassValue;
                break;
            case 1: // arrows
                // ArrowInput gives -1, 0 or +1, and holding both buttons cancels to 0. SmoothDamp
                // eases Steer toward that over about steeringSmoothTime.
                Steer = Mathf.SmoothDamp(Steer, ArrowInput(), ref steerVelocity, steeringSmoothTime);
                break;
            case 2: // steering wheel
                Steer = steeringWheel.GetInput();
                break;
            default:
                break;
        }
    }

    private float ArrowInput() {
        float val = 0f;
        if (LeftSteerBtn) {
            val += -1f;
        }
        if (RightSteerBtn) {
            val += 1f;
        }

        return val;
    }

    public void GearUp() {
        // Toggles between 0 and 2; from 0 it gives 2, from 2 it gives 0, and any other value gives
        // 2.
        TransmissionInput = TransmissionInput == 2 ? 0 : 2;
        transmissionGui.GetComponent<Image>().sprite = transmissionPic[TransmissionInput];
    }

    public void GearDown() {
        // From 0 it gives 2; any other value, including 2, gives 0.
        TransmissionInput = TransmissionInput == 0 ? 2 : 0;
        transmissionGui.GetComponent<Image>().sprite = transmissionPic[TransmissionInput];
    }
}
