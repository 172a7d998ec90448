/*
 * After delay seconds, loads levelName, or the scene name stored in PlayerPrefs, replacing the
 * open scenes. WaitAds(true) cancels the pending load and WaitAds(false) loads at once. Update
 * still loads once 30 seconds of frame time have passed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class LevelLoader : MonoBehaviour {
    public bool readLevelFromPrefs;

    public string levelName;

    public float delay;

    private float time;
    private float emergencyTime = 30f;

    void Start() {
        Invoke("LoadLevel", delay);
    }

    void LoadLevel() {
        if (readLevelFromPrefs) {
            levelName = PlayerPrefs.GetString(Constants.SCENE_TO_LOAD_PREF);
        }
        SceneManager.LoadScene(levelName, LoadSceneMode.Single);
    }

    public void WaitAds(bool wait) {
        if (wait) {
            CancelInvoke("LoadLevel");
        } else {
            LoadLevel();
        }
    }

    void Update() {
        time += Time.deltaTime;
        if (time > emergencyTime) {
            LoadLevel();
        }
    }
}
