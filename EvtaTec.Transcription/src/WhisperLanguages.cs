/*
 * Holds a fixed table of Whisper language codes paired with their English names, with the code as
 * Key and the name as Value. The table is built once, the first time the class is used, and each
 * entry comes from a small pairing helper. It is exposed only as an IReadOnlyList, which has no
 * members for adding or changing entries. The "auto" value that settings and options use for
 * language detection is not an entry here, so a lookup by code must handle it separately.
 */
using System.Collections.Generic;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Codes are mostly two letters, but a few such as haw and yue have three, so code length
    /// should not be assumed. Both no and nn appear as separate entries.
    /// </summary>
    public static class WhisperLanguages
    {
        /// <summary>
        /// Whisper's language codes with their English names, in Whisper's own order.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> All = new[]
        {
            Lang("en", "English"), Lang("zh", "Chinese"), Lang("de", "German"), Lang("es", "Spanish"),
            Lang("ru", "Russian"), Lang("ko", "Korean"), Lang("fr", "French"), Lang("ja", "Japanese"),
            Lang("pt", "Portuguese"), Lang("tr", "Turkish"), Lang("pl", "Polish"), Lang("ca", "Catalan"),
            Lang("nl", "Dutch"), Lang("ar", "Arabic"), Lang("sv", "Swedish"), Lang("it", "Italian"),
            Lang("id", "Indonesian"), Lang("hi", "Hindi"), Lang("fi", "Finnish"), Lang("vi", "Vietnamese"),
            Lang("he", "Hebrew"), Lang("uk", "Ukrainian"), Lang("el", "Greek"), Lang("ms", "Malay"),
            Lang("cs", "Czech"), Lang("ro", "Romanian"), Lang("da", "Danish"), Lang("hu", "Hungarian"),
            Lang("ta", "Tamil"), Lang("no", "Norwegian"), Lang("th", "Thai"), Lang("ur", "Urdu"),
            Lang("hr", "Croatian"), Lang("bg", "Bulgarian"), Lang("lt", "Lithuanian"), Lang("la", "Latin"),
            Lang("mi", "Maori"), Lang("ml", "Malayalam"), Lang("cy", "Welsh"), Lang("sk", "Slovak"),
            Lang("te", "Telugu"), Lang("fa", "Persian"), Lang("lv", "Latvian"), Lang("bn", "Bengali"),
            Lang("sr", "Serbian"), Lang("az", "Azerbaijani"), Lang("sl", "Slovenian"), Lang("kn", "Kannada"),
            Lang("et", "Estonian"), Lang("mk", "Macedonian"), Lang("br", "Breton"), Lang("eu", "Basque"),
            Lang("is", "Icelandic"), Lang("hy", "Armenian"), Lang("ne", "Nepali"), Lang("mn", "Mongolian"),
            Lang("bs", "Bosnian"), Lang("kk", "Kazakh"), Lang("sq", "Albanian"), Lang("sw", "Swahili"),
            Lang("gl", "Galician"), Lang("mr", "Marathi"), Lang("pa", "Punjabi"), Lang("si", "Sinhala"),
            Lang("km", "Khmer"), Lang("sn", "Shona"), Lang("yo", "Yoruba"), Lang("so", "Somali"),
            Lang("af", "Afrikaans"), Lang("oc", "Occitan"), Lang("ka", "Georgian"), Lang("be", "Belarusian"),
            Lang("tg", "Tajik"), Lang("sd", "Sindhi"), Lang("gu", "Gujarati"), Lang("am", "Amharic"),
            Lang("yi", "Yiddish"), Lang("lo", "Lao"), Lang("uz", "Uzbek"), Lang("fo", "Faroese"),
            Lang("ht", "Haitian Creole"), Lang("ps", "Pashto"), Lang("tk", "Turkmen"), Lang("nn", "Nynorsk"),
            Lang("mt", "Maltese"), Lang("sa", "Sanskrit"), Lang("lb", "Luxembourgish"), Lang("my", "Myanmar"),
            Lang("bo", "Tibetan"), Lang("tl", "Tagalog"), Lang("mg", "Malagasy"), Lang("as", "Assamese"),
            Lang("tt", "Tatar"), Lang("haw", "Hawaiian"), Lang("ln", "Lingala"), Lang("ha", "Hausa"),
            Lang("ba", "Bashkir"), Lang("jw", "Javanese"), Lang("su", "Sundanese"), Lang("yue", "Cantonese")
        };

        /// <summary>
        /// Exists only to shorten the table. It puts the code in Key and the name in Value, in that
        /// order, and does nothing else.
        /// </summary>
        private static KeyValuePair<string, string> Lang(string code, string name)
        {
            return new KeyValuePair<string, string>(code, name);
        }
    }
}
