namespace WX.NetMacros
{
	/// <summary>
	/// Xml: the name as XML documentation IDs write it ("Ns.Outer.Inner", "Ns.List`1").
	/// None: the same dotted name without the generic arity ("Ns.List").
	/// </summary>
	public enum TypeNameMode
	{
		Xml,
		None
	}
}
