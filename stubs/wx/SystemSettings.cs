// Stand-in for wx.NET's wx.SystemSettings and wx.SystemColour, which are not served here.
// There is no desktop theme to ask: each system colour is a fixed plain value.
namespace wx
{
	public enum SystemColour
	{
		BtnFace,
		BtnHighlight,
		BtnShadow,
		BtnText,
		DarkShadow3D,
		Window,
		WindowText,
		Highlight,
		HighlightText
	}

	public static class SystemSettings
	{
		public static Colour GetColour(SystemColour eColour)
		{
			switch (eColour)
			{
				case SystemColour.BtnFace:
					return new Colour(240, 240, 240);
				case SystemColour.BtnShadow:
					return new Colour(160, 160, 160);
				case SystemColour.DarkShadow3D:
					return new Colour(105, 105, 105);
				case SystemColour.Highlight:
					return new Colour(0, 120, 215);
				case SystemColour.BtnText:
				case SystemColour.WindowText:
					return new Colour(0, 0, 0);
				default:
					return new Colour(255, 255, 255);
			}
		}
	}
}
