using System.Globalization;

namespace WX
{
	/// <summary>
	/// Turns a cell value into its text in the given culture.
	/// </summary>
	public delegate string ToStringConverter(object value, CultureInfo culture);
}
