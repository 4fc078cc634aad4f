namespace WX.GridCtrl.Extended
{
	/// <summary>
	/// How columns or rows are sized: by their label (columns) or by the label of their first cell (rows).
	/// </summary>
	public enum ColumnOrRowLayoutDescr
	{
		SizeByLabel,
		SizeByFirstCellLabel
	}
}
