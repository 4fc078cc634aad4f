namespace WX.GridCtrl.Editors
{
	/// <summary>
	/// The editor of a grid cell. CellAttr holds one and compares it; it has no members of its own yet.
	/// </summary>
	public class GridCellEditor
	{
	}
}
