using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using J_Networking;
using Xunit;

namespace J_Tests
{
    // Each test talks to a server on 127.0.0.1 that it starts itself
    public class NetworkingTests
    {
        /// <summary>
        /// Milliseconds; used for every wait, including the accepted socket's ReceiveTimeout, so a
        /// test that breaks fails after 10 s instead of hanging.
        /// </summary>
        private const int Timeout = 10000;

        // What the J_Socket under test raised, in order
        private BlockingCollection<J_Socket.J_SocketStatus> statuses = new BlockingCollection<J_Socket.J_SocketStatus>();
        /// <summary>
        /// Each DataRX payload, in order.
        /// </summary>
        private BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
        /// <summary>
        /// Each byte count that DataTX reports.
        /// </summary>
        private BlockingCollection<int> sent = new BlockingCollection<int>();
        // What the local WebSocket server saw
        private BlockingCollection<String> serverSaw = new BlockingCollection<String>();

        /// <summary>
        /// Called before ConnectTo so that no early status is missed; it returns the same socket so
        /// a test can chain ConnectTo onto it.
        /// </summary>
        private T Listen<T>(T socket) where T : J_Socket
        {
            socket.SocketStatusChange += delegate(J_Socket j_Socket, J_Socket.J_SocketStatus status) { statuses.Add(status); };
            socket.DataRX += delegate(J_Socket j_Socket, byte[] theData) { received.Add(theData); };
            socket.DataTX += delegate(J_Socket j_Socket, int numOfBytes) { sent.Add(numOfBytes); };
            return socket;
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            T next;
            // TryTake blocks for up to Timeout ms; false means nothing was queued in time, and the
            // assertion fails with "nothing came".
            Assert.True(events.TryTake(out next, Timeout), "nothing came");
            return next;
        }

