namespace WX.GridCtrl.Extended
{
	/// <summary>
	/// What a ColumnOrRowCollection change event reports.
	/// </summary>
	public enum ChangeOperation
	{
		AddColumnOrRow,
		RemoveColumnOrRow
	}
}
