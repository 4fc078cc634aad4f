/*
 * Lists the OCR languages. Unknown is the zero value, so it is also the default for fields of this
 * type.
 */
namespace LanviTo.OCR
{
    public class Languages
    {
        public enum LanguagesEnum
        {
            Unknown,
            Arabic,
            Brazilian,
            Danish,
            German,
            English,
            Spanish,
            Finnish,
            French,
            Hebrew,
            Hindi,
            Italian,
            Japanese,
            Korean,
            Dutch,
            Norwegian,
            Portuguese,
            Russian,
            Swedish,
            Turkish,
            Chinese,
            /// <summary>
            /// An alias that has the same value as Unknown, so the two compare equal.
            /// </summary>
            LANG_NONE = Unknown
        }
    }
}
