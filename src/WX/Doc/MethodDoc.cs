using System.Xml;

namespace WX.Doc
{
	/// <summary>
	/// The documentation of a method or constructor, with its &lt;param&gt; texts.
	/// </summary>
	public class MethodDoc : BaseDoc
	{
		private NetMacros.MemberDescriptor _methodName;

		public MethodDoc(NetMacros.MemberDescriptor methodName, string xmlDoc)
			: base(xmlDoc)
		{
			_methodName = methodName;
		}

		public NetMacros.MemberDescriptor MethodName
		{
			get { return _methodName; }
		}

		/// <summary>
		/// The inner XML of the &lt;param&gt; of that name, or "" when there is none.
		/// </summary>
		public string GetDocOnParameter(string parameterName)
		{
			foreach (XmlElement oParam in _member.SelectNodes("param"))
			{
				if (oParam.GetAttribute("name") == parameterName)
				{
					return oParam.InnerXml.Trim();
				}
			}
			return "";
		}
	}
}
