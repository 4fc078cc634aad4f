/*
 * Carries a change mode plus a range of affected grid cells, given as minimum and maximum column
 * and row indices that are read back through read-only properties. The Point constructor covers a
 * single cell by passing X as both column bounds and Y as both row bounds.
 */
using System;

namespace WX.GridCtrl.Extended
{
    public class GridCellAttrChangedEvent : EventArgs
    {
        /// <summary>
        /// Both constructors end in the five-argument one, which overwrites these -1 defaults and
        /// the mode default.
        /// </summary>
        private int _minCol = -1;
        private int _maxCol = -1;
        private int _minRow = -1;
        private int _maxRow = -1;
        private GridCellAttrChangedEventModes _mode = GridCellAttrChangedEventModes.ValueCell;

        #region properties

        public GridCellAttrChangedEventModes Mode { get { return _mode; } }
        public int MinimalAffectedColumn { get { return _minCol; } }
        public int MaximalAffectedColumn { get { return _maxCol; } }
        public int MinimalAffectedRow { get { return _minRow; } }
        public int MaximalAffectedRow { get { return _maxRow; } }


        #endregion // properties

        // Constructors

        public GridCellAttrChangedEvent(GridCellAttrChangedEventModes mode, System.Drawing.Point cellCoord)
            : this(mode, cellCoord.X, cellCoord.X, cellCoord.Y, cellCoord.Y)
        {
        }

        /// <summary>
        /// Stores the bounds as given, without checking their order or sign.
        /// </summary>
        public GridCellAttrChangedEvent(GridCellAttrChangedEventModes mode, int minCol, int maxCol, int minRow, int maxRow)
        {
            _mode = mode;
            _minCol = minCol;
            _maxCol = maxCol;
            _minRow = minRow;
            _maxRow = maxRow;
        }


    }//end of class
}//end of namespace
