// Stand-in for System.Web.Http.Owin.OwinBufferPolicySelector (Microsoft.AspNet.WebApi.Owin): when the OWIN adapter buffers.
using System;
using System.Net.Http;
using System.Web.Http.Hosting;

namespace System.Web.Http.Owin
{
    public class OwinBufferPolicySelector : IHostBufferPolicySelector
    {
        /// <summary>Request bodies are streamed from the server, not buffered.</summary>
        public virtual bool UseBufferedInputStream(object hostContext)
        {
            if (hostContext == null)
                throw new ArgumentNullException("hostContext");
            return false;
        }

        /// <summary>
        /// An answer is buffered (so its length is known) unless it has a length already, is sent
        /// chunked, or is a stream that should flow through.
        /// </summary>
        public virtual bool UseBufferedOutputStream(HttpResponseMessage response)
        {
            if (response == null)
                throw new ArgumentNullException("response");
            HttpContent content = response.Content;
            if (content == null || content.Headers.ContentLength.HasValue || response.Headers.TransferEncodingChunked == true)
                return false;
            return !(content is StreamContent || content is PushStreamContent);
        }
    }
}
