using System;
using System.Drawing;

namespace WX.GridCtrl.Extended
{
	/// <summary>
	/// A grid event about one cell: X is the column, Y the row.
	/// </summary>
	public class GridEventAffectingSingleCell : EventArgs
	{
		private Point _cellCoord;

		protected GridEventAffectingSingleCell(Point cellCoord)
		{
			_cellCoord = cellCoord;
		}

		public Point CellCoord
		{
			get { return _cellCoord; }
		}
	}
}
