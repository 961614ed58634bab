using System;

namespace Skybound.Syntax {
	/// <summary>
	/// Represents the line and position of a token.
	/// </summary>
	public struct TokenLineInfo {
		/// <summary>
		/// All three are zero in the default value, which GetLineInfo returns for a negative
		/// position.
		/// </summary>
		private Int32 _AbsolutePosition;
		private Int32 _LineNumber;
		private Int32 _LinePosition;

		public TokenLineInfo(Int32 absolutePosition, Int32 lineNumber, Int32 linePosition) {
			this._AbsolutePosition = absolutePosition;
			this._LineNumber = lineNumber;
			this._LinePosition = linePosition;
		}

		/// <summary>
		/// Gets or sets the absolute character position.
		/// </summary>
		public Int32 AbsolutePosition {
			get { return this._AbsolutePosition; }
			set { this._AbsolutePosition = value; }
		}

		/// <summary>
		/// Gets or sets the line number of the token.
		/// </summary>
		public Int32 LineNumber {
			// 1-based when produced by GetLineInfo.
			get { return this._LineNumber; }
			set { this._LineNumber = value; }
		}

		/// <summary>
		/// Gets the character position of the token.
		/// </summary>
		public Int32 LinePosition {
			// 1-based column, counted in characters from the last newline.
			get { return this._LinePosition; }
			set { this._LinePosition = value; }
		}
	}
}
