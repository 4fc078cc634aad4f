using System;
using System.Text.RegularExpressions;

namespace WX.NetMacros
{
	/// <summary>
	/// Names a type by namespace and name (nested types as "Outer.Inner"), without loading it.
	/// </summary>
	public class TypeDescriptor
	{
		private string _namespace;
		private string _name;

		public TypeDescriptor(Type type)
		{
			_namespace = type.Namespace ?? "";
			_name = GetTypeName(type, TypeNameMode.Xml);
			if (_namespace.Length > 0 && _name.StartsWith(_namespace + ".", StringComparison.Ordinal))
			{
				_name = _name.Substring(_namespace.Length + 1);
			}
		}

		private TypeDescriptor(string sNamespace, string sName)
		{
			_namespace = sNamespace;
			_name = sName;
		}

		public string Namespace
		{
			get { return _namespace; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string GetFullName(TypeNameMode mode)
		{
			string sFullName = _namespace.Length > 0 ? _namespace + "." + _name : _name;
			return mode == TypeNameMode.None ? Regex.Replace(sFullName, "`+[0-9]+", "") : sFullName;
		}

		/// <summary>
		/// Reads "T:Ns.Type" or "Ns.Type": the last dotted part is the name.
		/// </summary>
		public static TypeDescriptor Parse(string typeName)
		{
			if (typeName.Length > 1 && typeName[1] == ':')
			{
				typeName = typeName.Substring(2);
			}
			int nDot = typeName.LastIndexOf('.');
			if (nDot < 0)
			{
				return new TypeDescriptor("", typeName);
			}
			return new TypeDescriptor(typeName.Substring(0, nDot), typeName.Substring(nDot + 1));
		}

		/// <summary>
		/// The full name of a type as XML documentation IDs write it: "+" of nested types becomes ".",
		/// a by-ref parameter ends in "@", type arguments stand in braces ("List{System.String}").
		/// </summary>
		public static string GetTypeName(Type type, TypeNameMode mode)
		{
			string sName;
			if (type.IsByRef)
			{
				sName = GetTypeName(type.GetElementType(), mode) + "@";
			}
			else if (type.IsArray)
			{
				sName = GetTypeName(type.GetElementType(), mode) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
			}
			else if (type.IsGenericParameter)
			{
				sName = (type.DeclaringMethod != null ? "``" : "`") + type.GenericParameterPosition;
			}
			else if (type.IsGenericType && !type.IsGenericTypeDefinition)
			{
				string sDefinition = Regex.Replace(GetTypeName(type.GetGenericTypeDefinition(), mode), "`[0-9]+$", "");
				string[] aArgs = Array.ConvertAll(type.GetGenericArguments(), t => GetTypeName(t, mode));
				sName = sDefinition + "{" + string.Join(",", aArgs) + "}";
			}
			else
			{
				sName = (type.FullName ?? type.Name).Replace('+', '.');
			}
			return mode == TypeNameMode.None && !type.IsGenericParameter ? Regex.Replace(sName, "`+[0-9]+", "") : sName;
		}
	}
}
