/*
 * Tests for J_SerialPort and J_SerialPort_New, which pass serial text between SIMPL and C#. A send
 * must go out through SerialTxDelegate as a SimplSharpString, and text that comes from SIMPL must
 * come back through DataRX as its ASCII bytes. Sending with no delegate set must not throw.
 */
using System;
using System.Text;
using Crestron.SimplSharp;
using J_SerialPort_NS;
using Xunit;

namespace J_Tests
{
    public class SerialPortTests
    {
        [Fact]
        public void SerialPortSendsToSimplAndRaisesReceivedBytes()
        {
            J_SerialPort port = new J_SerialPort();
            String sent = null;
            byte[] received = null;
            // The test plays SIMPL, catching what the port sends out through this delegate.
            port.SerialTxDelegate = delegate(SimplSharpString str) { sent = str.ToString(); };
            port.DataRX += delegate(J_SerialPort j_Socket, byte[] theData) { received = theData; };

            port.SendSerialMessage(new SimplSharpString("to simpl"));
            port.RxSerialMessage(new SimplSharpString("from simpl"));

            Assert.Equal("to simpl", sent);
            // Text from SIMPL is raised as its ASCII bytes, so this compares against the encoded
            // string.
            Assert.Equal(Encoding.ASCII.GetBytes("from simpl"), received);
        }

        [Fact]
        public void SerialPortNewSendsBytesToSimplAndRaisesReceivedBytes()
        {
            J_SerialPort_New port = new J_SerialPort_New();
            String sent = null;
            byte[] received = null;
            port.SerialTxDelegate = delegate(SimplSharpString str) { sent = str.ToString(); };
            port.DataRX += delegate(J_SerialPort_New j_Socket, byte[] theData) { received = theData; };

            port.SendSerialMessage(Encoding.ASCII.GetBytes("to simpl"));
            port.SimplRxSerialMessage(new SimplSharpString("from simpl"));

            // J_SerialPort_New takes bytes, and the delegate still receives them as text.
            Assert.Equal("to simpl", sent);
            Assert.Equal(Encoding.ASCII.GetBytes("from simpl"), received);
        }

        [Fact]
        public void SendWithoutDelegateDoesNotThrow()
        {
            // Neither port has SerialTxDelegate set here, so each send must not throw.
            new J_SerialPort().SendSerialMessage(new SimplSharpString("nobody listens"));
            new J_SerialPort_New().SendSerialMessage(Encoding.ASCII.GetBytes("nobody listens"));
        }
    }
}
