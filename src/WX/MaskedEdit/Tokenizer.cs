/*
 * Splits a string into tokens by separator strings, yielding both the text between separators and
 * each separator as its own token, in order. Each foreach gets a fresh instance from
 * GetEnumerator, whose MoveNext walks _pos through _text.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace WX.MaskedEdit
{
#region  Automagical Tokenizer

	public class Tokenizer : IEnumerator<string>, IEnumerable<string>
	{
		string[] _separators;
		string _text;
		string _current = null;
		/// <summary>
		/// Index where the next token starts; it equals the text length once everything is
		/// consumed.
		/// </summary>
		int _pos = 0;

		public Tokenizer(string text, params string[] separators)
		{
			_text       = text;
			_separators = separators;
		}

		~Tokenizer()
		{
			Dispose(false);
		}

		public string Current { get { return _current; } }

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_current    = null;
				_separators = null;
				_text       = null;
			}
		}

		#region IEnumerator<string> Members
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#region IEnumerator Members

		object IEnumerator.Current {
			get { return _current; }
		}

		public bool MoveNext()
		{
			int pos = Int32.MaxValue;

			foreach (string s in _separators)
			{
				int p;
				if (_pos >= 0) p = _text.IndexOf(s, _pos, StringComparison.CurrentCulture);
				else           p = _text.IndexOf(s,        StringComparison.CurrentCulture);

				// A separator found right at _pos becomes the token itself, so "a-b" split on "-"
				// gives "a", "-", "b".
				if (p >= 0 && p == _pos) p += s.Length;
				// The nearest match among all separators ends the token.
				if (p >= 0 && p < pos) pos = p;
			}

			// No separator remains, so the rest of the text is the final token.
			if (pos == Int32.MaxValue)
			{
				if (_pos >= 0 && _pos < _text.Length)
				{
					_current = _text.Substring(_pos);
					_pos = _text.Length;
					return true;
				}
				else return false;
			}

			if (_pos >= 0) _current = _text.Substring(_pos, pos - _pos);
			else           _current = _text.Substring(0, pos);

			_pos = pos;
			return true;
		}

		public void Reset()
		{
			// Only the position is rewound; Current keeps the last token until MoveNext runs.
			_pos = 0;
		}
		#endregion
		#region IEnumerable<string> Members
		/// <summary>
		/// Every enumeration gets a tokenizer of its own, so disposing one leaves this one whole.
		/// </summary>
		public IEnumerator<string> GetEnumerator()
		{
			return new Tokenizer(_text, _separators);
		}
		#endregion
		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
#endregion

}
