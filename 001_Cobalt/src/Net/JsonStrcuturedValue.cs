namespace Cobalt.Net
{
	/// <summary>
	/// Base for values that contain other values, lists and objects.
	/// </summary>
	public abstract class JsonStrcuturedValue : JsonValue
	{
		protected JsonStrcuturedValue()
		{
		}
	}
}
