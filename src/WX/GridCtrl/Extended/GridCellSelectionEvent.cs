using System;
using System.Drawing;
using wx;
using Object = wx.Object;

namespace WX.GridCtrl.Extended
{
    /// <summary>
    /// Is taken when the status of cell selection changed.
    /// </summary>
    public class GridCellSelectionEvent : GridEventAffectingSingleCell
    {
        /// <summary>
        /// Mode, control and direction are fixed at construction and have no setters.
        /// </summary>
        private GridSelectionMode _mode;
        private Grid _ctrl;
        private bool _stateChangedFromUnselectToSelect;

        /// <summary>
        /// The cell's X is taken as the column and Y as the row elsewhere in these events; the
        /// caller passes true only for unselected-to-selected transitions.
        /// </summary>
        protected GridCellSelectionEvent(Grid ctrl, GridSelectionMode mode, Point cell, bool stateChangedFromUnselectToSelect) 
            : base(cell)
        {
            _ctrl = ctrl;
            _mode = mode;
            _stateChangedFromUnselectToSelect = stateChangedFromUnselectToSelect;
        }



        #region properties

        /// <summary>
        /// Gets the mode due to which the cells become selected or unselected.
        /// </summary>
        public GridSelectionMode Mode 
        {
            get { return _mode; }
        }


        /// <summary>
        /// Gets the grid control NET object that contains the cells whose selection state changed.
        /// </summary>
        public Grid Control
        {
            get { return _ctrl; }
        }


        /// <summary>
        /// Gets whether the cell selection state changed from unselected to selected.
        /// </summary>
        public bool Selected 
        {
            // False means the cell went from selected to unselected; there is no flag for an
            // unchanged state.
            get { return _stateChangedFromUnselectToSelect; }
        }


        #endregion // properties


        public override string ToString()
        {
            // The "from" and "to" words are derived from the one flag, so true prints "from
            // unselected to selected" and false prints the reverse.
            return Object._(
@"Grid cell selection of cells around {0} due to mode {1} changed from {2} to {3}.",
                CellCoord, _mode, _stateChangedFromUnselectToSelect ? 
                    "unselected" : "selected", _stateChangedFromUnselectToSelect ? 
                    "selected" : "unselected");
        }


    }//end of class
}//end of namespace
