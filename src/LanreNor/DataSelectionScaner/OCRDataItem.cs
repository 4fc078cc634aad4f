/*
 * Holds one OCR selection entry: a path, its language, and a directory flag.
 */
using LanviTo.OCR;
using static LanviTo.OCR.Languages;

namespace LanreNor.DataSelectionScaner
{
    public class OCRDataItem
    {
        public string Path { get; set;}
        public LanguagesEnum Language { get; set; }
        public bool Directory { get; set;}
    }
}
