/*
 * A cursor-based reader over one string, where each Read or Expect call consumes characters from
 * Index and advances it, so callers make calls in the order the fields appear in the text.
 * Conversion or indexing failures are rethrown as StringParseException carrying only the original
 * message. Reset or the Index setter rewinds the cursor.
 */
using System;
using System.Text;
using System.Globalization;


namespace melriFen
{
	/// <summary>
	/// Summary description for StringParser.
	/// </summary>
	public class StringParser
	{
		protected string _string;
		/// <summary>
		/// Position of the next unread character; a value equal to the string length means
		/// everything has been consumed.
		/// </summary>
		protected int _index;
		protected bool _ignoreWhitespace;

		public StringParser( string stringToParse )
		{
			_string = stringToParse;
			_index = 0;
		}

		public int Index
		{
			get { return _index; }
			set { _index = value; }
		}

		public void SkipWhitespace()
		{
			while ( (_index < _string.Length) && Char.IsWhiteSpace( _string[_index] ) )
			{
				_index = _index + 1;
			}
		}

		public int ReadInteger( bool ignoreWhitespace )
		{
			StringBuilder number = new StringBuilder();

			try
			{
				if ( ignoreWhitespace ) SkipWhitespace();
				// Example: "  42x" with ignoreWhitespace reads 42 and leaves Index on 'x'; "-5"
				// collects no digits, so the parse of an empty string throws.
				while ( (_index < _string.Length) && Char.IsDigit( _string[_index] ) )
				{
					number.Append( _string[_index] );
					_index = _index + 1;
				}

				// Convert the string to an integer and return it. No digits, or a number too
				// large for Int32, is wrapped as StringParseException, as in ReadHex.
				return Int32.Parse( number.ToString() );
			}
			catch( Exception e )
			{
				throw new StringParseException( e.Message );
			}
		}

		private bool IsHexChar( char chr )
		{
			// Lowercasing lets 'A' to 'F' match as well.
			char ch = Char.ToLower( chr );

			return (Char.IsDigit( ch ) || ((ch >= 'a') && (ch <= 'f')));
		}

		public int ReadHex( bool ignoreWhitespace )
		{
			StringBuilder hex = new StringBuilder();

			try
			{
				if ( ignoreWhitespace ) SkipWhitespace();
				while ( (_index < _string.Length) && IsHexChar( _string[_index] ) )
				{
					hex.Append( _string[_index] );
					_index = _index + 1;
				}

				// Example: "1F" gives 31; "FFFFFFFF" parses as -1, while nine hex digits overflow
				// and throw.
				return Int32.Parse( hex.ToString(), NumberStyles.HexNumber );
			}
			catch( Exception e )
			{
				throw new StringParseException( e.Message );
			}
		}

		public char ReadChar( bool ignoreWhitespace )
		{
			try
			{
				if ( ignoreWhitespace ) SkipWhitespace();
				// The post-increment runs before the indexer, so at end of string Index still
				// moves past the end before the exception.
				return _string[_index++];
			}
			catch ( Exception e )
			{
				throw new StringParseException( e.Message );
			}
		}

		public void ExpectChar( char chr, bool ignoreWhitespace )
		{
			try
			{
				if ( ignoreWhitespace ) SkipWhitespace();
				// The character is consumed even on a mismatch.
				if ( _string[_index++] != chr )
				{
					throw new Exception("Character does not match");
				}
			}
			catch(Exception e)
			{
				throw new StringParseException( e.Message );
			}
		}

		public string ReadString( char terminator )
		{
			StringBuilder word = new StringBuilder();

			try
			{
				// The terminator is not consumed; reaching the end returns what was read, possibly
				// empty.
				while ( ( _index < _string.Length ) && ( _string[_index] != terminator) )
				{
					word.Append( _string[_index] );
					_index = _index + 1;
				}
			}
			catch( Exception e )
			{
				throw new StringParseException( e.Message );
			}

			return word.ToString();
		}

		public string ReadRemaining()
		{
			try
			{
				// Index is not moved, and an Index equal to the length yields an empty string.
				return _string.Substring( _index, _string.Length - _index );
			}
			catch( Exception e )
			{
				throw new StringParseException( e.Message );
			}
		}

		public string ReadString()
		{
			StringBuilder word = new StringBuilder();

			try
			{
				// Leading whitespace is not skipped, so a call positioned on whitespace returns an
				// empty string.
				while ( (_index < _string.Length) && !Char.IsWhiteSpace( _string[_index] ) )
				{
					word.Append( _string[_index] );
					_index = _index + 1;
				}
			}
			catch( Exception e )
			{
				throw new StringParseException( e.Message );
			}

			return word.ToString();
		}

		public void Reset()
		{
			_index = 0;
		}
	}

	public class StringParseException : Exception
	{
		public StringParseException( string message ) : base( message ) {}
	}
}
