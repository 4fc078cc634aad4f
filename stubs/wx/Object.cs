// Stand-in for wx.NET's wx.Object (the root of the wx.NET wrappers), which is not served here.
// Only the static translation helper "_" that WX.dll's code calls: no catalogue, the text is returned as given.
namespace wx
{
	public class Object
	{
		/// <summary>
		/// Returns the text, formatted with the arguments when there are any.
		/// </summary>
		public static string _(string sFormat, params object[] aArgs)
		{
			if (aArgs == null || aArgs.Length == 0)
			{
				return sFormat;
			}
			return string.Format(sFormat, aArgs);
		}

		/// <summary>
		/// Returns the text of a value, such as an enumeration member.
		/// </summary>
		public static string _(object oValue)
		{
			return oValue == null ? "" : oValue.ToString();
		}
	}
}
