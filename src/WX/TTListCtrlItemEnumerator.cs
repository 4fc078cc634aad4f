using System;
using System.Collections;
using System.Collections.Generic;
using wx;

namespace WX
{
	public sealed class TTListCtrlItemEnumerator : IEnumerator<ListItem>
	{
		private TTListCtrl _ctrl;
		/// <summary>
		/// Holds the index of the current item, where -1 means no item yet, so the first MoveNext
		/// asks the control for the first match.
		/// </summary>
		private int _pos = -1;
		private ListItemStates _stateFilter = ListItemStates.None;
		private ListCtrlNext _direction = ListCtrlNext.All;

		/// <summary>
		/// Uses the default state filter None and direction All.
		/// </summary>
		public TTListCtrlItemEnumerator( TTListCtrl ctrl )
		{
			_ctrl = ctrl;
		}
		public TTListCtrlItemEnumerator( TTListCtrl ctrl, ListItemStates stateFilter )
		{
			_ctrl = ctrl;
			_stateFilter = stateFilter;
		}
		public TTListCtrlItemEnumerator( TTListCtrl ctrl, ListItemStates stateFilter, ListCtrlNext direction )
		{
			_ctrl = ctrl;
			_stateFilter = stateFilter;
			_direction = direction;
		}

		public ListItemStates StateFilter { get { return _stateFilter; } }
		public ListCtrlNext Direction { get { return _direction; } }

		/// <summary>
		/// Looks the item up in the control by index on each read, and returns null before the
		/// first MoveNext or after Reset.
		/// </summary>
		public ListItem Current { get { return (_pos >= 0 ? _ctrl[_pos] : null); } }
		~TTListCtrlItemEnumerator()
		{
			Dispose( false );
		}
		void Dispose( bool disposing )
		{
		}
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		object IEnumerator.Current { get { return Current; } }
		public bool MoveNext()
		{
			// Each step asks the control for the next item after _pos that matches the direction
			// and state filter.
			_pos = _ctrl.GetNextItem( _pos, _direction, _stateFilter );
			// A result of -1 ends the enumeration.
			return (_pos != -1);
		}
		public void Reset()
		{
			_pos = -1;
		}
	}
}
