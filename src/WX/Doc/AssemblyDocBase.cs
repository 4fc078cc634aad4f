using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace WX.Doc
{
	/// <summary>
	/// The XML documentation of one assembly: the file "AssemblyName.xml" from the first prefix
	/// directory that holds it, else beside the assembly. Members are found by their documentation
	/// IDs ("T:", "M:", "P:", "F:").
	/// </summary>
	public class AssemblyDocBase
	{
		private Dictionary<string, string> _members = new Dictionary<string, string>();

		public AssemblyDocBase(Assembly ass, bool showError, string[] prefixes)
		{
			string sFileName = ass.GetName().Name + ".xml";
			string sPath = null;
			foreach (string sPrefix in prefixes)
			{
				if (File.Exists(Path.Combine(sPrefix, sFileName)))
				{
					sPath = Path.Combine(sPrefix, sFileName);
					break;
				}
			}
			if (sPath == null && !string.IsNullOrEmpty(ass.Location) && File.Exists(Path.ChangeExtension(ass.Location, ".xml")))
			{
				sPath = Path.ChangeExtension(ass.Location, ".xml");
			}
			if (sPath == null)
			{
				if (showError)
				{
					Console.Error.WriteLine(wx.Object._("No documentation found for assembly {0}.", ass.FullName));
				}
				return;
			}
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(sPath);
			foreach (XmlElement oMember in oDoc.SelectNodes("/doc/members/member"))
			{
				_members[oMember.GetAttribute("name")] = oMember.InnerXml;
			}
		}

		public TypeDoc GetTypeDoc(NetMacros.TypeDescriptor documentedType)
		{
			string sXml;
			if (_members.TryGetValue("T:" + documentedType.GetFullName(NetMacros.TypeNameMode.Xml), out sXml))
			{
				return new TypeDoc(documentedType, sXml);
			}
			return null;
		}

		public string GetEnumDoc(Enum enumerationValue)
		{
			return GetEnumDoc(NetMacros.TypeDescriptor.GetTypeName(enumerationValue.GetType(), NetMacros.TypeNameMode.None) + "." + enumerationValue);
		}

		/// <summary>
		/// The summary of the enumeration value "Namespace.Type.Value", or null when it is not documented.
		/// </summary>
		public string GetEnumDoc(string enumerationValue)
		{
			string sXml;
			if (_members.TryGetValue("F:" + enumerationValue, out sXml))
			{
				return new BaseDoc(sXml).Summary;
			}
			return null;
		}

		public MethodDoc GetMethodDoc(NetMacros.MemberDescriptor methodDescriptor)
		{
			string sXml;
			if (_members.TryGetValue("M:" + methodDescriptor.GetFullName(NetMacros.TypeNameMode.Xml), out sXml))
			{
				return new MethodDoc(methodDescriptor, sXml);
			}
			return null;
		}

		public PropertyDoc GetPropertyDoc(NetMacros.MemberDescriptor propertyDescriptor)
		{
			string sXml;
			if (_members.TryGetValue("P:" + propertyDescriptor.GetFullName(NetMacros.TypeNameMode.Xml), out sXml))
			{
				return new PropertyDoc(propertyDescriptor, sXml);
			}
			return null;
		}
	}
}
