/*
 * Passes serial text both ways between this class and a host SIMPL+ module. Outgoing strings go
 * through SendSerialMessage to SerialTxDelegate, which must be set first or the message is dropped
 * with a log line. Incoming strings arrive at RxSerialMessage and are raised as bytes to DataRX
 * subscribers, whose add and remove take a private lock.
 */
using System;
using System.Text;
using Crestron.SimplSharp;

namespace J_SerialPort_NS
{
    public class J_SerialPort
    {
        public const string SUBSYSTEM_NAME = "J_SerialPort";
        public delegate void StringParamDelegate(SimplSharpString str);

        /// <summary>
        /// Guards subscription to the DataRX event.
        /// </summary>
        private object                  J_SerialPortRXEventHandler_Lock = new object();

        public delegate void J_SerialPortRXEventHandler(J_SerialPort j_SerialPort, Byte[] theData);

        public StringParamDelegate SerialTxDelegate { get; set; }

        /// <summary>
        /// Create Logging Channel.
        /// </summary>
        J_Debug.J_Debugger.J_DebugSystem _debug = J_Debug.J_Debugger.CreateSubSystem(SUBSYSTEM_NAME);
        
        public void SendSerialMessage(SimplSharpString msg)
        {
            Byte[] _msg = Encoding.Default.GetBytes(msg.ToString());
            // BitConverter.ToString logs dash-separated hex, so bytes 0x41 0x0D print as "41-0D";
            // this runs even when no delegate is set.
            _debug.PrintLine("Serial send: " + BitConverter.ToString(_msg));

            if (SerialTxDelegate == null)
            {
                _debug.PrintLine("Please call SetSerialTxDelegate before sending serial message");
            }
            else
                SerialTxDelegate(msg);
        }
        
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

        public void RxSerialMessage(SimplSharpString msg)
        {
            // With no subscribers the message is discarded before any encoding.
            if (_DataRX != null)
            {
                Byte[] rx = Encoding.Default.GetBytes(msg.ToString());
                _DataRX(this, rx);
            }
        }
    }
}
