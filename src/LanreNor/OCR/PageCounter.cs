/*
 * Counts pages of PDF and TIFF files through a lazily created singleton. GetPageCount picks a
 * counter by file extension, swallows any read or parse error, and reports at least 1 page for
 * every file, including files of other types. The PDF counter scans the raw file text with regular
 * expressions and falls back from page objects to /Count values and then to an /N value.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;

namespace LanreNor.OCR
{
    public sealed class PageCounter
    {
        /// <summary>
        /// Guards the creation of _instance so that concurrent first calls to GetInstance build
        /// only one PageCounter.
        /// </summary>
        private static object _syncLock = new object();
        private static PageCounter _instance = null;

        /// <summary>
        /// Matches each /Type /Page object; [^s] rules out /Type /Pages tree nodes, and because one
        /// more character is required, a match at the very end of the text is not counted.
        /// </summary>
        private static readonly Regex _pagePattern = new Regex(@"/Type\s*/Page[^s]");
        /// <summary>
        /// Captures the digits of /N followed by a slash; only the first match is used, as the last
        /// fallback.
        /// </summary>
        private static readonly Regex _numPattern  = new Regex(@"\/N\s+([0-9]+)/");
        /// <summary>
        /// Captures each /Count value; the largest one is taken as the page total.
        /// </summary>
        private static readonly Regex _countPattern= new Regex(@"\/Count\s+([0-9]+)");
        private PageCounter()
        {
        }

        public static PageCounter GetInstance()
        {
            
            lock(_syncLock)
            {
               return _instance ?? ( _instance = new PageCounter() );
            }
        }


        public int GetPageCount(string path)
        {
            var fileInfo = new FileInfo(path);
            var pageCount = 0;
            try
            {
                // The extension is lowercased and stripped of dots and spaces, so .PDF and .Tif
                // both select a counter, while any other extension leaves pageCount at 0.
                switch (fileInfo.Extension.ToLower().Trim(' ', '.'))
                {
                    case "pdf":
                        pageCount = GetNumberOfPagesPDF(path);
                        break;
                    case "tif":
                    case "tiff":
                        pageCount = GetNumberOfPagesTiff(path);
                        break;
                }
            }
            catch (Exception ex)
            {
                
            }
            // Zero and failures both become 1; for example a .docx file or an unreadable PDF
            // counts as one page.
            return pageCount > 0 ? pageCount : 1;
        }

        private static int GetNumberOfPagesPDF(string path)
        {
            using (var r = new StreamReader(File.OpenRead(path)))
            {
                // The whole file is read into memory as text so the regular expressions can find
                // the ASCII keywords among the binary data.
                var pdfText = r.ReadToEnd();

                var pageMatches = _pagePattern.Matches(pdfText);
                // Page objects, when any are found, take priority over both fallbacks.
                if (pageMatches.Count > 0)
                return pageMatches.Count;

                var numValue = 0;
                var maxCount = 0;
                var numMatch = _numPattern.Match(pdfText);
                if (numMatch.Success)
                {
                    try
                    {
                        // A digit run too long for int makes int.Parse throw; the exception is
                        // swallowed and numValue stays 0.
                        numValue = int.Parse(numMatch.Groups[1].ToString());
                    }
                    catch (Exception e) { }
                }

                var countMatches = _countPattern.Matches(pdfText);
                if (countMatches.Count > 0)
                {
                    for (int i = 0; i < countMatches.Count; i++)
                    {
                        try
                        {
                            var count = int.Parse(countMatches[i].Groups[1].ToString());
                            if (count > maxCount)
                            {
                                maxCount = count;
                            }

                        }
                        catch (Exception e) { }
                    }
                }
                // If no /Count value above 0 was parsed, the /N value is used; for example /Count
                // 3 and /Count 12 give 12, while no /Count with /N 5 gives 5.
                return maxCount == 0 ? Math.Max(numValue, maxCount) : maxCount;
                
            }
        }   

        private static int GetNumberOfPagesTiff(string path)
        {
            var pageCount = 0;
            using (var im = Image.FromFile(path))
            {
                // Counts frames along the page dimension, one per page of a multipage TIFF.
                pageCount = im.GetFrameCount(FrameDimension.Page);
            }
            return pageCount;
        } 
    }
}