        private static byte[] Bytes(String text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static String Text(byte[] data)
        {
            return Encoding.ASCII.GetString(data);
        }

        // A TCP stream may come in pieces
        private String ReceivedText(int length)
        {
            String text = "";
            // Joins payloads until length characters have arrived; for example, the 11 bytes of
            // "from server" may come as "from " and "server".
            while (text.Length < length)
                text += Text(Next(received));
            return text;
        }

        private static String Read(Socket peer, int length)
        {
            byte[] data = new byte[length];
            peer.ReceiveTimeout = Timeout;
            // Receive may return fewer bytes than asked, so count moves the offset forward until
            // length bytes are in; ReceiveTimeout makes a Receive that waits too long throw.
            for (int count = 0; count < length; )
                count += peer.Receive(data, count, length - count, SocketFlags.None);
            return Text(data);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; after Stop, nothing listens there, so a
            // connection to it is refused, which the tests of failed connections rely on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Serves each request to handle, on 127.0.0.1 at a free port
        private static HttpListener HttpServer(Action<HttpListenerContext> handle, out int port)
        {
            HttpListener listener = new HttpListener();
            port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(delegate {
                while (listener.IsListening) {
                    HttpListenerContext context = listener.GetContext();
                    // Each request is handled on its own task, so a handler that blocks, such as
                    // the WebSocket loop, doesn't stop the loop from accepting the next request.
                    Task.Run(delegate { handle(context); });
                }
            });
            return listener;
        }

        private static void ServePage(HttpListenerContext context)
        {
            if ("/page" == context.Request.Url.AbsolutePath) {
                byte[] body = Bytes("hello page");
                context.Response.OutputStream.Write(body, 0, body.Length);
            } else {
                // "/missing" gets 404 and any other path 500; Close sends the status with an empty
                // body.
                context.Response.StatusCode = ("/missing" == context.Request.Url.AbsolutePath) ? 404 : 500;
            }
            context.Response.Close();
        }

        [Fact]
        public void HttpGetPageReturnsTheBody()
        {
            int port;
            HttpListener server = HttpServer(ServePage, out port);
            Assert.Equal("hello page", new J_HTTP().GetPage("http://127.0.0.1:" + port + "/page"));
            server.Stop();
        }

        [Fact]
        public void HttpGetPageReturnsNullForErrorsAndNoServer()
        {
            int port;
            HttpListener server = HttpServer(ServePage, out port);
            // 404, 500 and, after Stop, a port with no listener all give null rather than an
            // exception.
            Assert.Null(new J_HTTP().GetPage("http://127.0.0.1:" + port + "/missing"));
            Assert.Null(new J_HTTP().GetPage("http://127.0.0.1:" + port + "/broken"));
            server.Stop();
            Assert.Null(new J_HTTP().GetPage("http://127.0.0.1:" + FreePort() + "/page"));
        }

        private J_TCPClient ConnectedTcpClient(out Socket peer)
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The accept is started before ConnectTo so that it is already waiting when the client
            // connects.
            Task<Socket> accepted = server.AcceptSocketAsync();
            J_TCPClient client = Listen(new J_TCPClient());
            client.ConnectTo("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            Assert.Equal(J_Socket.J_SocketStatus.CONNECTED, Next(statuses));
            Assert.True(accepted.Wait(Timeout));
            // Stop ends listening only; the socket already accepted stays open and becomes the
            // test's peer.
            server.Stop();
            peer = accepted.Result;
            return client;
        }

        [Fact]
        public void TcpClientSendsReceivesAndSeesTheServerClose()
        {
            Socket peer;
            J_TCPClient client = ConnectedTcpClient(out peer);
            Assert.True(client.IsConnected);
            // The client's Port is the server port it dialed, which is the accepted socket's local
            // port.
            Assert.Equal(((IPEndPoint)peer.LocalEndPoint).Port, client.Port);
            Assert.Equal("127.0.0.1", client.RemoteAddress);

            client.SendData(Bytes("sync"));
            Assert.Equal(4, Next(sent));
            Assert.Equal("sync", Read(peer, 4));
            client.SendDataASync(Bytes("async!"));
            Assert.Equal(6, Next(sent));
            Assert.Equal("async!", Read(peer, 6));

            peer.Send(Bytes("from server"));
            Assert.Equal("from server", ReceivedText(11));

            // Closing the peer makes the client's pending receive return 0, which J_TCPClient
            // reports as DISCONNECTED.
            peer.Close();
            Assert.Equal(J_Socket.J_SocketStatus.DISCONNECTED, Next(statuses));
        }

        [Fact]
        public void TcpClientDisconnectRaisesDisconnected()
        {
            Socket peer;
            J_TCPClient client = ConnectedTcpClient(out peer);
            // The stub's DisconnectFromServer raises no SocketStatusChange, so this DISCONNECTED
            // comes from J_TCPClient's own Disconnect.
            client.Disconnect();
            Assert.Equal(J_Socket.J_SocketStatus.DISCONNECTED, Next(statuses));
            peer.Close();
        }

        [Fact]
        public void TcpClientToAClosedPortEndsDisconnected()
        {
            // Nothing listens on a fresh FreePort, so the connect is refused and the first status
            // must be DISCONNECTED.
            Listen(new J_TCPClient()).ConnectTo("127.0.0.1", FreePort());
            Assert.Equal(J_Socket.J_SocketStatus.DISCONNECTED, Next(statuses));
        }

        [Fact]
        public void UdpReceivesAndSendsToItsPort()
        {
            int port;
            // Binding to port 0 takes a free UDP port, which is released when the UdpClient is
            // disposed at the end of the using.
            using (UdpClient free = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)free.Client.LocalEndPoint).Port;
            J_UDP udp = Listen(new J_UDP());
            udp.ConnectTo("127.0.0.1", port);
            Assert.Equal(J_Socket.J_SocketStatus.CONNECTED, Next(statuses));

            using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                other.Send(Bytes("from other"), 10, new IPEndPoint(IPAddress.Loopback, port));
            Assert.Equal("from other", Text(Next(received)));

            // on one machine, 127.0.0.1:port is J_UDP's own port
            udp.SendData(Bytes("sync"));
            Assert.Equal(4, Next(sent));
            Assert.Equal("sync", Text(Next(received)));
            udp.SendDataASync(Bytes("async!"));
            Assert.Equal(6, Next(sent));
            Assert.Equal("async!", Text(Next(received)));

            udp.Disconnect();
            Assert.Equal(J_Socket.J_SocketStatus.DISCONNECTED, Next(statuses));
            Assert.False(udp.IsConnected);
        }

        // Echoes each text, answers "fragments" in two fragments and "close" with a close
        private void ServeWebSocket(HttpListenerContext context)
        {
            // The first entry for each request is its path; after that comes the text of every
            // message received.
            serverSaw.Add(context.Request.Url.AbsolutePath);
            if ("/missing" == context.Request.Url.AbsolutePath) {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            WebSocket socket = context.AcceptWebSocketAsync(null).Result.WebSocket;
            byte[] buffer = new byte[1024];
            while (true) {
                // also answers pings with pongs
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                // This takes one receive as a whole message, which holds for the messages the
                // tests send, all well under 1024 bytes.
                String text = Encoding.ASCII.GetString(buffer, 0, result.Count);
                serverSaw.Add(text);
                if ("fragments" == text) {
                    socket.SendAsync(new ArraySegment<byte>(Bytes("first half, ")), WebSocketMessageType.Text, false, CancellationToken.None).Wait();
                    socket.SendAsync(new ArraySegment<byte>(Bytes("second half")), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                } else if ("close" == text) {
                    // The server sends its close frame and returns without waiting for the
                    // client's reply.
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                    return;
                } else {
                    socket.SendAsync(new ArraySegment<byte>(Bytes("echo " + text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
            }
        }

        [Fact]
        public void WebSocketTalksToAServer()
        {
            int port;
            HttpListener server = HttpServer(ServeWebSocket, out port);
            J_WebSocket client = Listen(new J_WebSocket());
            // OnPong isn't one of the three events that Listen queues, so a separate event signals
            // the pong.
            ManualResetEventSlim pong = new ManualResetEventSlim();
            client.OnPong += delegate(J_Socket j_Socket) { pong.Set(); };

            client.ConnectTo("127.0.0.1", port, "/chat");
            Assert.Equal(J_Socket.J_SocketStatus.CONNECTED, Next(statuses));
            // The first serverSaw entry is the request path, which shows "/chat" reached the
            // server in the upgrade request.
            Assert.Equal("/chat", Next(serverSaw));

            // 200 bytes is more than the 125 that a WebSocket frame's 7-bit length can hold, so
            // this message needs the 16-bit extended length field.
            String longText = new String('x', 200);
            foreach (String text in new String[] { "hello", longText }) {
                byte[] data = Bytes(text);
                client.SendData(data);
                // This checks that SendData left the caller's array unchanged, so the client
                // frame's mask must not have been applied in place.
                Assert.Equal(text, Text(data));
                Assert.Equal(text, Next(serverSaw));
                Assert.Equal("echo " + text, Text(Next(received)));
            }
            client.SendData(Bytes("fragments"));
            // The two fragments arrive as one DataRX payload, so J_WebSocket joins a continuation
            // frame to the fragment before it.
            Assert.Equal("first half, second half", Text(Next(received)));

            client.SendPing();
            Assert.True(pong.Wait(Timeout));

            client.SendData(Bytes("close"));
            // The server answers "close" with a close frame, which the client reports as
            // DISCONNECTED.
            Assert.Equal(J_Socket.J_SocketStatus.DISCONNECTED, Next(statuses));
            server.Stop();
        }

        [Fact]
        public void WebSocketKeepsAFrameThatCameWithTheUpgradeAnswer()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task<Socket> accepted = server.AcceptSocketAsync();
            Listen(new J_WebSocket()).ConnectTo("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port, "/chat");
            Assert.True(accepted.Wait(Timeout));
            Socket peer = accepted.Result;
            peer.ReceiveTimeout = Timeout;
            // One Receive reads the upgrade request, assuming it arrives whole within 1024 bytes.
            peer.Receive(new byte[1024]);
            peer.Send(Encoding.Latin1.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n\u0081\u0005hello"));
            Assert.Equal(J_Socket.J_SocketStatus.CONNECTED, Next(statuses));
            Assert.Equal("hello", Text(Next(received)));
            peer.Close();
            server.Stop();
        }

        [Fact]
        public void WebSocketRefusedUpgradeEndsDisconnected()
        {
            int port;
            HttpListener server = HttpServer(ServeWebSocket, out port);
            Listen(new J_WebSocket()).ConnectTo("127.0.0.1", port, "/missing");
            // The server answers "/missing" with 404 instead of 101, so the upgrade fails and the
            // first status must be DISCONNECTED.
            Assert.Equal(J_Socket.J_SocketStatus.DISCONNECTED, Next(statuses));
            server.Stop();
        }

        [Fact]
        public void WebSocketWithoutPathThrows()
        {
            // ConnectTo without a path throws NotImplementedException; the form with a path is the
            // one that connects.
            Assert.Throws<NotImplementedException>(delegate { new J_WebSocket().ConnectTo("127.0.0.1", 80); });
        }
    }
}
