/*
 * Loads include and exclude filters from an XML file and answers whether a path is covered by
 * them. Init reads the file only when hybrid filters are enabled in settings, and IsInitialized
 * records whether loading succeeded. Filters are kept in a SortedDictionary keyed by path and
 * ordered by PathComparer, deepest path first. IsFileIncludedInHybrid therefore meets the most
 * specific folder rule before broader ones, and meets the $$ALL$$ rule, which has no separators,
 * among the last. HybridFilter holds one parsed rule, including its compiled Regex.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Dalvonia.CommonTypes;
using LanreNor;

#endregion

#region NAMESPACE

namespace Dalvonia
{
    #region HybridFilter

    /// <summary>
    /// One rule from the filters file; a Path of $$ALL$$ marks a rule that applies to every path.
    /// </summary>
    public struct HybridFilter
    {
        public string Path { get; set; }
        public HybridFilterType Type { get; set; }
        public HybridFilterMaskType MaskType { get; set; }
        public string Mask { get; set; }
        public Regex RegularExpression { get; set; }
        public bool IsRegEx { get; set; }

        public bool IsAllFiles
        {
            get
            {
                // Matches the literal marker ordinally, so case matters.
                return 0 == string.CompareOrdinal(Path, "$$ALL$$");
            }
        }
    }
    #endregion

    #region PathComparer
    /// <summary>
    /// Orders paths by descending separator count and then case-insensitively. Two keys that differ
    /// only in case compare equal, so the dictionary treats them as one.
    /// </summary>
    class PathComparer : IComparer<string>
    {
        public int Compare(string X, string Y)
        {
            int nXSlashs = PathComparer.SlashCounter(X);
            int nYSlashs = PathComparer.SlashCounter(Y);

            if (nXSlashs > nYSlashs) return -1;
            if (nXSlashs < nYSlashs) return 1;

            return string.Compare(X, Y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts / and \ characters but skips the last character, so a trailing separator adds no
        /// depth. C:\a\ counts 1, C:\a\b counts 2 and C:\a\b\ counts 2, while an empty string
        /// counts 0.
        /// </summary>
        public static int SlashCounter(string stPath)
        {
            int nSlashs = 0;

            for (int i = 0; i < stPath.Length - 1; ++i)
            {
                if (stPath[i] == '/' || stPath[i] == '\\') ++nSlashs;
            }

            return nSlashs;
        }
    }
    #endregion

    public class HybridFiltersManager
    {
        private readonly Settings _settings = Settings.GetInstance();

        public bool IsInitialized { get; set; }

        private SortedDictionary<string, HybridFilter> _filtersList
            = new SortedDictionary<string, HybridFilter>(new PathComparer());

        /// <summary>
        /// IsInitialized is reset first, so a disabled setting or a failed reload leaves it false.
        /// </summary>
        public void Init()
        {
            IsInitialized = false;
            if (_settings._Configurations.EnableHybridFilters)
            {
                IsInitialized = LoadHybridFilters();
            }
        }

        /// <summary>
        /// Each Filter element with text becomes one rule. Type 0 means file, any other value means
        /// folder, and a missing Type means file; MaskType 0 means exclude and other values
        /// include; IsRegEx is true only for 1. A wildcard mask is rewritten by RegexMaker and
        /// flagged as regex, then any non-empty mask is compiled. The first rule seen for a key
        /// wins. On any error, including a missing file, the exception is logged, the list is set
        /// to null and false is returned.
        /// </summary>
        private bool LoadHybridFilters()
        {
            string stHybridPath = _settings._DalvoniaPaths.HybridFiltersPath;
            Debug.Print("LoadHybridFilters: Hybrid Filters file in {0}", stHybridPath);

            try
            {
                if (!File.Exists(stHybridPath))
                {
                    Debug.Print("---- Error : Cannot fine Hybrid Filters file in {0}", stHybridPath);
                    throw new Exception(string.Format("File does not exist: {0}", stHybridPath));
                }

                // load the xml file
                XmlDocument xmlReader = new XmlDocument();
                xmlReader.Load(stHybridPath);

                XmlNodeList nodeList = xmlReader.SelectNodes("HybridFilters/Filter");
                if (nodeList == null)
                {
                    Debug.Print("----- Error : did not file Hybrid filters in XML");
                    throw new Exception("Could not load Hybrid filters");
                }

                foreach (XmlNode xmlNode in nodeList)
                {
                    if (string.IsNullOrEmpty(xmlNode.InnerText)) continue;

                    HybridFilter filter = new HybridFilter {Path = xmlNode.InnerText};

                    if (xmlNode.Attributes != null)
                    {
                        if (xmlNode.Attributes["Type"] != null)
                        {
                            filter.Type =
                                xmlNode.Attributes["Type"].InnerText == "0"
                                ? HybridFilterType.File
                                : HybridFilterType.Folder;
                        }
                        else filter.Type = HybridFilterType.File;

                        if (HybridFilterType.Folder == filter.Type && string.CompareOrdinal(filter.Path, "$$ALL$$") != 0)
                        {
                            // Folder paths other than $$ALL$$ are passed through PathHelper.AddBS
                            // before being used as both key and prefix.
                            filter.Path = PathHelper.AddBS(filter.Path);
                        }

                        if (xmlNode.Attributes["Mask"] != null)
                        {
                            filter.Mask = xmlNode.Attributes["Mask"].InnerText;
                        }

                        if (xmlNode.Attributes["MaskType"] != null)
                        {
                            filter.MaskType =
                                xmlNode.Attributes["MaskType"].InnerText == "0"
                                ? HybridFilterMaskType.Exclude
                                : HybridFilterMaskType.Include;
                        }

                        if (xmlNode.Attributes["IsRegEx"] != null)
                        {
                            filter.IsRegEx = xmlNode.Attributes["IsRegEx"].InnerText == "1";
                        }

                        // adds *\.ext support
                        if (!(string.IsNullOrEmpty(filter.Mask) || filter.IsRegEx))
                        {
                            filter.Mask = RegexMaker.ConvertWildCardsToRegEx(filter.Mask);
                            filter.IsRegEx = true;
                        }

                        if (!string.IsNullOrEmpty(filter.Mask))
                        {
                            // A pattern that fails to compile throws here and aborts the whole
                            // load, not just this rule.
                            filter.RegularExpression = new Regex(filter.Mask);
                        }
                    }

                    // dup item - skipping
                    if (_filtersList.ContainsKey(filter.Path)) continue;

                    // adding to sorted list
                    _filtersList[filter.Path] = filter;
                }

                Debug.Print("\n\nNumber of found filters : {0}\n\n", _filtersList.Count);

                return true;
            }
            catch (Exception ex)
            {
                Debug.Print("\n\n-----------Exception in LoadHybridFilters. Desc : {0}", ex.Message);
                { CoreStaticMembers.ologger.LogException("Failed reading Hybrid+ filters", ex); }
                _filtersList = null;
            }

            return false;
        }

        /// <summary>
        /// Called when not use Hybrid engine, because it needs to be checked 
        /// downstream if the file was already backeup or not.
        /// </summary>
        /// <param name="path">Path of file to check</param>
        /// <returns>Returns false if file is excluded or hybrid is not initilized</returns>
        public bool IsFileIncludedInHybrid(string path)
        {
            // With filtering disabled every path counts as included. This check must come before
            // the IsInitialized test, which is false in that state.
            if (!_settings._Configurations.EnableHybridFilters) return true;

            // When filtering is enabled but loading failed or never ran, nothing is included.
            if (!IsInitialized)
            {
                CoreStaticMembers.ologger.LogError("Hybrid filters are not initialized");
                return false;
            }

            if (string.IsNullOrEmpty(path)) return false;

            // Rules are visited deepest first. A file rule decides only on an exact
            // case-insensitive match. A folder rule applies when its path is a case-insensitive
            // prefix of the path or it is $$ALL$$, and is skipped if it has no mask. An include
            // rule returns its regex result at once; an exclude rule returns false on a match and
            // otherwise lets the search go on. For example, if the C:\Docs\ include pattern does
            // not match C:\Docs\a.tmp, the result is false and a $$ALL$$ rule is never tried.
            foreach (HybridFilter filter in _filtersList.Values)
            {
                if (HybridFilterType.File == filter.Type)
                {
                    if (0 == string.Compare(filter.Path, path, StringComparison.OrdinalIgnoreCase)) return true;
                    continue;
                }

                if (0 != string.Compare(filter.Path, 0, path, 0, filter.Path.Length, true) && !filter.IsAllFiles)
                    continue;

                if (string.IsNullOrEmpty(filter.Mask))
                {
                    continue;
                }

                switch (filter.MaskType)
                {
                    case HybridFilterMaskType.Include:
                        {
                            return filter.RegularExpression.IsMatch(path);
                        }
                    case HybridFilterMaskType.Exclude:
                        {
                            if (filter.RegularExpression.IsMatch(path))
                            {
                                CoreStaticMembers.ologger.LogError(string.Format("File: \"{0}\" is excluded from hybrid", path));
                                return false;
                            }

                            break;
                        }
                }
            }

            return true;
        }
    }
}

#endregion
