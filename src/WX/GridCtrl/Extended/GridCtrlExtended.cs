/*
 * Describes how grid cells, columns and rows look, and keeps per-index column and row settings.
 * ColourSet2D and ColourSet3D hold colour groups, and CellAttr bundles them with editor, renderer,
 * font, alignment, string converter and free-form properties; all three can be frozen with
 * MakeReadOnly. CellAttr.Merge layers a more specific attribute set over a less specific one,
 * field by field. ColumnOrRowCollection stores only the columns or rows that were set explicitly,
 * keyed by position, and makes read-only default entries from StdCellAttrs for every other index.
 * Structural changes raise a cancellable OnChanging event before the change and OnChanged after
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using wx;

namespace WX.GridCtrl.Extended {
	#region ColourSet3D
	/// <summary>
	/// This class describes colour set used for controls with 3D-Look (Buttons)
	/// </summary>
	public class ColourSet3D : ICanBeMadeReadonly, ICloneable {

		#region private members
		/// <summary>
		/// The defaults are read from the system button colours when each instance is built, so
		/// every new set reflects the settings current at that moment.
		/// </summary>
		private Colour _btnFaceColour = SystemSettings.GetColour(SystemColour.BtnFace);
		private Colour _btnHighLightColour = SystemSettings.GetColour(SystemColour.BtnHighlight);
		private Colour _btnShadowColour = SystemSettings.GetColour(SystemColour.BtnShadow);
		private Colour _btnTextColour = SystemSettings.GetColour(SystemColour.BtnText);
		private Colour _btnDarkShadowColour = SystemSettings.GetColour(SystemColour.DarkShadow3D);
		/// <summary>
		/// The primary selection defaults to yellow face with black text, unlike the system-derived
		/// button colours above.
		/// </summary>
		private Colour _btnPrimSelFaceColour = Colour.TheColourDatabase.Find("YELLOW");
		private Colour _btnPrimSelTextColour = Colour.BlackColour;
		/// <summary>
		/// Once true, every property setter throws InvalidOperationException; nothing in this class
		/// sets it back to false.
		/// </summary>
		private bool _readonly = false;
		#endregion

		#region Constructor
		public ColourSet3D() {
		}
		
		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="src">Values to copy</param>
		public ColourSet3D(ColourSet3D src) {
			// A null source leaves the system defaults in place. The colour references are shared
			// with the source rather than duplicated, and the read-only flag is not taken over, so
			// a copy of a frozen set can be changed again.
			if (src != null) {
				_btnDarkShadowColour = src._btnDarkShadowColour;
				_btnFaceColour = src._btnFaceColour;
				_btnHighLightColour = src._btnHighLightColour;
				_btnShadowColour = src._btnShadowColour;
				_btnTextColour = src._btnTextColour;
				_btnPrimSelFaceColour = src._btnPrimSelFaceColour;
				_btnPrimSelTextColour = src._btnPrimSelTextColour;
			}
		}

		#endregion

 		#region Public Properties
		public Colour BtnFaceColour {
			get { return _btnFaceColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_btnFaceColour = value;
			}
		}
 		public Colour PrimarySelectionFaceColour {
			get { return _btnPrimSelFaceColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_btnPrimSelFaceColour = value;
			}
		}
    
		public Colour BtnHighlightColour {
			get { return _btnHighLightColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				if(_readonly)
					throw new InvalidOperationException();
				_btnHighLightColour = value;
			}
		}
    
		public Colour BtnShadowColour {
			get { return _btnShadowColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_btnShadowColour = value;
			}
		}
    
		public Colour BtnDarkShadow {
			get { return _btnDarkShadowColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_btnDarkShadowColour = value;
			}
		}
    
		public Colour BtnTextColour {
			get { return _btnTextColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_btnTextColour = value;
			}
		}
 		public Colour PrimarySelectionTextColour {
			get { return _btnPrimSelTextColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_btnPrimSelTextColour = value;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Returns false for null or any object that is not a ColourSet3D; otherwise six of the
		/// colours are compared pairwise with Colour.Equals.
		/// </summary>
		public override bool Equals(object obj) {
			ColourSet3D val = obj as ColourSet3D;
			if (val != null) {
				return  BtnFaceColour.Equals(val.BtnFaceColour) &&
						BtnHighlightColour.Equals(val.BtnHighlightColour) &&
						BtnShadowColour.Equals(val.BtnShadowColour) &&
						BtnTextColour.Equals(val.BtnTextColour) &&
 						PrimarySelectionFaceColour.Equals(val.PrimarySelectionFaceColour) &&
 						PrimarySelectionTextColour.Equals(val.PrimarySelectionTextColour);
		    }
		    else 
			    return false;
		}

		/// <summary>
		/// Combines only four of the colours that Equals compares, so two sets that are equal
		/// always produce the same hash.
		/// </summary>
		public override int GetHashCode() {
			return  BtnFaceColour.GetHashCode() 
					^ BtnHighlightColour.GetHashCode() 
					^ BtnShadowColour.GetHashCode() 
					^ BtnTextColour.GetHashCode();
 		}
		#endregion

		#region ICanBeMadeReadonly Members

		public bool IsReadonly {
			get { 
				return _readonly;
			}
		}

		/// <summary>
		/// Freezes this set and passes MakeReadOnly on to every non-null colour it holds. It
		/// returns the same instance, so the call can be chained.
		/// </summary>
		public object MakeReadOnly() {
			_readonly = true;
			if(_btnDarkShadowColour != null)
				_btnDarkShadowColour.MakeReadOnly();
			if(_btnFaceColour != null)
				_btnFaceColour.MakeReadOnly();
			if(_btnHighLightColour != null)
				_btnHighLightColour.MakeReadOnly();
			if(_btnShadowColour != null)
				_btnShadowColour.MakeReadOnly();
			if(_btnTextColour != null)
				_btnTextColour.MakeReadOnly();
			if(_btnPrimSelFaceColour != null)
				_btnPrimSelFaceColour.MakeReadOnly();
			if(_btnPrimSelTextColour != null)
				_btnPrimSelTextColour.MakeReadOnly();
			return this;
		}
		#endregion

		#region ICloneable Members

		/// <summary>
		/// Goes through the copy constructor, so the clone shares the Colour objects and starts
		/// writable.
		/// </summary>
		public object Clone() {
			return new ColourSet3D(this);
		}
		#endregion

	}
	#endregion //Ende Samples(Colour3D)

	#region ColourSet2D
	/// <summary>
	/// This class describes colour set used for text columns
	/// </summary>
	public class ColourSet2D : ICanBeMadeReadonly, ICloneable {
		#region private members
		/// <summary>
		/// Defaults come from the system window and highlight colours; the primary selection uses
		/// yellow background and black foreground, the same pair that ColourSet3D uses.
		/// </summary>
		private Colour _bgColour = SystemSettings.GetColour(SystemColour.Window);
		private Colour _fgColour = SystemSettings.GetColour(SystemColour.WindowText);
		private Colour _selBgColour = SystemSettings.GetColour(SystemColour.Highlight);
		private Colour _selFgColour = SystemSettings.GetColour(SystemColour.HighlightText);
 		private Colour _primSelBgColour = Colour.TheColourDatabase.Find("YELLOW");
 		private Colour _primSelFgColour = Colour.BlackColour;
		private bool _readonly = false;
		#endregion

		#region Public Properties
		public Colour Background {
			get { return _bgColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_bgColour = value;
			}
		}
 
		public Colour Foreground {
			get { return _fgColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_fgColour = value;
			}
		}
 
		public Colour BackgroundSelected {
			get { return _selBgColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_selBgColour = value;
			}
		}
 
		public Colour ForegroundSelected {
			get { return _selFgColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_selFgColour = value;
			}
		}
 		
		public Colour BackgroundPrimarySelection {
			get { return _primSelBgColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_primSelBgColour = value;
			}
		}
		 
		public Colour ForegroundPrimarySelection {
			get { return _primSelFgColour; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_primSelFgColour = value;
			}
		}
		#endregion
		#region Constructor
		public ColourSet2D() {
		}
		
		/// <summary>
		///  Constructor
		/// </summary>
		/// <param name="fgColour">Foreground colour</param>
		/// <param name="bgColour">Background colour</param>
		/// <param name="fgColourSelected">Foreground colour of selected cell</param>
		/// <param name="bgColourSelected">Background colour of selected cell</param>
		/// <param name="fgColourPrimSelection">Foreground colour of the primary selection</param>
		/// <param name="bgColourPrimSelection">Background colour of the primary selection</param>
		public ColourSet2D(Colour fgColour, Colour bgColour, Colour fgColourSelected, Colour bgColourSelected, Colour fgColourPrimSelection, Colour bgColourPrimSelection) {
			// The parameter order is foreground before background, while the fields are stored in
			// a different order; callers must follow the parameter list.
			_fgColour = fgColour;
			_bgColour = bgColour;
			_selFgColour = fgColourSelected;
			_selBgColour = bgColourSelected;
			_primSelBgColour = bgColourPrimSelection;
			_primSelFgColour = fgColourPrimSelection;
		}
		
		/// <summary>
		/// Copy constructor (by-value-semantic)
		/// </summary>
		/// <param name="src">Values to copy</param>
		public ColourSet2D(ColourSet2D src) {
			// A null source leaves the defaults in place. The Colour references are shared, and
			// the read-only flag is not copied.
			if (src != null) {
				_fgColour = src._fgColour;
				_bgColour = src._bgColour;
				_selBgColour = src._selBgColour;
				_selFgColour = src._selFgColour;
				_primSelFgColour = src._primSelFgColour;
				_primSelBgColour = src._primSelBgColour;
			}
		}
		#endregion //Ende ColourSet2D(constructor)

		#region Public Methods
		/// <summary>
		/// All six colours take part in the comparison; a non-ColourSet2D argument yields false.
		/// </summary>
		public override bool Equals(object obj) {
			ColourSet2D val = obj as ColourSet2D;
			if (val != null) {
				return  (Background.Equals(val.Background)) &&
					(BackgroundSelected.Equals(val.BackgroundSelected)) &&
					(Foreground.Equals(val.Foreground)) &&
					(ForegroundSelected.Equals(val.ForegroundSelected)) &&
					(BackgroundPrimarySelection.Equals(val.BackgroundPrimarySelection)) &&
					(ForegroundPrimarySelection.Equals(val.ForegroundPrimarySelection)); 
			}
			else 
				return false;
		}
 
 		/// <summary>
 		/// Uses four of the six compared colours, which keeps it consistent with Equals.
 		/// </summary>
 		public override int GetHashCode() {
			return  BackgroundSelected.GetHashCode() 
					^ Background.GetHashCode()
					^ ForegroundSelected.GetHashCode()
					^ Foreground.GetHashCode();
 		}
		#endregion


		#region ICanBeMadeReadonly Members

		public bool IsReadonly {
			get { 
				return _readonly;
			}
		}

		/// <summary>
		/// Sets the flag first and then freezes each non-null colour. It returns this so that
		/// callers can chain it.
		/// </summary>
		public object MakeReadOnly() {
			_readonly = true;
			if(_bgColour != null)
				_bgColour.MakeReadOnly();
			if(_fgColour != null)
				_fgColour.MakeReadOnly();
			if(_selBgColour != null)
				_selBgColour.MakeReadOnly();
			if(_selFgColour != null)
				_selFgColour.MakeReadOnly();
			if(_primSelBgColour != null)
				_primSelBgColour.MakeReadOnly();
			if(_primSelFgColour != null)
				_primSelFgColour.MakeReadOnly();
			return this;
		}
		#endregion

		#region ICloneable Members

		public object Clone() {
			return new ColourSet2D(this);
		}
		#endregion

	}
	#endregion //Ende Samples(Color)

	#region CellAttr
	/// <summary>
	/// Attribute bundle for a cell, column or row. A null field means "not set here", so Merge can
	/// fill it from a less specific level.
	/// </summary>
	public class CellAttr : ICanBeMadeReadonly, ICloneable {
		#region private members
		private ColourSet2D _colourSet2D = null;
		private ColourSet3D _colourSet3D = null;
		private ToStringConverter _toStringMethod = null;
		private WX.GridCtrl.Editors.GridCellEditor _editor = null;
		private WX.GridCtrl.Extended.Renderers.IRenderer _renderer = null;
		private Alignments? _align = null;
		private Font _font = null;
		/// <summary>
		/// Free-form key/value pairs that Merge combines by key, with more specific entries
		/// winning.
		/// </summary>
		private Dictionary<string, object> _additionalProperties = new Dictionary<string, object>();
		private bool _readonly = false;
		#endregion

		#region Constructor
		public CellAttr() {
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="src"></param>
		public CellAttr(CellAttr src) {
			// Copies the property entries one by one and makes new ColourSet2D/ColourSet3D
			// wrappers, so changing this copy's colour sets does not touch the source. Editor,
			// renderer, font and converter stay shared references.
			if (src != null) {
				foreach (KeyValuePair<string, object> kvp in src._additionalProperties)
					_additionalProperties.Add(kvp.Key, kvp.Value);
				_align = src._align;
				_colourSet2D = src._colourSet2D == null ? null : new ColourSet2D(src._colourSet2D);
				_colourSet3D = src._colourSet3D == null ? null : new ColourSet3D(src._colourSet3D);
				_font = src._font;
				_editor = src._editor;
				_renderer = src._renderer;
				_toStringMethod = src._toStringMethod;
			}
		}
		#endregion //Ende CellAttr(constructor)

		#region Public Properties
		public ColourSet2D Colours2D {
			get { return _colourSet2D; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_colourSet2D = value;
			}
		}

		/// <summary>
		/// Initialise colour object with default colours.
		/// Equal to Colour2D = New ColourSet2D().
		/// </summary>
		public void SetStdColours2D() {
			// Replaces any existing 2D colours with a new set of system defaults; it throws when
			// the attributes are frozen.
			if(_readonly)
				throw new InvalidOperationException();
			_colourSet2D = new ColourSet2D();
		}
		
		public ColourSet3D Colours3D {
			get { return _colourSet3D; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_colourSet3D = value;
			}
		}

		public void SetStdColours3D() {
			if(_readonly)
				throw new InvalidOperationException();
			_colourSet3D = new ColourSet3D();
		}
		
		public WX.GridCtrl.Editors.GridCellEditor Editor {
			get { return _editor; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_editor = value;
			}
		}
		
		public WX.GridCtrl.Extended.Renderers.IRenderer Renderer {
			get { return _renderer; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_renderer = value;
			}
		}
		
		public ToStringConverter ToStringMethod {
			get { return _toStringMethod; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_toStringMethod = value;
			}
		}

		/// <summary>
		/// Formats with the current culture.
		/// </summary>
		public string ConvertToString(object valueObject) {
			return this.ConvertToString(valueObject, CultureInfo.CurrentCulture);
		}
		public string ConvertToString(object valueObject, CultureInfo culture) {
			// Without a converter the object's own ToString is used and the culture is ignored.
			if (_toStringMethod == null)
				return valueObject.ToString();
			else
				return _toStringMethod(valueObject, culture);
		}

		public Alignments Alignment {
			get {
				// An unset alignment is reported as Alignments.Not. Merge still tells unset apart
				// from an explicit Not, so assigning Not here overrides a less specific alignment.
				return _align ?? Alignments.Not;
			}
			set {
				if(_readonly)
					throw new InvalidOperationException();
				_align = value;
			}
		}

		public Font Font {
			get { return _font; }
			set { 
				if(_readonly)
					throw new InvalidOperationException();
				_font = value;
			}
		}

		/// <summary>
		/// Returns the live dictionary itself, not a copy.
		/// </summary>
		public IDictionary<string, object> AdditionalProperties {
			get {
				return _additionalProperties;
			}
		}
		#endregion

		#region internal Methods
		/// <summary>
		/// Here the argument is the more specific layer and this is the fallback. With a null
		/// argument, this instance is returned unchanged instead of a new merged one.
		/// </summary>
		public CellAttr CompleteArgByThis(CellAttr moreSpecificAttributes) {
			if(moreSpecificAttributes == null)
				return this;
			else
				return moreSpecificAttributes.Merge(this);
		}
		
		/// <summary>
		/// Builds a new CellAttr in which each field is this instance's value when set and
		/// otherwise the value of lessSpecificAttributes. Example: a column attr with only Font
		/// set, merged over grid defaults holding Colours2D and Editor, gives Font from the column
		/// and colours and editor from the defaults.
		/// </summary>
		public CellAttr Merge(CellAttr lessSpecificAttributes) {
			CellAttr retVal = new CellAttr();
			if (_colourSet2D == null)
				retVal._colourSet2D = lessSpecificAttributes._colourSet2D;
			else
				retVal._colourSet2D = _colourSet2D;
			if (_colourSet3D == null)
				retVal._colourSet3D = lessSpecificAttributes._colourSet3D;
			else
				retVal._colourSet3D = _colourSet3D;
			if (_editor == null)
				retVal._editor = lessSpecificAttributes._editor;
			else
				retVal._editor = _editor;
			if (_font == null)
				retVal._font = lessSpecificAttributes._font;
			else
				retVal._font = _font;
			// The frozen state follows this, the more specific side, and not the fallback.
			retVal._readonly = _readonly;
			if (_renderer == null)
				retVal._renderer = lessSpecificAttributes._renderer;
			else
				retVal._renderer = _renderer;
			if (_toStringMethod == null)
				retVal._toStringMethod = lessSpecificAttributes._toStringMethod;
			else
				retVal._toStringMethod = _toStringMethod;
			if (!_align.HasValue)
				retVal._align = lessSpecificAttributes._align;
			else
				retVal._align = _align;
			// Less specific entries are written first so that the loop below overwrites keys
			// present on both sides. For example, {"a":1,"b":2} under {"b":9} gives {"a":1,"b":9}.
			foreach (KeyValuePair<string, object> kvp in lessSpecificAttributes._additionalProperties)
				retVal._additionalProperties[kvp.Key] = kvp.Value;
			foreach (KeyValuePair<string, object>kvp in _additionalProperties)
				retVal._additionalProperties[kvp.Key] = kvp.Value;
			return retVal;
		}
		#endregion

		#region Public Methods
		public override bool Equals(object obj) {
			// Non-CellAttr arguments, including null, compare unequal.
			CellAttr val = obj as CellAttr;
			if (val != null) {
				// The property dictionaries are compared by walking both enumerators in step, so
				// matching depends on both yielding keys in the same order.
				if (_additionalProperties.Count != val._additionalProperties.Count)
					return false;
				Dictionary<string, object>.Enumerator e1 = _additionalProperties.GetEnumerator();
				Dictionary<string, object>.Enumerator e2 = val._additionalProperties.GetEnumerator();
				while (e1.MoveNext()&&e2.MoveNext()) {
					if (!e1.Current.Key.Equals(e2.Current.Key))
						return false;
					if (!Equals(e1.Current.Value, e2.Current.Value))
						return false;
				}
				// The static object.Equals handles null on either side. The alignment clause
				// requires both sides to be unset, or both to be set to equal values. The
				// read-only flag also takes part in equality.
				return  Equals(_colourSet2D, val._colourSet2D) &&
						Equals(_colourSet3D, val._colourSet3D) &&
						Equals(_editor, val._editor) &&						
						Equals(_font, val._font) &&
						!_align.HasValue == !val._align.HasValue && (!_align.HasValue || _align.Equals(val._align)) &&
						_readonly.Equals(val._readonly) &&
						Equals(_renderer, val._renderer) &&
						Equals(_toStringMethod, val._toStringMethod);
		    }
		    else 
			    return false;

		}

		/// <summary>
		/// A null field contributes 0. Only four fields are hashed, all of which Equals also
		/// compares.
		/// </summary>
		public override int GetHashCode() {
			return  (_colourSet2D?.GetHashCode() ?? 0) 
					^ (_colourSet3D?.GetHashCode() ?? 0)
					^ (_renderer?.GetHashCode() ?? 0)
					^ (_editor?.GetHashCode() ?? 0);
		}
		#endregion
		#region ICanBeMadeReadonly Members

		public bool IsReadonly {
			get { 
				return _readonly;
			}
		}

		/// <summary>
		/// Freezes this bundle together with its colour sets and font, and returns this for
		/// chaining.
		/// </summary>
		public object MakeReadOnly() {
			_readonly = true;
			if(_colourSet2D != null)
				_colourSet2D.MakeReadOnly();
			if(_colourSet3D != null)
				_colourSet3D.MakeReadOnly();
			if(_font != null)
				_font.MakeReadOnly();
			return this;
		}
		#endregion

		#region ICloneable Members

		/// <summary>
		/// Goes through the copy constructor, which makes new colour-set wrappers and leaves the
		/// clone writable.
		/// </summary>
		public object Clone() {
			return new CellAttr(this);
		}
		#endregion
	}

	#endregion //Ende CellAttr


	#region ColumnProperties
	/// <summary>
	/// Per-column settings kept on top of the shared ColumnOrRow data.
	/// </summary>
	public class ColumnProperties : ColumnOrRow {

		#region constructors
		public ColumnProperties() {
		}
		public ColumnProperties(Type typeConstraint) 
			: base(typeConstraint) {
		}
		public ColumnProperties(string name)
			: base(name) {
		}
		public ColumnProperties(string name, Type typeConstraint)
			: base(name, typeConstraint) {
		}
		#endregion
		#region private members
		/// <summary>
		/// -1 is the starting value for the grouping index. The width limits default to 10 and
		/// Int32.MaxValue, and the setters below do not validate them.
		/// </summary>
		private int _indexGrouping = -1;
		private int _minWidth = 10;
		private int _maxWidth = Int32.MaxValue;
		private string _band = "";
		#endregion
		#region Public Properties
		public string GridBand {
			get {
				return _band;
			}
			set {
				_band = value;
			}
		}
		public int IndexGrouping {
			get {
				return _indexGrouping;
			}
			set {
				_indexGrouping = value;
			}
		}
		public int MinWidth {
			get {
				return _minWidth;
			}
			set {
				_minWidth = value;
			}
		}
		public int MaxWidth {
			get {
				return _maxWidth;
			}
			set {
				_maxWidth = value;
			}
		}
		#endregion
	}
	#endregion
	#region RowProperties
	public class RowProperties : ColumnOrRow {

		#region constructors
		public RowProperties() {
		}
		public RowProperties(string name)
			: base(name) {
		}
		#endregion
		#region private members
		/// <summary>
		/// Rows start with a minimum height of 5 and no practical upper limit. The setters store
		/// any value unchecked.
		/// </summary>
		private int _minHeight = 5;
		private int _maxHeight = Int32.MaxValue;
		#endregion
		#region Public Properties
		public int MinHeight {
			get {
				return _minHeight;
			}
			set {
				_minHeight = value;
			}
		}
		public int MaxHeight {
			get {
				return _maxHeight;
			}
			set {
				_maxHeight = value;
			}
		}
		#endregion
	}
	#endregion
	#region ColumnOrRowCollection
	/// <summary>
	/// Sparse list of columns or rows. Count comes from _numberOfColumnsOrRows, while only
	/// explicitly assigned items are stored, keyed by position. Items record their own position in
	/// _index, and -1 there means an item is not placed in any collection.
	/// </summary>
	public class ColumnOrRowCollection<T> : ICollection<T>, IList<T> where T : ColumnOrRow {

        #region Ereignisse
        /// <summary>
        /// Raised before a structural change. A handler may call Cancel on the event to stop the
        /// operation.
        /// </summary>
        public event EventHandler<ChangeEvent> OnChanging;
        /// <summary>
        /// Raised after a structural change has been applied; cancelling it has no effect.
        /// </summary>
        public event EventHandler<ChangeEvent> OnChanged;
        /// <summary>
        /// Raised only by the int indexer setter, and only when T is RowProperties.
        /// </summary>
        public event EventHandler<GridCellAttrChangedEvent> OnChangedCellAttr;

        public class ChangeEvent : EventArgs {
            #region Waldemort
            private ChangeOperation _operation;
			private int _startIndex;
			private bool _canCancel = false;
			private bool _cancel = false;
			private int _numberOfAffectedRowsOrColumns = 1;
#endregion
			/// <summary>
			/// canCancel is true only for events that RaiseChangeEvent sends to OnChanging.
			/// </summary>
			internal ChangeEvent(bool canCancel, ChangeOperation operation, int startIndex, int numberOfAffectedRowsOrColumns) {
				_canCancel = canCancel;
				_operation = operation;
				_startIndex = startIndex;
				_numberOfAffectedRowsOrColumns = numberOfAffectedRowsOrColumns;
			}
			/// <summary>
			/// Returns true if the operation can be canceled
			/// </summary>
			public bool AllowsCancellation {
				get {
					return _canCancel;
				}
			}
			/// <summary>
			/// Returns true if the operation is canceled
			/// </summary>
			public bool IsCanceled {
				get {
					return _cancel;
				}
			}
			/// <summary>
			/// Cancels the current operation, if possible.
			/// Returns true if cancels was possible otherwise false
			/// </summary>
			/// <returns></returns>
			public bool Cancel() {
				// When cancellation is not allowed, the call leaves IsCanceled false and reports
				// failure.
				if (_canCancel) {
					_cancel = true;
					return true;
				}
				else
					return false;
			}
			/// <summary>
			/// Returns the operation that is triggered
			/// </summary>
			public ChangeOperation Operation {
				get {
					return _operation;
				}
			}
			/// <summary>
			/// Returns the Index where the operation begins
			/// </summary>
			public int StartIndex {
				get {
					return _startIndex;
				}
			}
			/// <summary>
			/// Returns the number of affected rows or columns
			/// </summary>
			public int NumberOfAffectedItems{
				get{
					return _numberOfAffectedRowsOrColumns;
				}
			}
		}
		/// <summary>
		/// Returns true only when this is a changing notification and a handler cancelled it. Every
		/// caller returns early in that case, before touching any state. With no subscriber, the
		/// result is always false.
		/// </summary>
		private bool RaiseChangeEvent(bool isChanging, ChangeOperation op, int start, int count) {
			if (isChanging && OnChanging != null) {
				ChangeEvent e = new ChangeEvent(true, op, start, count);
				OnChanging(this, e);
				return e.IsCanceled;
			}
			else if (!isChanging && OnChanged != null) {
				ChangeEvent e = new ChangeEvent(false, op, start, count);
				OnChanged(this, e);
				return false;
			}
			return false;
		}

        protected void RaiseAttributeChangeEvent(GridCellAttrChangedEvent evt) {
            if (OnChangedCellAttr != null)
                    OnChangedCellAttr(this, evt);
        }

#endregion
		#region private members
		/// <summary>
		/// A value of 0 is kept for non-positive constructor counts. Indices from 0 to Count-1 are
		/// valid even when _columnsOrRows holds no entry for them.
		/// </summary>
		private int _numberOfColumnsOrRows = 0;
		private CellAttr _stdAttrs = new CellAttr();
		/// <summary>
		/// Only non-default items live here. Positions without an entry are served by the indexer
		/// as generated defaults.
		/// </summary>
		private Dictionary<int , T> _columnsOrRows = new Dictionary<int, T>();
		/// <summary>
		/// Secondary lookup by name. It holds the same objects as _columnsOrRows, so shifting
		/// indices in place keeps it valid.
		/// </summary>
		private SortedList<string , T> _columnsOrRowsWithNames = new SortedList<string, T>();
		/// <summary>
		/// Layout hint only; nothing in this collection reads it.
		/// </summary>
		private ColumnOrRowLayoutDescr _layoutDescr = ColumnOrRowLayoutDescr.SizeByLabel;
		#endregion

		#region constructors
		protected ColumnOrRowCollection(int numberOfColumnsOrRows) {
			if (numberOfColumnsOrRows > 0)
				_numberOfColumnsOrRows = numberOfColumnsOrRows;
		}
		#endregion
		#region Public Properties
		public ColumnOrRowLayoutDescr LayoutDescr {
			get {
				return _layoutDescr;
			}
			set {
				_layoutDescr = value;
			}
		}
		public CellAttr StdCellAttrs {
			get {
				return _stdAttrs;
			}
		}
		#endregion
		#region public Methods
		/// <summary>
		/// Grows the count without storing any items, so the new positions show default entries.
		/// Example: with Count 5, Add(3) announces start 5 and count 3, then Count becomes 8. Zero
		/// or negative values do nothing.
		/// </summary>
		public void Add(int numberOfAdditionalColumnsOrRows) {
			if (numberOfAdditionalColumnsOrRows > 0) {
				if (RaiseChangeEvent(true, ChangeOperation.AddColumnOrRow, _numberOfColumnsOrRows, numberOfAdditionalColumnsOrRows))
					return;
				_numberOfColumnsOrRows += numberOfAdditionalColumnsOrRows;
				RaiseChangeEvent(false, ChangeOperation.AddColumnOrRow, _numberOfColumnsOrRows - numberOfAdditionalColumnsOrRows, numberOfAdditionalColumnsOrRows);
			}
		}
		/// <summary>
		/// A stored item equal to the one at its index is found there. An unnamed item whose
		/// attributes equal StdCellAttrs and whose index lies in range also matches, because it
		/// stands for a generated default entry.
		/// </summary>
		public int IndexOf(T item) {
			if (_columnsOrRows.ContainsKey(item.Index) && _columnsOrRows[item.Index].Equals(item))
				return item.Index;
			else if ((string.IsNullOrEmpty(item.Name) && item.CellAttrs.Equals(_stdAttrs) && item.Index >= 0 && item.Index < _numberOfColumnsOrRows)) {
				return item.Index;
			}
			else
				return -1;
		}
		/// <summary>
		/// A negative index or one equal to Count appends through Add(T). Any larger index throws,
		/// and so does an item that is already placed.
		/// </summary>
		public void Insert(int index, T item) {
			if (index < 0 || index == _numberOfColumnsOrRows)
				this.Add(item);
			else {
				if (index > _numberOfColumnsOrRows)
					throw new ArgumentOutOfRangeException("index", wx.Object._("ColumnOrRowCollection.Insert: Index too large: {0}.", index));
				if (item._index >= 0)
					throw new ArgumentException(wx.Object._("Column or row already in use."), "item");
				if (RaiseChangeEvent(true, ChangeOperation.AddColumnOrRow, index, 1))
					return;
				// The dictionary is rebuilt so that every stored item at or after the insertion
				// point moves up by one, both in its key and in its own _index. Example: items at
				// 1 and 3, inserting at 2, leaves 1 in place and moves 3 to 4.
				_numberOfColumnsOrRows ++;
				Dictionary<int , T> neueArray = new Dictionary<int, T>();
				foreach (KeyValuePair<int , T>	kvp in _columnsOrRows) {
					if (kvp.Key < index)
						neueArray[kvp.Key] = kvp.Value;
					else {
						neueArray[kvp.Key + 1] = kvp.Value;
						kvp.Value._index++;
					}
				}
				// Mindest-Inhalt einfügen
				item._index = index;
				// The new item is stored only after the rebuild, so the shift loop cannot move it.
				_columnsOrRows = neueArray;
				_columnsOrRows[index] = item;
				if (item.Name.Length > 0) 
					_columnsOrRowsWithNames[item.Name] = item;
				RaiseChangeEvent(false, ChangeOperation.AddColumnOrRow, index, 1);
			}
		}
		/// <summary>
		/// Removes the position itself, whether or not an item is stored there, and shifts all
		/// later stored items down by one.
		/// </summary>
		public void RemoveAt(int index) {
			if (index < _numberOfColumnsOrRows) {
				if (RaiseChangeEvent(true, ChangeOperation.RemoveColumnOrRow, index, 1))
					return;
				_numberOfColumnsOrRows --;
				Dictionary<int , T> neueArray = new Dictionary<int, T>();
				foreach (KeyValuePair<int , T> kvp in _columnsOrRows) {
					if (kvp.Key < index)
						neueArray[kvp.Key] = kvp.Value;
					else
						if (kvp.Key > index) {
							neueArray[kvp.Key - 1] = kvp.Value;
							kvp.Value._index --;
						}
						else {
							// The removed item is dropped from the name lookup and given _index
							// -1, so it can be added or assigned again later.
							_columnsOrRowsWithNames.Remove(kvp.Value.Name);
							kvp.Value._index = -1;
						}
				}
				_columnsOrRows = neueArray;
				RaiseChangeEvent(false, ChangeOperation.RemoveColumnOrRow, index, 1);
			}
		}
		public T this[int index] {
			get {
				if ( _columnsOrRows.ContainsKey(index))
					return _columnsOrRows[index];
				else {
					// Unset positions produce a new T on each call; T needs a public parameterless
					// constructor. The result shares the collection's StdCellAttrs and is made
					// read-only, and two calls for the same index return different objects.
					T retval = Activator.CreateInstance<T>();
					retval.CellAttrs = _stdAttrs;
					retval._index = index;
					retval.MakeReadOnly();
					return retval;
				}
			}
			set {
                // Only unplaced items may be assigned. Assigning does not raise OnChanging or
                // OnChanged, because the count stays the same.
                if (value._index >= 0)
					throw new ArgumentException(wx.Object._("Assigned column already in use."), "value");
				if (index < _numberOfColumnsOrRows) {
                    _columnsOrRows[index] = value;
					value._index = index;
					if ((value.Name != null) && value.Name.Length > 0) 
						_columnsOrRowsWithNames[value.Name] = value;
					// Row assignments report a value-cell attribute change covering just that row
					// index, with -1 for the two column arguments.
					if (typeof(RowProperties).IsAssignableFrom(typeof(T))) {
						RaiseAttributeChangeEvent(new GridCellAttrChangedEvent(GridCellAttrChangedEventModes.ValueCell, -1, -1, index, index));
					}
				}
				else
					throw new ArgumentOutOfRangeException("index", wx.Object._("Index larger than number of rows or columns."));
			}
		}
		/// <summary>
		/// Only named, stored items can be found; an unknown name gives null.
		/// </summary>
		public T this[string name] {
			get {
				if ( _columnsOrRowsWithNames.ContainsKey(name))
					return _columnsOrRowsWithNames[name];
				return null;
			}
		}
		public bool Remove(string name) {
			if ( _columnsOrRowsWithNames.ContainsKey(name)) {
				// The count is compared before and after, so a removal cancelled by an OnChanging
				// handler returns false.
				int count = _numberOfColumnsOrRows;
				RemoveAt(_columnsOrRowsWithNames[name].Index);
				return _numberOfColumnsOrRows < count;
			}
			return false;
		}
		#endregion
		#region ICollection<T> Members
		/// <summary>
		/// Appends at position Count. An item that already has an index of 0 or more is rejected
		/// with an ArgumentException.
		/// </summary>
		public void Add(T columnOrRow) {
			if (columnOrRow._index >= 0)
				throw new ArgumentException("");  // Die gewünste Column hat eine falsche Laufende Nummer angegeben
			if (RaiseChangeEvent(true, ChangeOperation.AddColumnOrRow, _numberOfColumnsOrRows, 1))
				return;
			// The index and the storage are assigned before the count grows, so the new item lands
			// at the old Count, which the changed event reports as Count-1.
			columnOrRow._index = _numberOfColumnsOrRows;
			_columnsOrRows[_numberOfColumnsOrRows] = columnOrRow;
			if (columnOrRow.Name.Length > 0) 
				_columnsOrRowsWithNames[columnOrRow.Name] = columnOrRow;
			_numberOfColumnsOrRows ++;
			RaiseChangeEvent(false, ChangeOperation.AddColumnOrRow, _numberOfColumnsOrRows-1, 1);
		}
		public void Clear() {
			// One cancellable event covers the whole range 0 to Count-1 instead of one event per
			// position.
			if (RaiseChangeEvent(true, ChangeOperation.RemoveColumnOrRow, 0, _numberOfColumnsOrRows))
				return;
			int count = _numberOfColumnsOrRows;
			_numberOfColumnsOrRows = 0;
			_columnsOrRows.Clear();
			_columnsOrRowsWithNames.Clear();
			RaiseChangeEvent(false, ChangeOperation.RemoveColumnOrRow, 0, count);
		}
		/// <summary>
		/// A stored item matches by Equals. For an unstored index below Count, the item counts as
		/// contained when its attributes equal StdCellAttrs, which is the case for a generated
		/// default entry.
		/// </summary>
		public bool Contains(T item) {
			if (_columnsOrRows.ContainsKey(item._index)) {
				return _columnsOrRows[item._index].Equals(item);
			}
 			else if (item._index < _numberOfColumnsOrRows)
 				return item.CellAttrs.Equals(_stdAttrs);
 			else
 				return false;
		}
		/// <summary>
		/// Copies every position, stored or generated, through the indexer. Targets past the end of
		/// the array are skipped silently instead of throwing.
		/// </summary>
		public void CopyTo(T[] array, int arrayIndex) {
			for (int i = 0 ; i < _numberOfColumnsOrRows; i ++) {
				if (arrayIndex + i < array.Length)
					array[arrayIndex + i] = this[i];
			}
		}
		public int Count {
			get {
				return _numberOfColumnsOrRows;
			}
		}
		/// <summary>
		/// Always false: the collection can be changed even when individual items are read-only.
		/// </summary>
		public bool IsReadOnly {
			get {
				return false;
			}
		}
		/// <summary>
		/// Removal goes through the item's Index, which makes it a positional removal.
		/// </summary>
		public bool Remove(T item) {
			if (Contains(item)) {
				this.RemoveAt(item.Index);
				return true;
			}
			return false;
		}
		#endregion
		#region IEnumerable<T> Members
		public IEnumerator<T> GetEnumerator() {
			return new Enumerator(this);
		}
		#endregion
 		#region IEnumerable Members
 		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Enumerator(this);
		}
		#endregion
		#region Enumerator
		/// <summary>
		/// Walks the positions 0 to Count-1 through the indexer, so unstored positions yield
		/// generated default items. Count is read on every step, so changes made during enumeration
		/// alter the walk and are not reported.
		/// </summary>
		private class Enumerator : IEnumerator<T> {
		#region private members
			private ColumnOrRowCollection<T> _src;
			private int _index = -1;
			#endregion
			#region internal Methods
			internal Enumerator(ColumnOrRowCollection<T> src) {
				_src = src;
			}
			#endregion
			#region IEnumerator<T> Members
			public T Current {
				get {
					// Throws before the first MoveNext and after the end. After Dispose, _src is
					// null.
					if (_index < 0 || _index >= _src.Count)
						throw new InvalidOperationException();
					return _src[_index];
				}
			}
			#endregion
			#region IDisposable Members

			public void Dispose() {
				_src = null;
				GC.SuppressFinalize(this);
			}

			#endregion
			#region IEnumerator Members
			object System.Collections.IEnumerator.Current {
				get {
					return this.Current;
				}
			}
			/// <summary>
			/// The position advances on every call, even after the end has been passed.
			/// </summary>
			public bool MoveNext() {
				_index ++;
				return _index < _src.Count;
			}
			public void Reset() {
				_index = -1;
			}
			#endregion
		}
		#endregion
    }
	#endregion ColumnOrRowCollection
	#region ColumnPropertiesCollection
	/// <summary>
	/// Column collection whose layout hint is SizeByLabel, the same value the base class starts
	/// with.
	/// </summary>
	public class ColumnPropertiesCollection : ColumnOrRowCollection<ColumnProperties> {
		#region constructors
		public ColumnPropertiesCollection(int numberOfColumns)
			: base(numberOfColumns) {
			this.LayoutDescr = ColumnOrRowLayoutDescr.SizeByLabel;
		}
		public ColumnPropertiesCollection() 
			: base(0){
			this.LayoutDescr = ColumnOrRowLayoutDescr.SizeByLabel;
		}
		#endregion
	}
	#endregion
	#region RowPropertiesCollection
	/// <summary>
	/// Row collection that switches the layout hint to SizeByFirstCellLabel in both constructors.
	/// </summary>
	public class RowPropertiesCollection : ColumnOrRowCollection<RowProperties> {
		#region constructors
		public RowPropertiesCollection(int numberOfRows)
			: base(numberOfRows) {
			this.LayoutDescr = ColumnOrRowLayoutDescr.SizeByFirstCellLabel;
		}
		public RowPropertiesCollection() 
			: base(0){
			this.LayoutDescr = ColumnOrRowLayoutDescr.SizeByFirstCellLabel;
		}
		#endregion
	}
	#endregion
}
