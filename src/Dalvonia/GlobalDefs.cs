/*
 * Holds shared string constants for gsxml files: a base name, the .gsxml and ._gsxml extensions
 * with matching wildcard patterns, and a purge extension.
 */
namespace Dalvonia
{
    public partial class GlobalDefs
    {
        public GlobalDefs()
        {

        }    

        public static string GSXML = "GSXml";
        public static string DOT_GSXML = ".gsxml";
        public static string DOT_UNDERSCORE_GSXML = "._gsxml";
        public static string STAR_DOT_GSXML = "*.gsxml";
        public static string STAR_DOT_UNDERSCORE_GSXML = "*._gsxml";
        public static string DOT_PURGEGSXML = ".purgegsxml";
    }
}
