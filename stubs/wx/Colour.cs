// Stand-in for wx.NET's wx.Colour, its colour database and wx.ColourToStringFormats, which are not served here.
// Plain RGB values, no native colour object.
using System.Collections.Generic;

namespace wx
{
	public enum ColourToStringFormats
	{
		HtmlSyntax
	}

	public class ColourDatabase
	{
		private Dictionary<string, Colour> dictColours = new Dictionary<string, Colour>();

		internal ColourDatabase()
		{
			dictColours["BLACK"] = new Colour(0, 0, 0);
			dictColours["WHITE"] = new Colour(255, 255, 255);
			dictColours["YELLOW"] = new Colour(255, 255, 0);
		}

		/// <summary>
		/// The colour of that name, or null when the name is not known.
		/// </summary>
		public Colour Find(string sName)
		{
			Colour oColour;
			if (sName != null && dictColours.TryGetValue(sName.ToUpperInvariant(), out oColour))
			{
				return oColour;
			}
			return null;
		}
	}

	public class Colour
	{
		private static ColourDatabase oTheColourDatabase = new ColourDatabase();
		private static Colour oBlackColour = new Colour(0, 0, 0);
		private int nRed;
		private int nGreen;
		private int nBlue;

		public Colour(int red, int green, int blue)
		{
			nRed = red;
			nGreen = green;
			nBlue = blue;
		}

		public static ColourDatabase TheColourDatabase
		{
			get { return oTheColourDatabase; }
		}

		public static Colour BlackColour
		{
			get { return oBlackColour; }
		}

		/// <summary>
		/// Its values have no setters, so it is always read-only.
		/// </summary>
		public object MakeReadOnly()
		{
			return this;
		}

		/// <summary>
		/// HtmlSyntax gives "#RRGGBB".
		/// </summary>
		public string GetAsString(ColourToStringFormats eFormat)
		{
			return string.Format("#{0:X2}{1:X2}{2:X2}", nRed, nGreen, nBlue);
		}

		public override bool Equals(object obj)
		{
			Colour oOther = obj as Colour;
			return oOther != null && oOther.nRed == nRed && oOther.nGreen == nGreen && oOther.nBlue == nBlue;
		}

		public override int GetHashCode()
		{
			return (nRed << 16) | (nGreen << 8) | nBlue;
		}
	}
}
