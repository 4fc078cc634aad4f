using System;
using System.Reflection;

namespace WX.NetMacros
{
	/// <summary>
	/// Resolves descriptors against the assemblies loaded in the current application domain.
	/// </summary>
	public class RuntimeEnv
	{
		private const BindingFlags ALL_MEMBERS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

		/// <summary>
		/// The loaded type, or null. "A.B.C" is tried as written, then as the nested types "A.B+C", "A+B+C".
		/// </summary>
		public Type GetType(TypeDescriptor typeDescriptor)
		{
			string sName = typeDescriptor.GetFullName(TypeNameMode.Xml);
			while (sName.Length > 0)
			{
				foreach (Assembly oAssembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					try
					{
						Type oType = oAssembly.GetType(sName, false);
						if (oType != null)
						{
							return oType;
						}
					}
					catch (ArgumentException)
					{
						// Not a type name (documentation text is looked up word by word).
						return null;
					}
				}
				int nDot = sName.LastIndexOf('.');
				if (nDot < 0)
				{
					return null;
				}
				sName = sName.Substring(0, nDot) + "+" + sName.Substring(nDot + 1);
			}
			return null;
		}

		/// <summary>
		/// The method named; a MethodDescriptor must also match its parameter types. Null for
		/// properties and constructors.
		/// </summary>
		public MethodInfo GetMethod(MemberDescriptor memberDescriptor)
		{
			Type oType = memberDescriptor.MemberType == MemberType.Method ? GetType(memberDescriptor.DeclaringType) : null;
			if (oType == null)
			{
				return null;
			}
			foreach (MethodInfo oMethod in oType.GetMethods(ALL_MEMBERS))
			{
				if (oMethod.Name == memberDescriptor.Name && (!(memberDescriptor is MethodDescriptor)
					|| new MethodDescriptor(oMethod).GetFullName(TypeNameMode.Xml) == memberDescriptor.GetFullName(TypeNameMode.Xml)))
				{
					return oMethod;
				}
			}
			return null;
		}

		public ConstructorInfo GetConstructor(MethodDescriptor methodDescriptor)
		{
			Type oType = methodDescriptor.MemberType == MemberType.Constructor ? GetType(methodDescriptor.DeclaringType) : null;
			if (oType == null)
			{
				return null;
			}
			foreach (ConstructorInfo oConstructor in oType.GetConstructors(ALL_MEMBERS))
			{
				if (new MethodDescriptor(oConstructor).GetFullName(TypeNameMode.Xml) == methodDescriptor.GetFullName(TypeNameMode.Xml))
				{
					return oConstructor;
				}
			}
			return null;
		}

		public PropertyInfo GetProperty(MemberDescriptor memberDescriptor)
		{
			Type oType = GetType(memberDescriptor.DeclaringType);
			if (oType == null)
			{
				return null;
			}
			foreach (PropertyInfo oProperty in oType.GetProperties(ALL_MEMBERS))
			{
				if (oProperty.Name == memberDescriptor.Name)
				{
					return oProperty;
				}
			}
			return null;
		}

		/// <summary>
		/// The parameters of the method or constructor named, or null when it is not found.
		/// </summary>
		public ParameterInfo[] GetParameters(MethodDescriptor methodDescriptor)
		{
			MethodBase oMethod = GetMethod(methodDescriptor);
			if (oMethod == null)
			{
				oMethod = GetConstructor(methodDescriptor);
			}
			return oMethod == null ? null : oMethod.GetParameters();
		}

		/// <summary>
		/// A TypeDescriptor when the name is a loaded type, a MemberDescriptor for a property of one,
		/// a MethodDescriptor for a method of one, else null.
		/// </summary>
		public object GetDescriptor(string name)
		{
			TypeDescriptor oTypeDescriptor = TypeDescriptor.Parse(name);
			if (GetType(oTypeDescriptor) != null)
			{
				return oTypeDescriptor;
			}
			int nDot = name.LastIndexOf('.');
			Type oType = nDot > 0 ? GetType(TypeDescriptor.Parse(name.Substring(0, nDot))) : null;
			if (oType == null)
			{
				return null;
			}
			string sMember = name.Substring(nDot + 1);
			foreach (PropertyInfo oProperty in oType.GetProperties(ALL_MEMBERS))
			{
				if (oProperty.Name == sMember)
				{
					return new MemberDescriptor(oProperty);
				}
			}
			foreach (MethodInfo oMethod in oType.GetMethods(ALL_MEMBERS))
			{
				if (oMethod.Name == sMember)
				{
					return new MethodDescriptor(oMethod);
				}
			}
			return null;
		}
	}
}
