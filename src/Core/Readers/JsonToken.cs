/*
 * Kinds of JSON token; None is -1 and the rest count up from 0.
 */
namespace Json.Core.Readers
{
	public enum JsonToken
	{
		None = -1,
		CurlyOpen,
		CurlyClose,
		SquaredOpen,
		SquaredClose,
		Colon,
		Comma,
		String,
		Number,
		True,
		False,
		Null
	}
}
