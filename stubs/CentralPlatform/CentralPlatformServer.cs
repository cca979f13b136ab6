// Stand-in for the central platform (中台) server, which can't be had here. It listens on the address that the
// setting CentralAPIUrl names (this machine), keeps the body of every task that CentralAPI posts, and answers success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace CentralPlatform
{
    public class CentralPlatformServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> received = new List<string>();

        public CentralPlatformServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>
        /// The task bodies received so far
        /// </summary>
        public string[] Received
        {
            get
            {
                lock (received)
                {
                    return received.ToArray();
                }
            }
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                string body = reader.ReadToEnd();
                lock (received)
                {
                    received.Add(body);
                }
            }
            byte[] answer = Encoding.UTF8.GetBytes("{\"success\":true}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
