using System;
using System.Text;
using Crestron.SimplSharp;

namespace J_SerialPort_NS
{
    /// <summary>
    /// Same bridge as J_SerialPort, except SendSerialMessage takes bytes and turns them into a
    /// string for SIMPL+.
    /// </summary>
    public class J_SerialPort_New
    {
        /// <summary>
        /// Same name as J_SerialPort, so both classes share one debug flag.
        /// </summary>
        public const string SUBSYSTEM_NAME = "J_SerialPort";

        /// <summary>
        /// J_SerialPortRXEventHandler event is raised when serial data is received by the SIMPL+ module, see _DataRx
        /// </summary>
        public delegate void J_SerialPortRXEventHandler(J_SerialPort_New j_SerialPort, Byte[] theData);

        public event J_SerialPortRXEventHandler DataRX
        {
            add
            {
                lock (J_SerialPortRXEventHandler_Lock)
                {
                    _DataRX += value;
                }
            }
            remove
            {
                lock (J_SerialPortRXEventHandler_Lock)
                {
                    _DataRX -= value;
                }
            }
        }

        private event J_SerialPortRXEventHandler _DataRX;

        ///<summary>
        /// Contains the delegate function that communicates with code in the SIMPL+ module.
        ///</summary>
        public StringParamDelegate SerialTxDelegate { get; set; }

        /// <summary>
        /// Create Logging Channel.
        /// </summary>
        J_Debug.J_Debugger.J_DebugSystem _debug = J_Debug.J_Debugger.CreateSubSystem(SUBSYSTEM_NAME);

        /// <summary>
        /// Guards subscription to the DataRX event.
        /// </summary>
        private object                  J_SerialPortRXEventHandler_Lock = new object();

        /// <summary>
        /// receives serial messages from the SIMPL Program
        /// </summary>
        /// <param name="msg">serial message(s) sent by the SIMPL Program</param>
        public void SimplRxSerialMessage(SimplSharpString msg)
        {
            dataReceived(msg.ToString());
        }

        /// <summary>
        /// Raises the DataRX event, passing the received serial data as bytes to the subscribers
        /// </summary>
        /// <param name="rx">string that was received</param>
        private void dataReceived(string rx)
        {
            // With no subscribers the received string is dropped.
            if (_DataRX != null)
            {
                // Encoding.Default is used here and in SendSerialMessage. Bytes survive the round
                // trip only where that encoding maps each byte to one character and back.
                byte[] rxBytesRaw = Encoding.Default.GetBytes(rx);

                _DataRX(this, rxBytesRaw);
            }
        }

        /// <summary>
        /// Sends serial data to the SIMPL+ module.
        /// See also: SerialTxDelegate
        ///</summary> 
        public void SendSerialMessage(Byte[] msg)
        {
            // Logs only the length, not the content.
            _debug.PrintLine("Serial send: " + msg.Length);

            if (null != SerialTxDelegate)
                SerialTxDelegate(Encoding.Default.GetString(msg, 0, msg.Length));
            else
                _debug.PrintLine("Please call SetSerialTxDelegate before sending serial message");
        }


    }
}
