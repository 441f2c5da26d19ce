/*
 * Maps language codes to translated text for one word, read from a JSON object where each key is a
 * language code.
 */
using AlreNor.Libs.JSON;
using System.Collections.Generic;

namespace AlreNor.Services.DevTools.Language
{
    public class WordTranslation :  JSONBasedClass
	{
		private Dictionary<string, string> translations;

		// #### CONSTRUCTOR / INIT ####

		public WordTranslation (JSONObject json) {
			Init(json);
		}

		// translation

		public string TryGetTranslation (string key) {
			string result;
			if (translations.TryGetValue(key, out result)) {
				return result;
			}
			// A missing language falls back to the "en" entry; if that entry is also absent, the
			// dictionary indexer throws KeyNotFoundException.
			return translations["en"];
		}

		// #### SERIALIZATION / DESERIALIZATION ####

		public override void Init (JSONObject json)
		{
			translations = new Dictionary<string, string>();
			foreach (string language in json.Keys) {
				// Each JSON key becomes a language code, with its string value as the translation.
				translations.Add(language, json[language]);
			}
		}

		// #### UTILS ####

		public override string ToString () {
			string res = string.Empty;
			foreach (KeyValuePair<string, string> translation in translations) {
				res += ("{" + translation.Key + ", " + translation.Value + "} ");
			}
			return res;
		}
	}
}
