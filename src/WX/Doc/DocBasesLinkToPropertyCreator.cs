using System.Reflection;

namespace WX.Doc
{
	/// <summary>
	/// Makes the href of a link to a property; null or empty means no link.
	/// </summary>
	public delegate string DocBasesLinkToPropertyCreator(PropertyInfo property);
}
