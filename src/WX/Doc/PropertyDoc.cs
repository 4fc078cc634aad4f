namespace WX.Doc
{
	/// <summary>
	/// The documentation of a property.
	/// </summary>
	public class PropertyDoc : BaseDoc
	{
		private NetMacros.MemberDescriptor _property;

		public PropertyDoc(NetMacros.MemberDescriptor property, string xmlDoc)
			: base(xmlDoc)
		{
			_property = property;
		}

		public NetMacros.MemberDescriptor Property
		{
			get { return _property; }
		}
	}
}
