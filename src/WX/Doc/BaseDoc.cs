using System.Collections.Generic;
using System.Xml;

namespace WX.Doc
{
	/// <summary>
	/// The documentation of one code element, read from the inner XML of its &lt;member&gt; element in
	/// an XML documentation file: the summary (inner XML) and the cref of every &lt;see&gt; and
	/// &lt;seealso&gt;. An empty text gives an empty summary and no references.
	/// </summary>
	public class BaseDoc
	{
		private string _summary = "";
		private List<string> _see = new List<string>();
		private List<string> _seeAlso = new List<string>();
		protected XmlElement _member;

		internal BaseDoc(string xmlDoc)
		{
			XmlDocument oDoc = new XmlDocument();
			oDoc.LoadXml("<member>" + (xmlDoc ?? "") + "</member>");
			_member = oDoc.DocumentElement;
			XmlNode oSummary = _member.SelectSingleNode("summary");
			if (oSummary != null)
			{
				_summary = oSummary.InnerXml.Trim();
			}
			foreach (XmlElement oSee in _member.SelectNodes(".//see[@cref]"))
			{
				_see.Add(oSee.GetAttribute("cref"));
			}
			foreach (XmlElement oSeeAlso in _member.SelectNodes(".//seealso[@cref]"))
			{
				_seeAlso.Add(oSeeAlso.GetAttribute("cref"));
			}
		}

		public string Summary
		{
			get { return _summary; }
		}

		public ICollection<string> See
		{
			get { return _see; }
		}

		public ICollection<string> SeeAlso
		{
			get { return _seeAlso; }
		}
	}
}
