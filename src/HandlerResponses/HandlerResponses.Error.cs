namespace HandlerResponses
{
	/// <summary>
	/// Server error reply. A null error string means that no error occurred.
	/// </summary>
	public class Error
	{
		public string error;
		public long code;
		public Payload payload;

		public class Payload
		{
			public long code;
		}

		public bool Empty()
		{
			return this.error == null;
		}

		public bool HasError( string error )
		{
			// Matches by substring, so any message containing the text counts as that error.
			return !this.Empty() && this.error.Contains(error);
		}

		public bool HasCustomError( HandlerErrorCode code )
		{
			// Custom errors are identified by the payload code, not by the top-level code.
			return this.payload != null && this.payload.code == (long)code;
		}

		/// <summary>
		/// Indicates a mismatch (user no longer exists) error
		/// </summary>
		/// <returns><c>true</c>, if mismatch was found, <c>false</c> otherwise.</returns>
		public bool IsMismatch()
		{
			return HasError("mismatch");
		}
	}
}
