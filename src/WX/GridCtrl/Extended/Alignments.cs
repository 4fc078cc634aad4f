namespace WX.GridCtrl.Extended
{
	/// <summary>
	/// Alignment of a cell's content; Not is what a CellAttr without an alignment reports.
	/// </summary>
	public enum Alignments
	{
		Not
	}
}
