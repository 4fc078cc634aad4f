// Stand-in for wx.NET's wx.EventListener delegate, which is not served here. WX's SListener stores one.
namespace wx
{
	public delegate void EventListener(object oSender, System.EventArgs oEvent);
}
