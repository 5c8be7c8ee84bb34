/*
 * Builds the System.Net request from a URI, a method and an optional body stream, copying Headers,
 * ContentType and, for HTTP requests, Accept, UserAgent and ReadWriteTimeout onto it when the base
 * class calls CreateWebRequest. A non-null body stream switches the base class into its send
 * phase, where the stream is copied from its current position into the request stream.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace Cobalt.Net
{
	public abstract class AbstractWebRequest2 : AbstractWebRequest
	{
		public static readonly TimeSpan DefaultReadWriteTimeout = TimeSpan.FromSeconds(300);

		private Uri uri;
		private string method;
		private Stream requestData;

		protected AbstractWebRequest2(Uri uri, string method, Stream requestData)
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			if (string.IsNullOrEmpty(method))
				throw new ArgumentNullException(nameof(method));

			this.uri = uri;
			this.method = method;
			this.requestData = requestData;
			this.Headers = new WebHeaderCollection();
			ReadWriteTimeout = DefaultReadWriteTimeout;
		}

		public WebHeaderCollection Headers { get; private set; }

		public string ContentType { get; set; }

		public string Accept { get; set; }

		public string UserAgent { get; set; }

		/// <summary>
		/// Gets or sets the confirmation timeout when sending or receiving data.
		/// </summary>
		/// <remarks>
		/// Set <see cref="AbstractWebRequest.InfiniteTimeout"/> to specify no timeout. The default value is
		/// <see cref="DefaultReadWriteTimeout"/>, which is 300 seconds.
		/// </remarks>
		public TimeSpan ReadWriteTimeout { get; set; }

		/// <summary>
		/// Called once from Start, so property changes made after Start do not reach the request.
		/// </summary>
		protected override System.Net.WebRequest CreateWebRequest()
		{
			var req = System.Net.WebRequest.Create(uri);
			req.Method = method;
			if (requestData != null)
			{
				try
				{
					// Length is the bytes left from the current position, e.g. Length 100 at
					// Position 20 gives 80; if Length or Position throws, the request is sent
					// without a set length.
					req.ContentLength = requestData.Length - requestData.Position;
				}
				catch
				{ }
			}

			req.ContentType = ContentType;

			// The Headers collection is combined into the WebRequest headers.
			((NameValueCollection)req.Headers).Add(this.Headers);

			var httpReq = req as HttpWebRequest;
			if (httpReq != null)
			{
				httpReq.Accept = Accept;
				httpReq.UserAgent = UserAgent;
				// Negative means infinite (-1); otherwise milliseconds are clamped to
				// int.MaxValue, e.g. 300 seconds gives 300000.
				if (ReadWriteTimeout < TimeSpan.Zero)
					httpReq.ReadWriteTimeout = -1;
				else
					httpReq.ReadWriteTimeout = (int)Math.Min(ReadWriteTimeout.TotalMilliseconds, int.MaxValue);
			}
			return req;
		}

		protected override bool HasRequestData => requestData != null;

		protected override void WriteRequestData(Stream dest)
		{
			// Copies in 1024-byte chunks until Read returns 0; the body stream is neither rewound
			// nor closed here.
			var buf = new byte[1024];
			for (;;)
			{
				int len = requestData.Read(buf, 0, buf.Length);
				if (len == 0)
					break;
				dest.Write(buf, 0, len);
			}
		}
	}
}
