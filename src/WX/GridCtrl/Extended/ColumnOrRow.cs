using System;

namespace WX.GridCtrl.Extended
{
	/// <summary>
	/// A column or a row of a grid. Its index is -1 until a ColumnOrRowCollection takes it; a
	/// collection refuses one whose index is already set.
	/// </summary>
	public class ColumnOrRow : ICanBeMadeReadonly
	{
		internal int _index = -1;
		private string _name = "";
		private Type _typeConstraint = null;
		private CellAttr _cellAttrs = new CellAttr();
		private bool _readonly = false;

		public ColumnOrRow()
		{
		}

		public ColumnOrRow(Type typeConstraint)
		{
			_typeConstraint = typeConstraint;
		}

		public ColumnOrRow(string name)
		{
			_name = name ?? "";
		}

		public ColumnOrRow(string name, Type typeConstraint)
			: this(name)
		{
			_typeConstraint = typeConstraint;
		}

		public int Index
		{
			get { return _index; }
		}

		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// The type the values of this column or row must have, or null.
		/// </summary>
		public Type TypeConstraint
		{
			get { return _typeConstraint; }
		}

		public CellAttr CellAttrs
		{
			get { return _cellAttrs; }
			set
			{
				if (_readonly)
				{
					throw new InvalidOperationException();
				}
				_cellAttrs = value;
			}
		}

		public bool IsReadonly
		{
			get { return _readonly; }
		}

		public object MakeReadOnly()
		{
			_readonly = true;
			return this;
		}
	}
}
