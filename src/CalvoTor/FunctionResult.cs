/*
 * Carries one call's outcome: a result string, an optional list, and accumulated error text, where
 * any non-whitespace error text marks failure.
 */
namespace CalvoTor {
	using System;
	using System.Collections;
    using System.Resources;

    internal class FunctionResult {
		private string _resultString;
		private ArrayList _resultList;
		private string _errorMessage;

		public FunctionResult() {
			this.Clear();
		}

		public string ResultString {
			get { return _resultString; }
			set { _resultString = value; }
		}

		public ArrayList ResultList {
			get { return _resultList; }
			set { _resultList = value; }
		}

		public bool HasErrors {
			// Derived from the message alone, so assigning whitespace to ErrorMessage clears the
			// error state.
			get { return !String.IsNullOrWhiteSpace(this.ErrorMessage); }
		}

		public string ErrorMessage {
			get { return _errorMessage; }
			set { _errorMessage = value; }
		}

		public void Clear() {
			_resultString = "";
			_resultList = null;
			_errorMessage = "";
		}

		/// <summary>
		/// Skips null or whitespace input; adding "a" then "b" yields "a", a newline, then "b",
		/// with no leading newline.
		/// </summary>
		public string AddErrorLine(string ErrorContent) {
			if (!String.IsNullOrWhiteSpace(ErrorContent)) {
				if (this.HasErrors) {
					_errorMessage += Environment.NewLine;
				}
				_errorMessage += ErrorContent;
			}
			return this.ErrorMessage;
		}
	}
}
