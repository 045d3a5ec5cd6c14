/*
 * Starts a HookServer on a free loopback port and posts to it over HTTP. It checks which paths
 * reach the callback and which get 404, and that the port stays held while the server runs and is
 * released by Stop. Each hook the callback receives goes into a blocking queue that the test waits
 * on.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace NoodlePet.Tests
{
    public class HookServerTests
    {
        readonly BlockingCollection<Tuple<string, string>> heard = new BlockingCollection<Tuple<string, string>>();

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port, and the probe stops at once so
        /// HookServer can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Posts as Claude Code's http hooks and a second launch do; returns the status code.
        /// </summary>
        public static int Post(string url, string json, string method = "POST")
        {
            // Proxy = null sends the request straight to loopback instead of through a system
            // proxy.
            using (var client = new WebClient { Proxy = null })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // A non-2xx reply throws a WebException that carries the response, and the status
                // code is read from it. Failures with no response still throw.
                try { client.UploadString(url, method, json); return 200; }
                catch (WebException e) when (e.Response is HttpWebResponse) { return (int)((HttpWebResponse)e.Response).StatusCode; }
            }
        }

        Tuple<string, string> Next()
        {
            Tuple<string, string> hook;
            // Waits up to five seconds for the callback to queue an entry.
            Assert.True(heard.TryTake(out hook, 5000), "no hook arrived");
            return hook;
        }

        [Fact]
        public void Listener_HandsOnHooksAndHello_RefusesOthers_FreesThePortOnStop()
        {
            int port = FreePort();
            var server = new HookServer();
            Assert.True(server.Start(port, (path, sid) => heard.Add(Tuple.Create(path, sid))));
            string url = "http://127.0.0.1:" + port;

            Assert.Equal(200, Post(url + "/prompt", "{\"session_id\": \"abc-123\", \"hook_event_name\": \"UserPromptSubmit\", \"prompt\": \"hi\"}"));
            Assert.Equal(Tuple.Create("prompt", "abc-123"), Next());
            Assert.Equal(200, Post(url + "/hello", "{}"));
            // /hello carries no session id, so the callback receives null.
            Assert.Equal(Tuple.Create("hello", (string)null), Next());

            Assert.Equal(404, Post(url + "/other", "{}"));
            Assert.Equal(404, Post(url + "/stop", "", "PUT"));
            // A short wait confirms that the refused requests never reached the callback.
            Assert.False(heard.TryTake(out _, 300));

            // A second server on the busy port must fail to start.
            Assert.False(new HookServer().Start(port, (path, sid) => { }));
            server.Stop();
            var again = new HookServer();
            // This succeeds only if Stop released the port.
            Assert.True(again.Start(port, (path, sid) => { }));
            again.Stop();
        }
    }
}
