// Stand-in for the public server list that Rift Magic's ServerBeacon reports to (riftlist.example, which
// can't be had): a small HTTP server on 127.0.0.1 that takes the POSTed JSON reports, keeps and prints them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServerList
{
    public sealed class ListServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _reports = new List<string>();

        /// <summary>Where the reports go: a free port on the loopback address.</summary>
        public string Url { get; }

        public ListServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/report/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(Receive, null);
        }

        /// <summary>Every report's JSON body, oldest first.</summary>
        public List<string> Reports
        {
            get { lock (_reports) { return new List<string>(_reports); } }
        }

        private void Receive(IAsyncResult result)
        {
            HttpListenerContext context = _listener.EndGetContext(result);
            _listener.BeginGetContext(Receive, null);
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            lock (_reports) { _reports.Add(body); }
            System.Console.WriteLine("Server list (stand-in) got: " + body);
            byte[] reply = Encoding.UTF8.GetBytes("{\"ok\":true}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }
}
