/*
 * Start opens the listener and runs Listen on a pool task, so Start returns at once. Listen
 * accepts requests in a loop and runs Handle for each one on its own task, so handlers can run at
 * the same time. Handle picks a handler by path and writes whatever response results. Routes are
 * mapped before Start, as Program.CreateServer does, so that _routes is only read while requests
 * run.
 */
using ObdeNix.WebServer.Core.Base;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ObdeNix.WebServer.Core
{
    /// <summary>
    /// Listens on one URL prefix and hands each request to the handler mapped to its path. A path
    /// that no route maps gets 404, and a handler that throws gets 500.
    /// </summary>
    public class FQHttpServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<HttpListenerContext, FQHttpResponse>> _routes = new Dictionary<string, Func<HttpListenerContext, FQHttpResponse>>();

        public FQHttpServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        public void Map(string path, Func<HttpListenerContext, FQHttpResponse> handler)
        {
            // The indexer replaces an earlier handler for the same path instead of throwing.
            _routes[path] = handler;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            // Closing makes IsListening false and makes the pending GetContextAsync throw, and the
            // filter in Listen turns that into a return.
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    // Stop closes the listener while a request is awaited.
                    return;
                }

                // The task is discarded so the loop goes straight back to accepting the next
                // request.
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Func<HttpListenerContext, FQHttpResponse> handler;
            FQHttpResponse response;
            try
            {
                // Only AbsolutePath is matched, with the default case-sensitive comparer:
                // "/log?date=2026-01-02" finds "/log", while "/Log" gets 404.
                response = _routes.TryGetValue(context.Request.Url.AbsolutePath, out handler)
                    ? handler(context)
                    : new FQHttpResponse(HttpStatusCode.NotFound, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not Found"));
            }
            catch (Exception)
            {
                response = new FQHttpResponse(HttpStatusCode.InternalServerError, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Internal Server Error"));
            }

            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.ContentType;
            // The length is set from the body before anything is written, so the header matches
            // the bytes sent.
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
            context.Response.Close();
        }
    }
}
