namespace Cobalt.Render
{
	/// <summary>
	/// Provides methods to handle the formatting sequences in strings rendered by a <see cref="TextRenderer"/>.
	/// </summary>
	public interface ITextFormatHandler
	{
		/// <summary>
		/// Counts the number of bytes in a string occupied by format characters, starting at the specified
		/// position and continuing through a specified number of bytes.
		/// </summary>
		/// <param name="text">The string to search.</param>
		/// <param name="index">The zero-based index of the first byte to check for format characters.</param>
		/// <param name="count">The number of bytes to check for format characters.</param>
		/// <returns>The number of bytes in the <paramref name="text"/> array that represent format characters,
		/// starting at the byte at <paramref name="index"/> and continuing through the specified
		/// number of bytes, or 0 if there are no format sequences in the specified range.</returns>
		int SkipFormatChars(byte[] text, int index, int count);

		/// <summary>
		/// Parses the formatting sequences in a string, starting at the specified position and continuing through
		/// a specified number of bytes, and registers the changes on a specified text formatting stack.
		/// </summary>
		/// <param name="text">The string to parse.</param>
		/// <param name="index">The zero-based index of the first byte to parse.</param>
		/// <param name="count">The number of bytes to parse.</param>
		/// <param name="formatStack">The formatting stack to register changes on.</param>
		/// <returns>The number of bytes in the <paramref name="text"/> array that represent format characters,
		/// starting at the byte at <paramref name="index"/> and continuing through the specified
		/// number of bytes, or 0 if there are no format sequences in the specified range.</returns>
		int ParseFormatChars(byte[] text, int index, int count, TextFormattingStack formatStack);
	}
}
