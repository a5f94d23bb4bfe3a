/*
 * Lists seven token kinds, numbered by declaration order from Identifier (0) to End (6).
 */
namespace RatforCore
{
	internal enum RatTokenKind
	{
		Identifier,
		Number,
		String,
		Character,
		Operator,
		NewLine,
		End
	}
}
