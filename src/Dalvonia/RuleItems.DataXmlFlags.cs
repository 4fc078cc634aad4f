namespace Dalvonia
{
    public abstract partial class RuleItem
    {
        /// <summary>
        /// Set when a Data.xml item has an empty include mask: every extension is taken.
        /// </summary>
        public bool bIncludeAllExtensions = false;

        /// <summary>
        /// The name DataXMLHandler uses for bBackupAndOCR.
        /// </summary>
        public bool bIsBackupAndOCR
        {
            get
            {
                return bBackupAndOCR;
            }
            set
            {
                bBackupAndOCR = value;
            }
        }
    }
}
