/*
 * Drives the on-screen car HUD, with each light, emergency and lock button image's color serving
 * as its on/off state. inactiveBtnColor means off, and the toggle handlers decide by comparing
 * against it, so no separate flags exist. The left turn light, the right turn light and the
 * emergency light are kept mutually exclusive: switching one on or toggling it clears the other
 * two, while the front light stands alone. Start hides the car-related panels and sets every light
 * button to off, then shows the control-selection panel after delayTime seconds. Pause swaps the
 * pause button with the pause panel.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class GuiController3 : MonoBehaviour {
    /// <summary>
    /// Forced active in Start, so the HUD shows even if the canvas was saved inactive in the scene.
    /// </summary>
    public GameObject mainCanvas;

    [Space]
    public GameObject btnPause;
    public GameObject pauseGui;
    public GameObject resetBtn;
    public GameObject sirenBtn;

    [Space]
    public GameObject controlsGUI;
    public GameObject mainControlsGUI;
    public GameObject carControlsGUI;

    [Space]
    public Image lockButton;
    public Image emergencyBtn;
    public Image leftLightBtn;
    public Image rightLightBtn;
    public Image frontLightBtn;

    [Space]
    public Color lockButtonColor;
    public Color emergencyBtnColor;
    public Color turnLightBtnColor;
    public Color frontLightBtnColor;
    public Color inactiveBtnColor;

    [Space]
    public GameObject selectControlGui;
    /// <summary>
    /// Seconds Start waits before showing selectControlGui; with 1.0 the panel appears one second
    /// after Start.
    /// </summary>
    public float delayTime = 1.0f;

    [Space]
    public Button gearUpButton;
    public Button gearDownButton;

    [Space]
    public Transform gasIndicator;
    public Image gasLevelIndicator;
    public Image gasLevel;
    public Button refuelByVideoButton;

    [Space]
    public Gradient gasolineColor = new Gradient();

    [Space]
    public GameObject refuelWithCansDialog;
    public GameObject noConnectionDialog;
    public GameObject noVideoDialog;
    public GameObject helpWhenFuelEnded;
    public GameObject freeCoinsDialog;

    [Space]
    public GameObject enterCarGUI;
    public GameObject exitCarGUI;
    public Button enterServiceButton;

    [Space]
    public GameObject helpBtn;
    public HelpMaterial helpMat;

    [Space]
    public GameObject popupObject;
    public Image popupImage;

    /// <summary>
    /// The pause button and the pause panel are always set to opposite visibility.
    /// </summary>
    public void Pause(bool pause) {
        btnPause.SetActive(!pause);
        pauseGui.SetActive(pause);
    }

    private void Start() {
        mainCanvas.SetActive(true);
        sirenBtn.SetActive(false);
        enterCarGUI.SetActive(false);
        exitCarGUI.SetActive(false);
        enterServiceButton.gameObject.SetActive(false);
        emergencyBtn.color = inactiveBtnColor;
        leftLightBtn.color = inactiveBtnColor;
        rightLightBtn.color = inactiveBtnColor;
        frontLightBtn.color = inactiveBtnColor;
        helpMat.enabled = false;
        // The coroutine runs on this component, so the delayed activation happens only while this
        // component keeps running coroutines.
        StartCoroutine(ActivateObjectDelayed(selectControlGui, delayTime));
    }

    IEnumerator ActivateObjectDelayed(GameObject go, float delay) {
        yield return new WaitForSeconds(delay);
        // Unity's object truth test skips a target that is unassigned or has been destroyed during
        // the wait.
        if (go) {
            go.SetActive(true);
        }
    }

    public void ShowHelpImage(Sprite helpSprite) {
        popupImage.sprite = helpSprite;
        popupObject.SetActive(true);
    }

    public void LeftLightPressed() {
        // Each press flips between the active color and inactiveBtnColor: off goes to
        // turnLightBtnColor, and any other color goes back to off.
        if (leftLightBtn.color == inactiveBtnColor) {
            leftLightBtn.color = turnLightBtnColor;
        } else {
            leftLightBtn.color = inactiveBtnColor;
        }
        // Pressing either way clears the right light and the emergency light, so at most one of
        // the three is lit.
        rightLightBtn.color = inactiveBtnColor;
        emergencyBtn.color = inactiveBtnColor;
    }

    public void RightLightPressed() {
        if (rightLightBtn.color == inactiveBtnColor) {
            rightLightBtn.color = turnLightBtnColor;
        } else {
            rightLightBtn.color = inactiveBtnColor;
        }
        leftLightBtn.color = inactiveBtnColor;
        emergencyBtn.color = inactiveBtnColor;
    }

    /// <summary>
    /// Emergency also toggles by its color, and any press clears both turn lights, so hazards and a
    /// single turn signal never show together.
    /// </summary>
    public void EmergencyPressed() {
        if (emergencyBtn.color == inactiveBtnColor) {
            emergencyBtn.color = emergencyBtnColor;
        } else {
            emergencyBtn.color = inactiveBtnColor;
        }
        leftLightBtn.color = inactiveBtnColor;
        rightLightBtn.color = inactiveBtnColor;
    }

    /// <summary>
    /// Sets the state directly instead of toggling it, for callers that already know the state;
    /// both turn lights are cleared even when value is false.
    /// </summary>
    public void SetEmergencyActive(bool value) {
        emergencyBtn.color = value? emergencyBtnColor : inactiveBtnColor;
        leftLightBtn.color = inactiveBtnColor;
        rightLightBtn.color = inactiveBtnColor;
    }

    /// <summary>
    /// Unlike LeftLightPressed, this leaves the emergency color untouched and clears only the
    /// opposite turn light.
    /// </summary>
    public void SetLeftLightActive(bool value) {
        leftLightBtn.color = value ? turnLightBtnColor : inactiveBtnColor;
        rightLightBtn.color = inactiveBtnColor;
    }

    public void SetRightLightActive(bool value) {
        rightLightBtn.color = value ? turnLightBtnColor : inactiveBtnColor;
        leftLightBtn.color = inactiveBtnColor;
    }

    /// <summary>
    /// The front light is independent of the turn and emergency buttons, so setting it touches no
    /// other image.
    /// </summary>
    public void SetFrontLightActive(bool value) {
        frontLightBtn.color = value? frontLightBtnColor : inactiveBtnColor;
    }

    public void FrontLightPressed() {
        if (frontLightBtn.color == inactiveBtnColor) {
            frontLightBtn.color = frontLightBtnColor;
        } else {
            frontLightBtn.color = inactiveBtnColor;
        }
    }

    /// <summary>
    /// Start does not reset the lock color, so it keeps its scene value until this is called.
    /// </summary>
    public void SetLockButtonActive(bool value) {
        lockButton.color = value? lockButtonColor : inactiveBtnColor;
    }
}
