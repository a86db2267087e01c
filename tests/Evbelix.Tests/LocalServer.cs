using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Evbelix.Tests
{
    /// <summary>
    /// Веб-сервер для тестов: HttpListener на 127.0.0.1 (и localhost) на свободном порту, запоминает последний запрос
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The port is chosen once per instance, and both prefixes and Url use it.
        /// </summary>
        public readonly int Port = FreePort();

        /// <summary>
        /// Ответ сервера на запрос; по умолчанию 200 и "ok"
        /// </summary>
        public Action<HttpListenerContext> Respond = c => Reply(c, 200, "ok");

        /// <summary>
        /// These fields hold only the most recent request.
        /// </summary>
        public string Method, Body, ContentType;
        public NameValueCollection Headers;
        public IPEndPoint Remote;

        public LocalServer()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            // The localhost prefix lets domain-filter tests address the same server by host name.
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Start();
            // The thread is a background thread, so it cannot keep the test process alive.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public Uri Url(string path)
        {
            return new Uri("http://127.0.0.1:" + Port + path);
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose has closed the listener, and the loop then exits
                // quietly.
                try { c = listener.GetContext(); }
                catch (Exception) { return; }

                Method = c.Request.HttpMethod;
                Headers = c.Request.Headers;
                ContentType = c.Request.ContentType;
                Remote = c.Request.RemoteEndPoint;
                using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    Body = reader.ReadToEnd();
                // Respond can be replaced per test. The default replies 200 with "ok".
                Respond(c);
                c.Response.Close();
            }
        }

        /// <summary>
        /// The encoding defaults to UTF-8. Content-Length is the byte count, not the character
        /// count, so "Привет" is sent as 12 bytes.
        /// </summary>
        public static void Reply(HttpListenerContext c, int code, string body, Encoding encoding = null)
        {
            byte[] bytes = (encoding ?? Encoding.UTF8).GetBytes(body);
            c.Response.StatusCode = code;
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Порт, на котором сейчас никто не слушает
        /// </summary>
        public static int FreePort()
        {
            // Port 0 asks the operating system to pick an unused port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe stops at once, leaving the port unbound. The caller can then listen on it
            // or use it as a target that refuses connections.
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
