/*
 * Delegate receiving a web request and its response, returning any result object.
 */
using System.Net;

namespace Cobalt.Net
{
	public delegate object WebResponseHandler(WebRequest sender, WebResponse response);
}
