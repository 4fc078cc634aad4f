// Stand-in for wx.NET's wx.Font, which is not served here. Only MakeReadOnly, which WX.dll's code calls.
namespace wx
{
	public class Font
	{
		/// <summary>
		/// Its values have no setters, so it is always read-only.
		/// </summary>
		public object MakeReadOnly()
		{
			return this;
		}
	}
}
