// Stand-in for wx.NET's wx.TTListCtrl, wx.ListItem, wx.ListItemStates and wx.ListCtrlNext, which are not served here.
// Only the indexer and GetNextItem that WX's TTListCtrlItemEnumerator calls; the rows are plain values, nothing is drawn.
using System.Collections.Generic;

namespace wx
{
	public enum ListItemStates
	{
		None
	}

	public enum ListCtrlNext
	{
		All
	}

	public class ListItem
	{
	}

	public class TTListCtrl
	{
		private List<ListItem> lstItems = new List<ListItem>();

		public ListItem this[int nIndex]
		{
			get { return lstItems[nIndex]; }
		}

		/// <summary>
		/// The row after nPos, or -1 when there is none.
		/// </summary>
		public int GetNextItem(int nPos, ListCtrlNext eNext, ListItemStates eState)
		{
			return nPos + 1 < lstItems.Count ? nPos + 1 : -1;
		}
	}
}
