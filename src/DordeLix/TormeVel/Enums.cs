/*
 * Declares enums for item kind, tree-filter inclusion state and filter mode.
 */
namespace DordeLix.TormeVel
{
    public enum InclusionType //for tree Filter
    {
        Included,
        AutoExcluded,
        ManualyExcluded,
        Undefined
    }

    public enum ItemType
    {
        File,
        Folder
    }
    public enum FilterMode
    {
        Include,
        Ecxlude,
        /// <summary>
        /// Aliases: Included equals Include (0), Excluded equals Ecxlude (1).
        /// </summary>
        Included = Include, Excluded = Ecxlude
    }
}
