using System.Collections.Generic;
using UnityEngine;

namespace RALNEDEX.Locale
{
    /// <summary>
    /// The languages the game offers. One settings asset, loaded from Resources; without one, English
    /// alone.
    /// </summary>
    public class LocalizationSettings : ScriptableObject
    {
        public const string SETTINGS_PATH = "LocalizationSettings";

        public List<SystemLanguage> languages = new List<SystemLanguage> { SystemLanguage.English };
        public SystemLanguage defaultLanguage = SystemLanguage.English;

        public static LocalizationSettings GetSettings()
        {
            LocalizationSettings settings = Resources.Load<LocalizationSettings>(SETTINGS_PATH);
            return settings ? settings : CreateInstance<LocalizationSettings>();
        }
    }
}
