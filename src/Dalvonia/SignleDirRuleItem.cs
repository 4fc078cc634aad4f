namespace Dalvonia
{
    /// <summary>
    /// A path-only folder rule as DataXMLHandler builds it from a Data.xml item or a filter entry:
    /// included or excluded, with no data category.
    /// </summary>
    public class SignleDirRuleItem : SingleRuleItem
    {
        public SignleDirRuleItem(string sItemPath, bool bExcluded)
            : base(sItemPath, bExcluded, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleType.TypeFolder)
        {
        }
    }
}
