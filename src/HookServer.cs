using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NoodlePet
{
    /// <summary>
    /// The pet's local listener for Claude Code's http hooks and for a second launch's hello. It
    /// listens on 127.0.0.1 only: a TcpListener on the loopback address needs no URL reservation,
    /// which HttpListener would.
    /// </summary>
    public class HookServer
    {
        static readonly string[] Paths = { "hello", "prompt", "stop" };
        const string Ok = "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        const string NotFound = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";

        TcpListener listener;
        Action<string, string> handler;

        /// <summary>
        /// Returns false when the port can't be had. The handler gets the path's name and the
        /// session id, on a worker thread.
        /// </summary>
        public bool Start(int port, Action<string, string> onHook)
        {
            handler = onHook;
            listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException) { listener = null; return false; }
            var accepting = new Thread(() => Accept(listener)) { IsBackground = true, Name = "HookServer" };
            accepting.Start();
            return true;
        }

        /// <summary>
        /// Closing the listener ends the accept loop and frees the port.
        /// </summary>
        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l != null) l.Stop();
        }

        void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                // Stop closes the listener, which ends the wait with an exception.
                try { client = l.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
            }
        }

        void Serve(TcpClient client)
        {
            string path = null, sid = null;
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = client.SendTimeout = 5000;
                    var stream = client.GetStream();
                    string method, target;
                    byte[] body = ReadRequest(stream, out method, out target);
                    // The query string, if any, plays no part in the route.
                    string name = target.Split('?')[0].TrimStart('/');
                    if (method == "POST" && Array.IndexOf(Paths, name) >= 0)
                    {
                        path = name;
                        sid = SessionId(body);
                    }
                    // Claude Code waits for the answer, so it goes out before the pet reacts.
                    byte[] answer = Encoding.ASCII.GetBytes(path != null ? Ok : NotFound);
                    stream.Write(answer, 0, answer.Length);
                }
                catch (Exception) { return; }
            }
            var h = handler;
            if (path != null && h != null) h(path, sid);
        }

        /// <summary>
        /// Reads the request line and headers, then as many body bytes as Content-Length gives.
        /// </summary>
        static byte[] ReadRequest(Stream stream, out string method, out string target)
        {
            var head = new MemoryStream();
            int b;
            // The head ends at the first blank line; 16 KB is far more than any hook sends.
            while (!EndsWithBlankLine(head))
            {
                if ((b = stream.ReadByte()) < 0 || head.Length > 16384) throw new IOException("incomplete request");
                head.WriteByte((byte)b);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) throw new IOException("bad request line");
            method = first[0];
            target = first[1];
            int length = 0;
            foreach (string line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = Math.Min(1048576, int.Parse(line.Substring(15).Trim()));
            byte[] body = new byte[length];
            for (int read = 0, n; read < length; read += n)
                if ((n = stream.Read(body, read, length - read)) <= 0) throw new IOException("incomplete body");
            return body;
        }

        static bool EndsWithBlankLine(MemoryStream m)
        {
            byte[] d = m.GetBuffer();
            long n = m.Length;
            return n >= 4 && d[n - 4] == '\r' && d[n - 3] == '\n' && d[n - 2] == '\r' && d[n - 1] == '\n';
        }

        /// <summary>
        /// Claude Code posts the hook's input as JSON with "session_id"; a body without one, such
        /// as a second launch's "{}", gives null.
        /// </summary>
        static string SessionId(byte[] body)
        {
            try
            {
                var d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                object v;
                return d != null && d.TryGetValue("session_id", out v) ? v as string : null;
            }
            catch (ArgumentException) { return null; }
        }
    }
}
