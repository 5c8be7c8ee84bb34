/*
 * Wraps a JSON boolean. Only the two shared instances exist, and Get maps a bool to one of them,
 * so comparing references is enough.
 */
namespace Cobalt.Net
{
	public sealed class JsonBool : JsonValue
	{
		public static readonly JsonBool True = new JsonBool(true);
		public static readonly JsonBool False = new JsonBool(false);

		private JsonBool(bool value)
		{
			this.value = value;
		}

		public bool Value { get { return value; } }

		public static JsonBool Get(bool value)
		{
			return value ? True : False;
		}

		public override object GetValue()
		{
			// True and False are the only instances, so checking the reference gives the wrapped
			// bool.
			return this == True;
		}

		private bool value;
	}
}
