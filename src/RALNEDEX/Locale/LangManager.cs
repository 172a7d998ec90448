/*
 * Keeps a single LangManager alive and serves localized strings from an XML document. The chosen
 * language is stored in PlayerPrefs under a fixed key. On first use it is the system language if
 * Settings lists it, otherwise Settings.defaultLanguage. OnEnable destroys duplicate instances,
 * then sets the language and parses langFile through LangDocumentUtil into a static document
 * shared by all instances. Get looks up an id and falls back to the default language when the
 * result is empty.
 */
using System.Xml;
using UnityEngine;

namespace RALNEDEX.Locale
{
    public class LangManager : MonoBehaviour
    {
        public const string DEFAULT_LANG_FILE_NAME = "Lang/LangData";

        private const string LANGUAGE_PREF = "interface_language";

        public TextAsset langFile;

        /// <summary>
        /// Static and shared by all instances; LangDoc loads it on demand while it is null.
        /// </summary>
        private static XmlDocument _langDoc;
        private static SystemLanguage _currentLanguage = SystemLanguage.Unknown;

        public static event OnLanguageChanged onLanguageChanged;

        public static LangManager Instance { get; internal set; }

        public static LocalizationSettings Settings
        {
            get
            {
                return LocalizationSettings.GetSettings();
            }
        }

        public static SystemLanguage CurrentLanguage
        {
            get
            {
                if (!PlayerPrefs.HasKey(LANGUAGE_PREF))
                {
                    // Assigning through the setter stores the key, so later reads take the
                    // PlayerPrefs branch.
                    CurrentLanguage = Settings.languages.Contains(Application.systemLanguage) ? Application.systemLanguage : Settings.defaultLanguage;
                }
                else
                {
                    _currentLanguage = (SystemLanguage)PlayerPrefs.GetInt(LANGUAGE_PREF, (int)Settings.defaultLanguage);
                }

                return _currentLanguage;
            }

            set
            {
                _currentLanguage = value;
                PlayerPrefs.SetInt(LANGUAGE_PREF, (int)_currentLanguage);
            }
        }

        /// <summary>
        /// With the key deleted, the next CurrentLanguage read or InitializeLanguge call picks the
        /// language again from the system language or the default.
        /// </summary>
        public static void Reset()
        {
            PlayerPrefs.DeleteKey(LANGUAGE_PREF);
        }

        private void OnEnable()
        {
            // Unity's null check treats a destroyed instance as null, so a new manager can take
            // over once the old one is gone.
            if (Instance != null && Instance != this)
            {
                Debug.Log(gameObject.name + ": LangManager already loaded. Destroy object!");
                Destroy(gameObject);
                return;
            }

            Instance = this;

            InitializeLanguge();
            LoadLangFile();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void InitializeLanguge()
        {
            // -1 marks a missing key; a stored language is left alone and raises no event here.
            if (PlayerPrefs.GetInt(LANGUAGE_PREF, -1) == -1)
            {
                foreach (SystemLanguage language in Settings.languages)
                {
                    if (language.Equals(Application.systemLanguage))
                    {
                        ChangeLanguage(Application.systemLanguage);
                        return;
                    }
                }

                ChangeLanguage(Settings.defaultLanguage);
            }
        }

        public void ChangeLanguage(SystemLanguage newLanguage)
        {
            CurrentLanguage = newLanguage;

            // Skipped when no one has subscribed, which avoids invoking a null delegate.
            if (onLanguageChanged != null)
            {
                onLanguageChanged(newLanguage);
            }
        }

        public bool LoadLangFile()
        {
            _langDoc = LangDocumentUtil.LoadFile(langFile);
            // A null document returns false, and LangDoc will try loading again on its next read.
            if (_langDoc == null)
            {
                return false;
            }
            return true;
        }

        public string Get(string id)
        {
            return Get(id, CurrentLanguage);
        }

        public string Get(string id, SystemLanguage language)
        {
            string value = LangDocumentUtil.GetValueFrom(LangDoc, id, language);
            // For example, an id with no text in the current language is looked up again in
            // Settings.defaultLanguage, and that result is returned as is.
            return string.IsNullOrEmpty(value) ? LangDocumentUtil.GetValueFrom(LangDoc, id, Settings.defaultLanguage) : value;
        }

        public XmlDocument LangDoc
        {
            get
            {
                if (_langDoc == null)
                {
                    LoadLangFile();
                }
                return _langDoc;
            }
        }
    }
}
