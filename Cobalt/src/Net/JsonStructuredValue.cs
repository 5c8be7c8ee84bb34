/*
 * Common base for the container nodes JsonList and JsonObject.
 */
namespace Cobalt.Net
{
	public abstract class JsonStructuredValue : JsonValue
	{
		protected JsonStructuredValue()
		{
		}
	}
}
