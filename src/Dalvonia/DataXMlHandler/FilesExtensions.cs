/*
 * Groups file extensions by FilesExtensionsTypes, with flags for thumbnails, streaming and
 * compression on each group, and finds which group a given extension belongs to. The static
 * lookups take a dictionary of groups keyed by type and treat the GenerateThumbs group apart from
 * the others.
 */
using System;
using System.Collections.Generic;

namespace Dalvonia.DataXMlHandler
{
    class FilesExtensions
    {
        public FilesExtensionsTypes enumExtensiontype;
        public List<string> lstExtensions;
        public bool bGenerateThumbnail=false;
        public bool bIsStreamable = false; 
        public bool bForceCompress = false;
        public bool bSkipCompression = false;

        public FilesExtensions()
        {
            enumExtensiontype = FilesExtensionsTypes.NotSet ;
            lstExtensions = new List<string>();
        }

        /// <summary>
        /// sExtension must not be null. Input that is blank or only dots is ignored; anything else
        /// is stored unchanged, so ".JPG" keeps its dot and its case.
        /// </summary>
        public void vAddExtension(string sExtension)
        {
            if (string.IsNullOrEmpty(sExtension.Trim().TrimStart(new char[] { '.' })))
                return;
            lstExtensions.Add(sExtension);
        }

        /// <summary>
        /// Exact, case-sensitive match against the strings as they were stored.
        /// </summary>
        public bool bIsExtensionIncluded(string sExtension)
        {
            return lstExtensions.Contains(sExtension);
        }

        /// <summary>
        /// Strips leading dots and lowercases before matching, so ".JPG" becomes "jpg" and only
        /// entries stored in that form match. The GenerateThumbs group is skipped, and the first
        /// matching group in dictionary order wins.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions > DicListToSearch)
        {
            if (string.IsNullOrEmpty(sExtension.Trim().TrimStart(new char[] { '.' })))
                return null;

            foreach (FilesExtensions  oFileExt in DicListToSearch.Values)  
            {
                if(oFileExt.enumExtensiontype == FilesExtensionsTypes.GenerateThumbs)
				{
					continue;
                }
                if (oFileExt.lstExtensions.Contains(sExtension.TrimStart(new char[] { '.' }).ToLower()))
                    return oFileExt;
            }
            return null;
        }
       
        /// <summary>
        /// Always false in Intelli mode. The dictionary must hold a GenerateThumbs key, because its
        /// indexer throws otherwise. Matching uses the same dot-stripped, lowercase form as
        /// oSearchForExtensionOnFilesLists.
        /// </summary>
        public static bool isGenerateThumbExtension(string extension, Dictionary<FilesExtensionsTypes, FilesExtensions> DicListToSearch)
        {
            if (Settings.GetInstance().IsIntelli())
            {
                return false;
            }
            string cleanedUpExtension = extension.TrimStart(new char[] { '.' }).ToLower();
            if (string.IsNullOrEmpty(cleanedUpExtension))
                return false;
            FilesExtensions thumbExts = DicListToSearch[FilesExtensionsTypes.GenerateThumbs];
            if (thumbExts == null || thumbExts.lstExtensions.Count == 0)
                return false;
            return thumbExts.lstExtensions.Contains(cleanedUpExtension);
        }
    }

}
