// Plays the host's part: the program that loads these libraries on a Crestron control system, and its console.
// Reads commands from standard input until it ends; README.md lists them.
using System;
using System.Text;
using Crestron.SimplSharp;
using J_Debug;
using J_Networking;
using J_SerialPort_NS;
using J_Timers;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Holds the socket from the latest tcp, udp or ws command, so that later send, ping and
        /// close commands act on it; each new connect command replaces it.
        /// </summary>
        private static J_Socket socket = null;
        private static J_Timer timer = null;
        /// <summary>
        /// Created up front, unlike the socket and timer, because Main wires its delegates before
        /// any command is read.
        /// </summary>
        private static J_SerialPort_New serialPort = new J_SerialPort_New();

        public static void Main(String[] args)
        {
            // as a SIMPL+ module would: what the library hands to SIMPL+ is printed, what SIMPL+ sends is sent back
            serialPort.SerialTxDelegate = delegate(SimplSharpString str) { Console.WriteLine("to SIMPL+: " + str); };
            // Sends whatever the port receives straight back, so text given with the serial
            // command comes back out through the delegate above.
            serialPort.DataRX += delegate(J_SerialPort_New port, byte[] theData) { port.SendSerialMessage(theData); };
            String line;
            // Console.ReadLine returns null at end of input, which ends the loop and the program.
            while (null != (line = Console.ReadLine())) {
                try {
                    // RemoveEmptyEntries keeps repeated spaces from giving empty words; only
                    // FormatException is caught, such as from int.Parse on a port or time that is
                    // not a number.
                    Run(line, line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                } catch (FormatException ex) {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void Run(String line, String[] words)
        {
            // An empty or all-space line gives no words, so the command is empty and falls through
            // to the usage text.
            String command = (0 < words.Length) ? words[0] : "";
            if ("debug" == command) {
                J_Debugger.ConsoleCommand(words);
            } else if ("get" == command && 2 == words.Length) {
                String page = new J_HTTP().GetPage(words[1]);
                Console.WriteLine((null != page) ? page : "No page at " + words[1]);
            } else if (("tcp" == command || "udp" == command) && 3 == words.Length) {
                // The cast gives both branches of the conditional the common type J_Socket.
                socket = ("tcp" == command) ? (J_Socket)new J_TCPClient() : new J_UDP();
                Watch(socket);
                socket.ConnectTo(words[1], int.Parse(words[2]));
            } else if ("ws" == command && 4 == words.Length) {
                J_WebSocket webSocket = new J_WebSocket();
                webSocket.OnPong += delegate(J_Socket j_Socket) { Console.WriteLine("J_WebSocket: pong"); };
                Watch(webSocket);
                socket = webSocket;
                webSocket.ConnectTo(words[1], int.Parse(words[2]), words[3]);
            } else if ("send" == command && 2 <= words.Length && null != socket) {
                // Takes the raw line after "send " rather than the split words, so inner spacing
                // survives: "send a  b" gives IndexOf 0, plus 5, giving "a  b".
                socket.SendData(Encoding.ASCII.GetBytes(line.Substring(line.IndexOf("send") + 5)));
            } else if ("ping" == command && socket is J_WebSocket) {
                ((J_WebSocket)socket).SendPing();
            } else if ("close" == command && null != socket) {
                socket.Disconnect();
            } else if ("timer" == command && 2 <= words.Length) {
                timer = new J_Timer();
                timer.Callback = delegate(J_Timer firedBy) { Console.WriteLine("Timer fired"); };
                // With three words the second number goes to CreateTimerWithRepeat, the REPEAT in
                // the usage line.
                if (3 == words.Length)
                    timer.CreateTimerWithRepeat(int.Parse(words[1]), int.Parse(words[2]));
                else
                    timer.CreateTimer(int.Parse(words[1]));
            } else if ("stop" == command && null != timer) {
                timer.Stop();
            } else if ("serial" == command && 2 <= words.Length) {
                // Like send, skips "serial " (7 characters) and passes the rest of the raw line.
                serialPort.SimplRxSerialMessage(line.Substring(line.IndexOf("serial") + 7));
            } else {
                Console.WriteLine("Usage: debug ... | get URL | tcp|udp HOST PORT | ws HOST PORT PATH | send TEXT | ping | close | timer MS [REPEAT] | stop | serial TEXT");
            }
        }

        /// <summary>
        /// Prints every status change and every received payload, decoded as ASCII, for any socket
        /// a connect command creates.
        /// </summary>
        private static void Watch(J_Socket toWatch)
        {
            toWatch.SocketStatusChange += delegate(J_Socket j_Socket, J_Socket.J_SocketStatus status) {
                Console.WriteLine(j_Socket.GetType().Name + ": " + status);
            };
            toWatch.DataRX += delegate(J_Socket j_Socket, byte[] theData) {
                Console.WriteLine(j_Socket.GetType().Name + " received: " + Encoding.ASCII.GetString(theData));
            };
        }
    }
}
