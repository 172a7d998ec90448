/*
 * A level-select button: when locked, it unlocks once the PlayerPrefs key openingLevelName +
 * "Complete" equals 1. It then shows or hides its child named "Lock" and sets whether it can be
 * clicked. A click sends OnBtnLevelPressed, with this object, to the object tagged MAIN.
 */
using UnityEngine;
using UnityEngine.UI;

public class Level : MonoBehaviour {
    public string levelName;

    public bool isLocked;

    public string openingLevelName;

    void Start() {
        if (isLocked) {
            int complete = PlayerPrefs.GetInt(openingLevelName + "Complete", 0);

            isLocked = complete != 1;
        }

        foreach (Transform t in transform) {
            if (t.gameObject.name == "Lock") {
                t.gameObject.SetActive(isLocked);
            }
        }

        GetComponent<Button>().interactable = !isLocked;
    }

    public void OnBtnLevel() {
        GameObject.FindGameObjectWithTag("MAIN").SendMessage("OnBtnLevelPressed", this.gameObject);
    }
}
