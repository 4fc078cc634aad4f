namespace Dalvonia
{
    public partial class GlobalDefs
    {
        public static string GSXMLz = "GSXmlz";
        /// <summary>
        /// Search pattern for DOT_PURGEGSXML, declared in the other part of this class.
        /// </summary>
        public static string STAR_DOT_PURGEGSXML = "*.purgegsxml";
    }
}
