namespace WX.NetMacros
{
	/// <summary>
	/// The kind of member a MemberDescriptor names.
	/// </summary>
	public enum MemberType
	{
		Property,
		Method,
		Constructor
	}
}
