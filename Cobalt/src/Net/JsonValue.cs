/*
 * Defines the JSON node base type with conversion and comparison operators, plus the number and
 * string nodes. Implicit conversions let string, double and bool values be assigned to a
 * JsonValue, and explicit casts read them back by casting to the concrete node, which throws
 * InvalidCastException for a node of another kind. The comparisons against string, double and bool
 * return false (true for !=) for a node of another kind instead of throwing.
 */
using System;

namespace Cobalt.Net
{
	public abstract class JsonValue
	{
		public abstract object GetValue();

		/// <summary>
		/// Internal constructor, so node types can only be added inside this assembly.
		/// </summary>
		internal JsonValue()
		{ }
		
		public static implicit operator JsonValue(string val)
		{
			// A null string maps to a null JsonValue, matching how the parser represents JSON
			// null.
			if (val == null)
				return null;
			return new JsonString(val);
		}

		public static implicit operator JsonValue(double val)
		{
			return new JsonNumber(val);
		}

		public static implicit operator JsonValue(bool val)
		{
			// Reuses the JsonBool.True and JsonBool.False instances instead of allocating a node.
			return val ? JsonBool.True : JsonBool.False;
		}

		public static explicit operator double(JsonValue val)
		{
			var num = (JsonNumber)val;
			return num.Value;
		}

		public static explicit operator float(JsonValue val)
		{
			var num = (JsonNumber)val;
			return (float)num.Value;
		}

		public static explicit operator int(JsonValue val)
		{
			var num = (JsonNumber)val;
			// The double is truncated toward zero, e.g. 2.9 gives 2 and -2.9 gives -2.
			return (int)num.Value;
		}

		public static explicit operator string(JsonValue val)
		{
			// The string cast is the one explicit cast that maps a null node to null.
			if ((object)val == null)
				return null;
			var str = (JsonString)val;
			return str.Value;
		}

		public static explicit operator bool(JsonValue val)
		{
			var b = (JsonBool)val;
			return b.Value;
		}

		public static bool operator ==(JsonValue val, string str)
		{
			// A null string equals only a null node.
			if ((object)str == null)
				return (object)val == null;
			var s = val as JsonString;
			if (s == null)
				return false;
			return s.Value == str;
		}

		public static bool operator !=(JsonValue val, string str)
		{
			if ((object)str == null)
				return (object)val != null;
			var s = val as JsonString;
			if (s == null)
				return true;
			return s.Value != str;
		}

		public static bool operator ==(JsonValue val, double num)
		{
			var n = val as JsonNumber;
			if (n == null)
				return false;
			return n.Value == num;
		}

		public static bool operator !=(JsonValue val, double num)
		{
			var n = val as JsonNumber;
			if (n == null)
				return true;
			return !(n.Value == num);
		}

		public static bool operator ==(JsonValue val, bool b)
		{
			var jb = val as JsonBool;
			if (jb == null)
				return false;
			return jb.Value == b;
		}

		public static bool operator !=(JsonValue val, bool b)
		{
			var jb = val as JsonBool;
			if (jb == null)
				return true;
			return !(jb.Value == b);
		}

		/// <summary>
		/// The base keeps reference equality; JsonNumber and JsonString override it with value
		/// equality and matching hash codes.
		/// </summary>
		public override bool Equals(object obj)
		{
			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public sealed class JsonNumber : JsonValue
	{
		private double value;

		/// <summary>
		/// Leaves the value at 0.
		/// </summary>
		public JsonNumber()
		{ }

		public JsonNumber(double value)
		{
			// NaN and infinities are rejected because JSON text has no form for them.
			if (double.IsInfinity(value) || double.IsNaN(value))
				throw new ArgumentOutOfRangeException(nameof(value), "JsonNumber cannot represent NaN or infinite values.");
			this.value = value;
		}
		
		public double Value
		{
			get { return value; }
			set
			{
				if (double.IsInfinity(value) || double.IsNaN(value))
					throw new ArgumentOutOfRangeException(nameof(Value), "JsonNumber cannot represent NaN or infinite values.");
				this.value = value;
			}
		}

		public override object GetValue() => value;

		public bool Equals(JsonNumber num)
		{
			return (object)num != null && value == num.value;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as JsonNumber);
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		public override string ToString()
		{
			// Formats with the current culture, unlike the serializer, which writes numbers with
			// the invariant culture.
			return value.ToString();
		}
	}

	public sealed class JsonString : JsonValue
	{
		private string value;

		public JsonString()
		{
			// Starts empty so Value is never null.
			this.value = string.Empty;
		}

		public JsonString(string value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value), "JsonString cannot represent a null value.");
			this.value = value;
		}
		
		public string Value
		{
			get { return value; }
			set
			{
				if (value == null)
					throw new ArgumentNullException(nameof(Value), "JsonString cannot represent a null value.");
				this.value = value;
			}
		}

		public override object GetValue() => value;

		public bool Equals(JsonString str)
		{
			return (object)str != null && str.value == value;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as JsonString);
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		public override string ToString()
		{
			return value;
		}
	}
}
