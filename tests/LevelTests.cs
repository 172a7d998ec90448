/*
 * Checks level selection and scene loading through saved preferences. A `Level` button is unlocked
 * by the stored completion value of its opening level and, when clicked, stores its own name and
 * opens the menu's loading scene. `LevelLoader` then loads either its own level or the stored one
 * after a delay, and `WaitAds` can hold or release that load.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class LevelTests : WorldTest
{
    static Level LevelButton(string name)
    {
        return Add<Level>(name, l =>
        {
            l.gameObject.AddComponent<Button>();
            l.levelName = name; l.isLocked = true; l.openingLevelName = "City1";
            // The lock marker must be the first child, since the test reads it through
            // `GetChild(0)`.
            Obj("Lock", l.transform);
        });
    }

    [Fact]
    public void LevelOpensOnlyWhenTheOpeningLevelIsCompleteAndItsClickReachesTheMenu()
    {
        Add<MainMenu>("menu", m => { m.tag = "MAIN"; m.loadingScene = "Loading"; });
        // A stored value of 2 leaves City2 locked with its lock shown, while the value 1 below
        // opens City3.
        PlayerPrefs.SetInt("City1Complete", 2);
        var locked = LevelButton("City2");
        FrameLoop.Step();
        Assert.False(locked.GetComponent<Button>().interactable);
        Assert.True(locked.transform.GetChild(0).gameObject.activeSelf);

        PlayerPrefs.SetInt("City1Complete", 1);
        var open = LevelButton("City3");
        FrameLoop.Step();
        Assert.True(open.GetComponent<Button>().interactable);
        Assert.False(open.transform.GetChild(0).gameObject.activeSelf);

        // A click stores the level to load and switches to the menu's loading scene, not the level
        // itself.
        open.OnBtnLevel();
        Assert.Equal("City3", PlayerPrefs.GetString(Constants.SCENE_TO_LOAD_PREF));
        Assert.Equal("Loading", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void LevelLoaderLoadsTheStoredLevelAfterItsDelay()
    {
        PlayerPrefs.SetString(Constants.SCENE_TO_LOAD_PREF, "City2");
        // `readLevelFromPrefs` makes the stored "City2" win over the `levelName` field.
        Add<LevelLoader>("loader", l => { l.readLevelFromPrefs = true; l.levelName = "Menu"; l.delay = 2f; });
        FrameLoop.Run(1.5f);
        // No scene has loaded before the 2 second delay; the scene name is null until one does.
        Assert.Null(SceneManager.GetActiveScene().name);
        FrameLoop.Run(1f);
        Assert.Equal("City2", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void WaitAdsHoldsTheLoadOrLoadsAtOnce()
    {
        var loader = Add<LevelLoader>("loader", l => { l.levelName = "City1"; l.delay = 1f; });
        FrameLoop.Step();
        // `WaitAds(true)` holds the load well past its 1 second delay, and `WaitAds(false)` loads
        // at once, without another frame.
        loader.WaitAds(true);
        FrameLoop.Run(2f);
        Assert.Null(SceneManager.GetActiveScene().name);

        loader.WaitAds(false);
        Assert.Equal("City1", SceneManager.GetActiveScene().name);
    }
}
