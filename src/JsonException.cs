using System;

namespace Json
{
	/// <summary>
	/// Thrown by the reader, the writers, the contracts and the type helpers when JSON cannot be
	/// read or written.
	/// </summary>
	public class JsonException : Exception
	{
		public JsonException( string message )
			: base( message )
		{
		}

		public JsonException( string message, Exception inner )
			: base( message, inner )
		{
		}
	}
}
