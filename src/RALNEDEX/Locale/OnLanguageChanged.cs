/*
 * A callback type in RALNEDEX.Locale that receives a SystemLanguage.
 */
using UnityEngine;

namespace RALNEDEX.Locale
{
    public delegate void OnLanguageChanged(SystemLanguage language);
}
