/// <summary>
/// The PlayerPrefs key where the menu stores the level to load.
/// </summary>
public static class Constants
{
    public const string SCENE_TO_LOAD_PREF = "scene_to_load";
}
