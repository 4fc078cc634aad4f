namespace WX.GridCtrl.Extended.Renderers
{
	/// <summary>
	/// Draws a grid cell. CellAttr holds one and compares it; it has no members of its own yet.
	/// </summary>
	public interface IRenderer
	{
	}
}
