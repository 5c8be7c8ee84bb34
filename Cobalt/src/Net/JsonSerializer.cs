/*
 * Reads JSON text into JsonValue trees with a recursive-descent parser and writes trees back as
 * compact UTF-8 bytes. Parse keeps the reader, a reusable StringBuilder and a string-interning
 * table in fields for one call and clears them in finally, which is why one instance cannot run
 * two operations at once. Parsing peeks one character to choose an object, list, string, number or
 * literal reader, and these recurse through ParseValue; JSON null becomes a C# null. Writing walks
 * the tree the same way, escaping strings by hand and encoding non-ASCII characters through a
 * shared 4-byte buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Cobalt.Net
{
	/// <summary>
	/// Provides the ability to read and write JSON serialized objects. A serializer instance cannot be used
	/// for multiple concurrent operations.
	/// </summary>
	/// <remarks>
	/// <para>JSON is parsed according to <a href="https://www.ietf.org/rfc/rfc4627.txt">RFC 4627</a>.</para>
	/// </remarks>
	public sealed class JsonSerializer
	{
		/// <summary>
		/// Each static helper builds a fresh instance, so no parser state is shared between calls.
		/// </summary>
		public static JsonValue Load(Stream stream)
		{
			var jser = new JsonSerializer();
			return jser.Parse(stream);
		}

		public static JsonValue Load(TextReader reader)
		{
			var jser = new JsonSerializer();
			return jser.Parse(reader);
		}

		public static JsonValue LoadFile(string path)
		{
			var jser = new JsonSerializer();
			using (var fs = File.OpenRead(path))
			{
				return jser.Parse(fs);
			}
		}

		private TextReader reader_;
		/// <summary>
		/// Maps each parsed string to its first instance, so repeated keys and values share one
		/// string object within a Parse call.
		/// </summary>
		private Dictionary<string, string> strings;
		/// <summary>
		/// Shared by ParseRawString and ParseNumber; each clears it first, and nesting cannot clash
		/// because a string or number is finished before another value starts.
		/// </summary>
		private StringBuilder strBuilder;

		public JsonValue Parse(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			if (!stream.CanRead)
				throw new ArgumentException("Input stream must be readable.", nameof(stream));
			// StreamReader's default decoding is UTF-8, with byte-order-mark detection.
			return Parse(new StreamReader(stream));
		}

		public JsonValue Parse(TextReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			this.reader_ = reader;

			if (this.strings == null)
				this.strings = new Dictionary<string, string>();

			if (this.strBuilder == null)
				this.strBuilder = new StringBuilder();

			try
			{
				var val = ParseValue();
				// Scalars are rejected at the top level, so input such as 42 fails even though
				// ParseValue reads it.
				if (val is JsonObject || val is JsonList)
				{ }
				else
					throw new InvalidJsonException("The outermost object must be an object or array.");
				// After the root value only whitespace may remain; e.g. {} x fails here.
				SkipWhitespace();
				if (reader_.Peek() != -1)
					throw new InvalidJsonException("Trailing characters after the main value.");
				return val;
			}
			finally
			{
				strBuilder.Clear();
				strings.Clear();
				this.reader_ = null;
			}
		}

		private JsonValue ParseValue()
		{
			SkipWhitespace();
			// Empty or truncated input raises EndOfStreamException from PeekChar rather than
			// InvalidJsonException.
			int ch = PeekChar();
			switch (ch)
			{
				case '{':
					return ParseObject();
				case '[':
					return ParseList();
				case '"':
					return ParseString();
				case '-':
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
					return ParseNumber();
				case 't':
				case 'f':
				case 'n':
					return ParseLiteral();
				default:
					throw new InvalidJsonException("Invalid value.");
			}
		}

		private JsonObject ParseObject()
		{
			ReadExactChar('{');

			var obj = new JsonObject();
			do
			{
				SkipWhitespace();
				// The closing brace is accepted only before the first member, so a trailing comma
				// as in {"a":1,} fails when ParseRawString expects a quote.
				if (obj.Count == 0 && PeekChar() == '}')
					break; // Empty object.

				var name = ParseRawString();
				SkipWhitespace();
				ReadExactChar(':');
				SkipWhitespace();
				var val = ParseValue();
				obj[name] = val;
				SkipWhitespace();
			}
			while (ParseOptionalSeparator());

			ReadExactChar('}');
			return obj;
		}

		private JsonList ParseList()
		{
			ReadExactChar('[');

			var list = new JsonList();
			do
			{
				SkipWhitespace();
				// As with objects, [1,] fails: after the comma Count is 1, so ParseValue sees ']'
				// and throws.
				if (list.Count == 0 && PeekChar() == ']')
					break; // Empty list.

				var val = ParseValue();
				list.Add(val);
				SkipWhitespace();
			}
			while (ParseOptionalSeparator());

			ReadExactChar(']');
			return list;
		}

		private bool ParseOptionalSeparator(char separator = ',')
		{
			if (PeekChar() != separator)
				return false;
			ReadChar();
			return true;
		}

		private JsonString ParseString()
		{
			return new JsonString(ParseRawString());
		}

		private string ParseRawString()
		{
			strBuilder.Clear();
			var str = string.Empty;
			ReadExactChar('"');

			for (;;)
			{
				// ReadChar throws at end of input, so an unterminated string raises
				// EndOfStreamException.
				int ch = ReadChar();
				if (ch == '"')
					break;
				// Raw control characters below 32 must appear escaped inside strings.
				if (ch < 32 || ch == '"')
					throw new InvalidJsonException("Invalid character in input stream.");

				if (ch == '\\')
				{
					ch = ReadChar();
					switch (ch)
					{
						case '"':
						case '/':
						case '\\':
							break;
						case 'b':
							ch = '\b';
							break;
						case 'f':
							ch = '\f';
							break;
						case 'n':
							ch = '\n';
							break;
						case 'r':
							ch = '\r';
							break;
						case 't':
							ch = '\t';
							break;
						case 'u':
							ch = 0;
							for (int i = 0; i < 4; i++)
							{
								int c = ReadChar();
								if (c >= '0' && c <= '9')
									c -= '0';
								else if (c >= 'a' && c <= 'f')
									c = (c - 'a') + 10;
								else if (c >= 'A' && c <= 'F')
									c = (c - 'A') + 10;
								else
									throw new InvalidJsonException("Invalid Unicode escaped character sequence.");
								ch = ch << 4 | c;
							}
							break;
						default:
							throw new InvalidJsonException("Invalid escaped character sequence.");
					}
				}

				if (ch >= 0x10000)
					strBuilder.Append(char.ConvertFromUtf32(ch));
				else
					strBuilder.Append((char)ch);
			}

			string newStr = strBuilder.ToString();
			strBuilder.Clear();

			// Returns the stored instance when the same text was already seen in this Parse call.
			if (!strings.TryGetValue(newStr, out str))
			{
				strings.Add(newStr, newStr);
				str = newStr;
			}
			return str;
		}

		private JsonNumber ParseNumber()
		{
			strBuilder.Clear();

			int ch = PeekChar();
			if (ch == '-')
			{
				strBuilder.Append('-');
				ReadChar();
			}

			ch = ReadChar();
			if (ch < '0' || ch > '9')
				throw new InvalidJsonException("Numbers must lead with a '-' or a digit.");
			strBuilder.Append((char)ch);

			// Consume the integer significant digits.
			if (ch == '0' && PeekOptChar() >= '0' && PeekOptChar() <= '9')
				throw new InvalidJsonException("Leading non-significant zeroes are not permitted.");
			for (;;)
			{
				ch = PeekOptChar();
				if (ch < '0' || ch > '9')
					break;
				strBuilder.Append((char)ch);
				ReadChar();
			}

			// Decimal fraction part.
			bool decimalPoint = false;
			int decimalPointLen = 0;
			// PeekOptChar returns -1 at end of input, which fails the digit tests and ends the
			// number without throwing.
			ch = PeekOptChar();
			if (ch == '.')
			{
				strBuilder.Append('.');
				ReadChar();
				decimalPoint = true;
			}
			for (;;)
			{
				ch = PeekOptChar();
				if (ch < '0' || ch > '9')
					break;
				strBuilder.Append((char)ch);
				ReadChar();
				++decimalPointLen;
			}
			if (decimalPoint && decimalPointLen == 0)
				throw new InvalidJsonException("Digits must follow a decimal point.");

			// Exponent part.
			bool exp = false;
			int expLen = 0;
			ch = PeekOptChar();
			if (ch == 'e' || ch == 'E')
			{
				// The exponent marker is written as lowercase e; the text is rebuilt only so
				// double.TryParse can read it.
				strBuilder.Append('e');
				ReadChar();
				exp = true;
				ch = PeekOptChar();
				if (ch == '+' || ch == '-')
				{
					strBuilder.Append((char)ch);
					ReadChar();
				}
				else if (ch < '0' || ch > '9')
					throw new InvalidJsonException("Invalid characters follow an exponent specifier.");
			}
			for (;;)
			{
				ch = PeekOptChar();
				if (ch < '0' || ch > '9')
					break;
				strBuilder.Append((char)ch);
				ReadChar();
				++expLen;
			}
			if (exp && expLen == 0)
				throw new InvalidJsonException("Digits must follow an exponent specifier.");

			// Create the double object.
			var str = strBuilder.ToString();
			strBuilder.Clear();
			double number;
			if (!double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
			{
				throw new InvalidJsonException("Invalid number value.");
			}
			return new JsonNumber(number);
		}

		/// <summary>
		/// ParseValue only peeked the first letter, so it is read here; null yields a C# null
		/// rather than a node.
		/// </summary>
		private JsonValue ParseLiteral()
		{
			switch (ReadChar())
			{
				case 'f':
					ReadExactChar('a');
					ReadExactChar('l');
					ReadExactChar('s');
					ReadExactChar('e');
					return JsonBool.False;
				case 'n':
					ReadExactChar('u');
					ReadExactChar('l');
					ReadExactChar('l');
					return null;
				case 't':
					ReadExactChar('r');
					ReadExactChar('u');
					ReadExactChar('e');
					return JsonBool.True;
				default:
					throw new InvalidJsonException("Invalid literal value.");
			}
		}

		private void SkipWhitespace()
		{
			for (;;)
			{
				// Uses Peek directly, so end of input (-1) just stops the skipping.
				var ch = reader_.Peek();
				bool isws;
				switch (ch)
				{
					case '\t': case '\n': case '\r': case ' ':
						isws = true;
						break;
					default:
						isws = false;
						break;
				}
				if (!isws)
					break;
				reader_.Read();
			}
		}

		private void ReadExactChar(char ch)
		{
			if (ReadChar() != ch)
				throw new InvalidJsonException("Expected a '" + ch + "'.");
		}

		/// <summary>
		/// ReadChar and PeekChar turn end of input into EndOfStreamException; PeekOptChar returns
		/// -1 for callers that accept the end.
		/// </summary>
		private int ReadChar()
		{
			var ch = reader_.Read();
			if (ch == -1)
				throw new EndOfStreamException();
			return ch;
		}

		private int PeekChar()
		{
			var ch = reader_.Peek();
			if (ch == -1)
				throw new EndOfStreamException();
			return ch;
		}

		private int PeekOptChar()
		{
			return reader_.Peek();
		}

		public static void Save(JsonStructuredValue value, Stream stream)
		{
			var jser = new JsonSerializer();
			jser.Write(value, stream);
		}

		public static void Save(JsonStructuredValue value, string path)
		{
			var jser = new JsonSerializer();
			using (var fs = File.Create(path))
			{
				jser.Write(value, fs);
			}
		}

		/// <summary>
		/// Writes compact JSON with no whitespace, emitting bytes straight to the stream without a
		/// TextWriter.
		/// </summary>
		public void Write(JsonStructuredValue value, Stream stream)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));

			WriteValue(value, stream);
		}

		private void WriteValue(JsonValue value, Stream stream)
		{
			if (value == null)
			{
				// Literals reuse WriteString without quotes; their ASCII letters pass through the
				// escaping unchanged.
				WriteString("null", stream, false);
				return;
			}

			var obj = value as JsonObject;
			if (obj != null)
			{
				WriteObject(obj, stream);
				return;
			}

			var list = value as JsonList;
			if (list != null)
			{
				WriteList(list, stream);
				return;
			}

			var str = value as JsonString;
			if (str != null)
			{
				WriteString(str.Value, stream);
				return;
			}

			var num = value as JsonNumber;
			if (num != null)
			{
				// The invariant culture keeps the decimal separator a dot whatever the current
				// culture.
				WriteString(num.Value.ToString(CultureInfo.InvariantCulture), stream, false);
				return;
			}

			var b = value as JsonBool;
			if (b != null)
			{
				WriteString(b.Value ? "true" : "false", stream, false);
				return;
			}

			throw new NotSupportedException("Invalid JSON value type."); // Shouldn't ever come here.
		}

		private void WriteObject(JsonObject obj, Stream stream)
		{
			stream.WriteByte((byte)'{');
			bool isFirst = true;
			foreach (var kv in obj)
			{
				if (!isFirst)
					stream.WriteByte((byte)',');
				else
					isFirst = false;

				// Keys go through the same escaping as string values.
				WriteString(kv.Key, stream);
				stream.WriteByte((byte)':');
				WriteValue(kv.Value, stream);
			}
			stream.WriteByte((byte)'}');
		}

		private void WriteList(JsonList list, Stream stream)
		{
			stream.WriteByte((byte)'[');
			bool isFirst = true;
			foreach (var v in list)
			{
				if (!isFirst)
					stream.WriteByte((byte)',');
				else
					isFirst = false;
				WriteValue(v, stream);
			}
			stream.WriteByte((byte)']');
		}

		private void WriteString(string str, Stream stream, bool withQuotes = true)
		{
			if (withQuotes)
				stream.WriteByte((byte)'"');
			for (int si = 0;  si < str.Length; si++)
			{
				int ch = str[si];
				// A surrogate pair is combined into one code point and the low half skipped;
				// ConvertToUtf32 throws for an unpaired surrogate.
				if (char.IsSurrogate((char)ch))
				{
					ch = char.ConvertToUtf32(str, si);
					++si;
				}

				// Control characters other than the five with short escapes are written as \u00XX.
				if (ch < 32 && ch != '\b' && ch != '\f' && ch != '\n' && ch != '\r' && ch != '\t')
				{
					foreach (char c in "\\u" + ch.ToString("x4"))
						stream.WriteByte((byte)c);
					continue;
				}

				if (ch < 128)
				{
					switch (ch)
					{
						case '"':
						// '/' is escaped as \/ along with the quote and backslash.
						case '/':
						case '\\':
							stream.WriteByte((byte)'\\');
							stream.WriteByte((byte)ch);
							break;
						case '\b':
							stream.WriteByte((byte)'\\');
							stream.WriteByte((byte)'b');
							break;
						case '\f':
							stream.WriteByte((byte)'\\');
							stream.WriteByte((byte)'f');
							break;
						case '\n':
							stream.WriteByte((byte)'\\');
							stream.WriteByte((byte)'n');
							break;
						case '\r':
							stream.WriteByte((byte)'\\');
							stream.WriteByte((byte)'r');
							break;
						case '\t':
							stream.WriteByte((byte)'\\');
							stream.WriteByte((byte)'t');
							break;
						default:
							stream.WriteByte((byte)ch);
							break;
					}
					continue;
				}

				// Non-ASCII characters are written as UTF-8.
				byte[] utf8;
				// Anything from 128 up is encoded as UTF-8, e.g. é becomes C3 A9.
				var len = EncodeUtf32ToUtf8(ch, out utf8);
				for (int i = 0; i < len; i++)
					stream.WriteByte(utf8[i]);
			}
			if (withQuotes)
				stream.WriteByte((byte)'"');
		}

		private byte[] utf8Buf;

		/// <summary>
		/// Encodes one code point into the shared utf8Buf and returns the byte count; the next call
		/// overwrites the buffer, so the caller writes the bytes out first.
		/// </summary>
		private int EncodeUtf32ToUtf8(int uni, out byte[] data)
		{
			if (utf8Buf == null)
				utf8Buf = new byte[4];

			int bytes;
			if (uni < 128)
				bytes = 1;
			else if (uni < 2048)
				bytes = 2;
			else if (uni < 65536)
				bytes = 3;
			else if (uni < 2097152)
				bytes = 4;
			else
				throw new InvalidDataException("Invalid character in input string.");

			data = utf8Buf;
			// Each case moves the low 6 bits into a continuation byte, then ORs in a marker that
			// becomes the lead byte's prefix after later shifts. U+00E9 takes case 2: data[1] =
			// 0x80|0x29 = 0xA9, then 3|0xC0 = 0xC3, giving C3 A9; U+20AC takes case 3 and gives E2
			// 82 AC.
			switch (bytes)
			{
				case 4:
					data[3] = (byte)(0x80 | ((uni) & 0x3F));
					uni >>= 6;
					uni |= 0x10000;
					goto case 3;
				case 3:
					data[2] = (byte)(0x80 | ((uni) & 0x3F));
					uni >>= 6;
					uni |= 0x800;
					goto case 2;
				case 2:
					data[1] = (byte)(0x80 | ((uni) & 0x3F));
					uni >>= 6;
					uni |= 0xC0;
					goto case 1;
				case 1:
					data[0] = (byte)uni;
					break;
			}

			return bytes;
		}
	}
}
