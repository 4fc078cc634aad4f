using System;
using System.Reflection;

namespace WX.NetMacros
{
	/// <summary>
	/// Names a method or constructor ("#ctor") with the types of its parameters, as XML documentation
	/// IDs write them: "Ns.Type.Method(System.Int32,System.String)", no parentheses without parameters.
	/// </summary>
	public class MethodDescriptor : MemberDescriptor
	{
		private string[] _parameterTypes;

		public MethodDescriptor(ConstructorInfo constructor)
			: base(new TypeDescriptor(constructor.DeclaringType), "#ctor", MemberType.Constructor)
		{
			_parameterTypes = GetParameterTypes(constructor);
		}

		public MethodDescriptor(MethodInfo method)
			: base(new TypeDescriptor(method.DeclaringType), method.Name, MemberType.Method)
		{
			_parameterTypes = GetParameterTypes(method);
		}

		private MethodDescriptor(TypeDescriptor declaringType, string name, string[] parameterTypes)
			: base(declaringType, name, name == "#ctor" ? MemberType.Constructor : MemberType.Method)
		{
			_parameterTypes = parameterTypes;
		}

		private static string[] GetParameterTypes(MethodBase method)
		{
			// Always Xml mode, so GetFullName(None) strips arity from the type part only;
			// parameter types keep "`1" and "``0".
			return Array.ConvertAll(method.GetParameters(), p => TypeDescriptor.GetTypeName(p.ParameterType, TypeNameMode.Xml));
		}

		public override string GetFullName(TypeNameMode mode)
		{
			// Parse reads "Ns.T.M()" as no parameters too, so both spellings print as "Ns.T.M" and
			// compare equal.
			if (_parameterTypes.Length == 0)
			{
				return base.GetFullName(mode);
			}
			return base.GetFullName(mode) + "(" + string.Join(",", _parameterTypes) + ")";
		}

		/// <summary>
		/// Reads "M:Ns.Type.Method(System.Int32)" or "Ns.Type.Method(System.Int32)".
		/// </summary>
		public static new MethodDescriptor Parse(string methodName)
		{
			MemberDescriptor oMember;
			string[] aParameterTypes = new string[0];
			int nParen = methodName.IndexOf('(');
			if (nParen < 0)
			{
				oMember = MemberDescriptor.Parse(methodName);
			}
			else
			{
				// Cut before '(' so that dots in parameter types do not move the split between
				// type and member.
				oMember = MemberDescriptor.Parse(methodName.Substring(0, nParen));
				string sParameters = methodName.Substring(nParen + 1).TrimEnd(')');
				if (sParameters.Length > 0)
				{
					// The split also cuts inside braces, so "D{A,B}" becomes two entries, but the
					// Join in GetFullName gives back the same text, so comparisons still hold.
					aParameterTypes = sParameters.Split(',');
				}
			}
			return new MethodDescriptor(oMember.DeclaringType, oMember.Name, aParameterTypes);
		}
	}
}
