/*
 * Defines the abstract socket contract that the TCP, UDP and WebSocket classes implement: connect,
 * disconnect, and synchronous or asynchronous sends. It also declares three events: status change,
 * received bytes and sent byte count. Each event has a private backing field and its own lock
 * object. Subscribing, unsubscribing and raising all take that lock, so a handler list cannot
 * change while it is being invoked. Subclasses report activity only through the protected Raise_
 * methods.
 */
using System;

namespace J_Networking
{
	public abstract class J_Socket
	{
		/// <summary>
		/// 32 * 1000 = 32000 bytes, the buffer size that every subclass's two-argument ConnectTo
		/// passes on.
		/// </summary>
		public const int DEFAULT_BUFFERSIZE = 32 * 1000;
		// For thread safe event setting
		// http://msdn.microsoft.com/en-us/library/awbftdfh.aspx

		#region Public Events

		#region StatusChange

		public delegate void J_SocketStatusChangeEventHandler(J_Socket j_Socket, J_SocketStatus status);
		public enum J_SocketStatus
		{
			DISCONNECTED,
			CONNECTING,
			CONNECTED
		}
		// used to lock the event as we need to modify it via Raise_SocketStatusChange
		// https://msdn.microsoft.com/en-us/library/edzehd2t(v=vs.100).aspx
		private object J_SocketStatusChangeEventHandler_Lock = new object();

		private event J_SocketStatusChangeEventHandler _SocketStatusChange;
		public event J_SocketStatusChangeEventHandler SocketStatusChange
		{
			add { lock (this.J_SocketStatusChangeEventHandler_Lock) { _SocketStatusChange += value; } }
			remove { lock (this.J_SocketStatusChangeEventHandler_Lock) { _SocketStatusChange -= value; } }
		}

		public abstract void ConnectTo(String host, int port, int bufferSize);
		public abstract void ConnectTo(String host, int port);
		public abstract void Disconnect();

		/// <summary>
		/// Handlers run on the raising thread while the lock is held, so a subscribe or unsubscribe
		/// from another thread waits until they finish. An exception from a handler propagates to
		/// whoever raised the event.
		/// </summary>
		protected void Raise_SocketStatusChange(J_Socket j_Socket, J_SocketStatus status)
		{
			lock (this.J_SocketStatusChangeEventHandler_Lock) {
				if (null != _SocketStatusChange) {
					_SocketStatusChange(j_Socket, status);
				}
			}
		}
		#endregion

		#region RX
		public delegate void J_SocketRXEventHandler(J_Socket j_Socket, byte[] theData);
		// used to lock the event as we need to modify it via Raise_RX
		// https://msdn.microsoft.com/en-us/library/edzehd2t(v=vs.100).aspx
		private object J_SocketRXEventHandler_Lock = new object();
		private event J_SocketRXEventHandler _DataRX;
		public event J_SocketRXEventHandler DataRX
		{
			add { lock (this.J_SocketRXEventHandler_Lock) { _DataRX += value; } }
			remove { lock (this.J_SocketRXEventHandler_Lock) { _DataRX -= value; } }
		}

		/// <summary>
		/// The byte array goes to handlers as is; the subclasses pass a freshly copied array for
		/// each read.
		/// </summary>
		protected void Raise_RX(J_Socket j_Socket, byte[] theData)
		{
			lock (this.J_SocketRXEventHandler_Lock) {
				if (null != _DataRX) {
					_DataRX(j_Socket, theData);
				}
			}
		}
		#endregion
		#region TX
		/// <summary>
		/// Carries a byte count; the subclasses pass 0 when a send fails.
		/// </summary>
		public delegate void J_SocketTXEventHandler(J_Socket j_Socket, int numOfBytes);
		// used to lock the event as we need to modify it via Raise_TX
		// https://msdn.microsoft.com/en-us/library/edzehd2t(v=vs.100).aspx
		private object J_SocketTXEventHandler_Lock = new object();
		private event J_SocketTXEventHandler _DataTX;
		public event J_SocketTXEventHandler DataTX
		{
			add { lock (this.J_SocketTXEventHandler_Lock) { _DataTX += value; } }
			remove { lock (this.J_SocketTXEventHandler_Lock) { _DataTX -= value; } }
		}
		protected void Raise_TX(J_Socket j_Socket, int numOfBytes)
		{
			lock (this.J_SocketTXEventHandler_Lock) {
				if (null != _DataTX) {
					_DataTX(j_Socket, numOfBytes);
				}
			}
		}
		#endregion
		#endregion

		public abstract void SendData(byte[] theData);
		public abstract void SendDataASync(byte[] theData);
	}
}
