/*
 * Settings for one restore: where files go, whether existing files are replaced, the cache and
 * hybrid folders, and two maps from known machine folders to paths.
 */
using System.Collections.Generic;

namespace Dalvonia
{
	public class RestoreOptions
	{
		public enum MachinePaths
		{
			PathDesktop, PathDocuments, PathMusic, PathPictures, PathProgramData,
			PathProgFiles64, PathProgFiles86, PathVideos, PathWindows
		};

		public enum RestoreLocation { RL_ORIGINAL, RL_ALTERNATIVE };
		public enum ReplaceOptions { RO_REPLACE_NEWER, RO_ALWAYS_REPLACE, RO_DONT_REPLACE };

		public string sAlternativeLocation = string.Empty;
		public string sCurrentViewParentPath = string.Empty;
		public string sDownloadCacheFolder = string.Empty;
		public string sHybridLocation = string.Empty;
		public bool bRestoreHybrid = false;
		/// <summary>
		/// Defaults are RL_ORIGINAL for location and RO_REPLACE_NEWER for replacement.
		/// </summary>
		public RestoreLocation RL = RestoreLocation.RL_ORIGINAL;
		public ReplaceOptions RO = ReplaceOptions.RO_REPLACE_NEWER;
		/// <summary>
		/// Both maps start empty and are keyed by MachinePaths.
		/// </summary>
		public Dictionary<MachinePaths, string> CurrentMachinePaths = new Dictionary<MachinePaths, string>();
		public Dictionary<MachinePaths, string> RestoreMachinePaths = new Dictionary<MachinePaths, string>();
	};
}
