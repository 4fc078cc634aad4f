/*
 * A plain record of an OCR target: a path, its language, and whether the path is a folder.
 */
using LanviTo.OCR;
namespace LanviTo.OCR
{
    public class OCRObjects
    {
        public string Path { get; set; }
        public Languages.LanguagesEnum Language { get; set; }
        public bool IsFolder { get; set; }
    }
}
