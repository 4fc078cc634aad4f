// Stand-in for wx.NET's wx.Grid and wx.GridSelectionMode, which are not served here.
// WX.dll's code uses them as types only.
namespace wx
{
	public class Grid
	{
	}

	public enum GridSelectionMode
	{
	}
}
