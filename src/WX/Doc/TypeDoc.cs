namespace WX.Doc
{
	/// <summary>
	/// The documentation of a type.
	/// </summary>
	public class TypeDoc : BaseDoc
	{
		private NetMacros.TypeDescriptor _documentedType;

		/// <summary>
		/// The descriptor is stored as given; the XML text goes to BaseDoc.
		/// </summary>
		public TypeDoc(NetMacros.TypeDescriptor documentedType, string xmlDoc)
			: base(xmlDoc)
		{
			_documentedType = documentedType;
		}

		public NetMacros.TypeDescriptor DocumentedType
		{
			get { return _documentedType; }
		}
	}
}
