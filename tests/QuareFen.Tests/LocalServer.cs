/*
 * Serves fixed HTTP responses on a loopback port for tests and keeps a queue of every request it
 * receives. The constructor picks a free port, starts the listener and runs Serve on the thread
 * pool. Serve handles one request at a time: it records the path with query and the body, then
 * answers from Responses by path alone. Tests fill Responses and set StatusCode before acting,
 * then read Requests; Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareFen.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that answers from a table of paths and records each request.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Responses = new Dictionary<string, byte[]>();
        public readonly ConcurrentQueue<(string PathAndQuery, string Body)> Requests = new ConcurrentQueue<(string, string)>();
        public int StatusCode = 200;

        public LocalServer()
        {
            // Port 0 makes the OS choose a free port; the socket is stopped at once so
            // HttpListener can bind the same port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            this.Url = $"http://127.0.0.1:{port}";
            this.listener.Prefixes.Add(this.Url + "/");
            this.listener.Start();
            Task.Run(this.Serve);
        }

        public string Url { get; }

        private async Task Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, and returning here is how the
                // serving loop ends.
                try { context = await this.listener.GetContextAsync(); }
                catch (Exception) { return; }

                using var reader = new StreamReader(context.Request.InputStream);
                this.Requests.Enqueue((context.Request.Url.PathAndQuery, reader.ReadToEnd()));
                // The lookup uses AbsolutePath, so "/flags?x=1" still finds the "/flags" entry,
                // while Requests keeps the query.
                var found = this.Responses.TryGetValue(context.Request.Url.AbsolutePath, out var body);
                // StatusCode only applies to known paths; unknown paths always get 404 with an
                // empty body.
                context.Response.StatusCode = found ? this.StatusCode : 404;
                body ??= Array.Empty<byte>();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => this.listener.Close();
    }
}
