using System;

namespace WX.Doc
{
	/// <summary>
	/// Makes the href of a link to a type; null or empty means no link.
	/// </summary>
	public delegate string DocBasesLinkToTypeCreator(Type type);
}
