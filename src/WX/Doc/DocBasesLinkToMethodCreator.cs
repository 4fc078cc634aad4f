using System.Reflection;

namespace WX.Doc
{
	/// <summary>
	/// Makes the href of a link to a method; null or empty means no link.
	/// </summary>
	public delegate string DocBasesLinkToMethodCreator(MethodInfo method);
}
