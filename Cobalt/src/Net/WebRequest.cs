/*
 * Concrete request whose response is turned into a result by a caller-supplied WebResponseHandler;
 * the factories choose GET with no body, or PUT and POST that send the given stream.
 */
using System;
using System.IO;
using System.Net;

namespace Cobalt.Net
{
	public class WebRequest : AbstractWebRequest2
	{
		private WebResponseHandler responseHandler;

		protected WebRequest(Uri uri, string method, Stream requestData, WebResponseHandler handler)
			: base(uri, method, requestData)
		{
			if (handler == null)
				throw new ArgumentNullException(nameof(handler));

			this.responseHandler = handler;
		}

		/// <summary>
		/// Gets and sets a user-defined object that is retained with the data.
		/// </summary>
		public object Tag { get; set; }

		protected override object ParseResponse(WebResponse response)
		{
			// Runs on the thread that completes the request; the handler's return value becomes
			// GetResult's value and any exception it throws becomes the request's error.
			return responseHandler(this, response);
		}

		public static WebRequest CreateGetRequest(Uri uri, WebResponseHandler responseHandler)
		{
			// A null body makes the base class skip the send phase and go straight to the
			// response.
			return new WebRequest(uri, "GET", null, responseHandler);
		}

		public static WebRequest CreatePutRequest(Uri uri, Stream postData, WebResponseHandler responseHandler)
		{
			return new WebRequest(uri, "PUT", postData, responseHandler);
		}

		public static WebRequest CreatePostRequest(Uri uri, Stream postData, WebResponseHandler responseHandler)
		{
			return new WebRequest(uri, "POST", postData, responseHandler);
		}
	}
}
