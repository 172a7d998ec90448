using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The menu object tagged MAIN. A level button's click stores its level and opens the loading scene,
/// whose LevelLoader reads the level from PlayerPrefs.
/// </summary>
public class MainMenu : MonoBehaviour
{
    public string loadingScene = "Loading";

    void OnBtnLevelPressed(GameObject levelButton)
    {
        PlayerPrefs.SetString(Constants.SCENE_TO_LOAD_PREF, levelButton.GetComponent<Level>().levelName);
        SceneManager.LoadScene(loadingScene, LoadSceneMode.Single);
    }
}
