namespace WX.GridCtrl.Extended
{
	/// <summary>
	/// Which attributes of the cells in a GridCellAttrChangedEvent changed.
	/// </summary>
	public enum GridCellAttrChangedEventModes
	{
		ValueCell
	}
}
