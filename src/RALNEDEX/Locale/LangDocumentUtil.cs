using System.Xml;
using UnityEngine;

namespace RALNEDEX.Locale
{
    /// <summary>
    /// The lang file: a root element holding one text element per id, with one child element per
    /// language, e.g. &lt;lang&gt;&lt;text id="play"&gt;&lt;English&gt;Play&lt;/English&gt;&lt;/text&gt;&lt;/lang&gt;.
    /// </summary>
    public static class LangDocumentUtil
    {
        /// <summary>
        /// Without a file, the default lang file from Resources; null when neither exists.
        /// </summary>
        public static XmlDocument LoadFile(TextAsset file)
        {
            if (!file)
            {
                file = Resources.Load<TextAsset>(LangManager.DEFAULT_LANG_FILE_NAME);
            }
            if (!file)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(file.text);
            return doc;
        }

        /// <summary>
        /// Null when the document, the id or its language is missing.
        /// </summary>
        public static string GetValueFrom(XmlDocument doc, string id, SystemLanguage language)
        {
            if (doc == null || doc.DocumentElement == null)
            {
                return null;
            }
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement text && text.GetAttribute("id") == id)
                {
                    XmlElement value = text[language.ToString()];
                    return value != null ? value.InnerText : null;
                }
            }
            return null;
        }
    }
}
