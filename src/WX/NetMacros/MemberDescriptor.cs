using System.Reflection;

namespace WX.NetMacros
{
	/// <summary>
	/// Names a member by its declaring type and name, without loading it.
	/// </summary>
	public class MemberDescriptor
	{
		private TypeDescriptor _declaringType;
		private string _name;
		private MemberType _memberType;

		protected MemberDescriptor(TypeDescriptor declaringType, string name, MemberType memberType)
		{
			_declaringType = declaringType;
			_name = name;
			_memberType = memberType;
		}

		public MemberDescriptor(PropertyInfo property)
			: this(new TypeDescriptor(property.DeclaringType), property.Name, MemberType.Property)
		{
		}

		public TypeDescriptor DeclaringType
		{
			get { return _declaringType; }
		}

		public string Name
		{
			get { return _name; }
		}

		public MemberType MemberType
		{
			get { return _memberType; }
		}

		public virtual string GetFullName(TypeNameMode mode)
		{
			return _declaringType.GetFullName(mode) + "." + _name;
		}

		/// <summary>
		/// Reads "P:Ns.Type.Member" as a property, and "M:Ns.Type.Member" or "Ns.Type.Member" as a method.
		/// </summary>
		public static MemberDescriptor Parse(string memberName)
		{
			MemberType eType = memberName.StartsWith("P:") ? MemberType.Property : MemberType.Method;
			if (memberName.Length > 1 && memberName[1] == ':')
			{
				memberName = memberName.Substring(2);
			}
			int nDot = memberName.LastIndexOf('.');
			return new MemberDescriptor(TypeDescriptor.Parse(nDot < 0 ? "" : memberName.Substring(0, nDot)), memberName.Substring(nDot + 1), eType);
		}
	}
}
