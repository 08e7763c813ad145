/*
 * Implements a WebSocket client on top of J_TCPClient. ConnectTo with a path allocates two receive
 * buffers and subscribes pre-negotiation handlers. Once TCP connects, these send an HTTP upgrade
 * request, collect the reply up to its blank line, and on a 101 status switch to the framed
 * handlers and raise CONNECTED. After that, received bytes build up in RXBuffer, and
 * AddDataToSecondBuffer peels off complete frames, joins fragments in secondaryBuffer, answers
 * pings, and raises OnPong or DataRX. Outgoing data is wrapped as one masked text frame, and the
 * overloads without a path throw.
 */
using System;
using System.Text;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;


using J_Debug;

namespace J_Networking
{
    public class J_WebSocket : J_Socket
    {
        public const string DebugSystem = "J_WebSocket";
        private J_Debugger.J_DebugSystem myDebugger = J_Debugger.CreateSubSystem(DebugSystem);

        private J_TCPClient tcpClient = null;
        /// <summary>
        /// Request path used in the upgrade GET line; set by the ConnectTo overloads that take a
        /// path.
        /// </summary>
        private string Path = "";

        /// <summary>
        /// RXBuffer holds raw bytes not yet parsed into frames, and posInBuffer counts them.
        /// secondaryBuffer and posInSecondaryBuffer hold the unmasked payload of fragments still
        /// waiting for a final frame. Both arrays take the ConnectTo buffer size.
        /// </summary>
        private byte[] RXBuffer = null;
        private byte[] secondaryBuffer = null;
        private int posInBuffer = 0;
        private int posInSecondaryBuffer = 0;

        public delegate void J_WebSocketOnPongEventHandler(J_Socket j_Socket);
        private object J_WebSocketOnPongEventHandler_Lock = new object();
        private event J_WebSocketOnPongEventHandler _OnPong;
        public event J_WebSocketOnPongEventHandler OnPong
        {
            add { lock (this.J_WebSocketOnPongEventHandler_Lock) { _OnPong += value; } }
            remove { lock (this.J_WebSocketOnPongEventHandler_Lock) { _OnPong -= value; } }
        }
        public bool IsConnected
        {
            get
            {
                if (null != tcpClient) return tcpClient.IsConnected;
                else return false;
            }
        }

        public int Port
        {
            get
            {
                if (null != tcpClient) return tcpClient.Port;
                else return 0;
            }
        }
        public String RemoteAddress
        {
            get
            {
                if (null != tcpClient) return tcpClient.RemoteAddress;
                else return "0.0.0.0";
            }
        }
        public String LocalAddress
        {
            get
            {
                if (null != tcpClient) return tcpClient.LocalAddress;
                else return "0.0.0.0";
            }
        }

        /// <summary>
        /// Builds up the upgrade reply as ASCII text across reads until the blank line ending the
        /// headers arrives.
        /// </summary>
        string pre_negotiated_buffer = "";
        /// <summary>
        /// Only CONNECTED triggers the upgrade request; any other TCP status is passed straight
        /// through. Subscribers therefore see CONNECTED only once the 101 reply has been accepted.
        /// </summary>
        private void pre_negotiated_ConnectionChange(J_Socket j_Socket, J_SocketStatus clientSocketStatus) {
            myDebugger.PrintLine("ConnectionChange: " + clientSocketStatus);
            if (J_SocketStatus.CONNECTED == clientSocketStatus) {
                String toSend = "GET " + Path + " HTTP/1.1\r\n";
                toSend += "Host: " + this.RemoteAddress + ":" + this.Port + "\r\n";
                toSend += "Upgrade: websocket\r\n";
                toSend += "Connection: Upgrade\r\n";

                // The key is 16 random bytes in Base64, which gives a 24-character header value.
                byte[] rndBytes = new byte[16];
                Random r = new Random();
                for (int i = 0; i < 16; i++) {
                    rndBytes[i] = (byte)r.Next(0, 256);
                }
                toSend += "Sec-WebSocket-Key: " + Convert.ToBase64String(rndBytes) + "\r\n";
                toSend += "Origin: http://example.com\r\n";
                toSend += "Sec-WebSocket-Version: 13\r\n";
                toSend += "\r\n";
                
                myDebugger.PrintLine("Upgrade Request: \r\n" + toSend);
                // Sent synchronously; its DataTX goes to pre_negotiated_TX, which only logs it.
                tcpClient.SendData(Encoding.ASCII.GetBytes(toSend));
            } else {
                Raise_SocketStatusChange(this, clientSocketStatus);
            }
        }
        private void pre_negotiated_RX(J_Socket j_Socket, byte[] theData) {
            pre_negotiated_buffer += Encoding.ASCII.GetString(theData, 0, theData.Length);
            // Nothing happens until the whole header block is present, so a reply split across
            // several reads is collected first.
            if (pre_negotiated_buffer.Contains("\r\n\r\n")) {
                myDebugger.PrintLine("Upgrade Response: \r\n" + pre_negotiated_buffer);
                // The status line must start the buffer. Any other reply, such as a 400 or a 200,
                // raises DISCONNECTED while the TCP connection and the pre-negotiation handlers
                // stay in place.
                if (0 == pre_negotiated_buffer.IndexOf("HTTP/1.1 101 Switching Protocols")) {
                    // Handlers are swapped before CONNECTED is raised, so later TCP data goes to
                    // RX as frames instead of being added to the text buffer.
                    tcpClient.SocketStatusChange -= this.pre_negotiated_ConnectionChange;
                    tcpClient.DataRX -= this.pre_negotiated_RX;
                    tcpClient.DataTX -= this.pre_negotiated_TX;

                    tcpClient.SocketStatusChange += this.ConnectionChange;
                    tcpClient.DataRX += this.RX;
                    tcpClient.DataTX += this.TX;

                    Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
                    // frame bytes that came in the same read as the end of the answer
                    int frameStart = pre_negotiated_buffer.IndexOf("\r\n\r\n") + 4 - (pre_negotiated_buffer.Length - theData.Length);
                    // One ASCII char per byte makes string offsets equal byte offsets. Example: a
                    // 60-char buffer where this read added 20 and the blank line starts at 51
                    // gives 51 + 4 - 40 = 15, so bytes 15 to 19 of this read go to RX.
                    if (frameStart < theData.Length) RX(this, theData.Skip(frameStart).ToArray());
                } else {
                    Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
                }
                // Cleared in both outcomes so a later handshake starts from an empty reply.
                pre_negotiated_buffer = "";
            }
        }
        private void pre_negotiated_TX(J_Socket j_Socket, int numberOfBytes) {
            myDebugger.PrintLine("Sent: " + numberOfBytes);
        }

        /// <summary>
        /// After the upgrade, TCP status changes are forwarded unchanged.
        /// </summary>
        private void ConnectionChange(J_Socket j_Socket, J_SocketStatus clientSocketStatus) {
            myDebugger.PrintLine("ConnectionChange: " + clientSocketStatus);
            Raise_SocketStatusChange(this, clientSocketStatus);
        }

		/// <summary>
		/// Appends the read after any leftover partial frame and then parses. If the bytes would
		/// overrun RXBuffer, Array.Copy throws and the connection is dropped instead.
		/// </summary>
		private void RX(J_Socket j_Socket, byte[] theData) {
			myDebugger.PrintLine("Received: " + theData.Length + " bytes");
			try {
				Array.Copy(theData, 0, RXBuffer, posInBuffer, theData.Length);
				posInBuffer += theData.Length;
				AddDataToSecondBuffer();
				myDebugger.PrintLine("Bytes in buffer: " + posInBuffer);
			} catch (Exception ex) {
				myDebugger.PrintLine("Exception doing copy: " + ex);
				tcpClient.Disconnect();
			}
		}
		/// <summary>
		/// The TCP count includes the frame header and mask bytes, not only the payload.
		/// </summary>
		private void TX(J_Socket j_Socket, int numberOfBytes) {
			myDebugger.PrintLine("Sent: " + numberOfBytes + " bytes");
			Raise_TX(this, numberOfBytes);
		}
		/// <summary>
		/// Builds one final masked frame whose first byte is 0x81 (FIN plus the text opcode);
		/// callers that need another opcode overwrite byte 0 afterwards.
		/// </summary>
		private byte[] ToWebSocketPacket(byte[] theData) {
			byte[] dataLength;
			byte[] mask = new Byte[4];

			// Under 126 bytes, the length fits in 7 bits with the mask bit set, so 5 gives 0x85.
			// From 126 to 65535, marker 126 is followed by a big-endian 16-bit length, so 300
			// gives 0xFE 0x01 0x2C. Larger payloads return an empty array.
			if (theData.Length < 126) {
				dataLength = new byte[1];
				dataLength[0] = (byte)(0x80 | theData.Length);
			} else if (theData.Length <= 65535) {
				dataLength = new byte[3];
				dataLength[0] = (0x80 | 126);
				dataLength[1] = (byte)(theData.Length >> 8);
				dataLength[2] = (byte)(theData.Length & 0xFF);
			} else {
				return new byte[0];
			}

			// A fresh four-byte mask for each frame; payload byte i is XORed with mask[i % 4].
			Random r = new Random();
			for (int i = 0; i < 4; i++) {
				mask[i] = (byte)r.Next(0, 256);
			}
			theData = (byte[])theData.Clone();	// mask a copy, so the caller's array stays as it was
			for (int i=0; i !=theData.Length; i+= 1) {
				theData[i] = (byte)(theData[i] ^ mask[(i % 4)]);
			}

			// Layout is the opcode byte, 1 or 3 length bytes, 4 mask bytes, then the masked
			// payload; a 5-byte payload makes an 11-byte frame.
			byte[] buffer = new byte[1 + dataLength.Length + mask.Length + theData.Length];
			buffer[0] = 0x81;

			int pos = 1;
			for (int i = 0; i !=dataLength.Length; i+= 1, pos+= 1) {
				buffer[pos] = dataLength[i];
			}
			for (int i = 0; i !=mask.Length; i+= 1, pos+= 1) {
				buffer[pos] = mask[i];
			}
			for (int i = 0; i !=theData.Length; i+= 1, pos+= 1) {
				buffer[pos] = theData[i];
			}

			return buffer;
		}
		/// <summary>
		/// Parses as many complete frames as RXBuffer holds and loops while bytes remain after a
		/// consumed frame. A frame is consumed only once its header and whole payload are present;
		/// otherwise parsing stops until the next RX. Payload is raised only for final data frames,
		/// with any stored fragments in front.
		/// </summary>
		private void AddDataToSecondBuffer() {
			byte[] fullyParsedData = new byte[0];
			bool maskPresent = false;
			bool haveMoreData = false;
			int dataSize = -1;
			int startDataPos = 0;		// the position in the buffer of the "payload" of the packet
			
			do {
				haveMoreData = false;
				if (0 != posInBuffer) {
					// High nibble 0x0 or 0x8 is accepted (FIN clear or set, no reserved bits). Any
					// other value requests a disconnect, yet parsing still goes on in this pass.
					if (0x00==(RXBuffer[0] >> 4) || 0x08==(RXBuffer[0] >> 4)) {
					} else {
						tcpClient.Disconnect();
					}
					if (posInBuffer >= 2) {
						// A set mask bit means the payload is XOR-masked with the four bytes that
						// end the header.
						if (0x80==(RXBuffer[1] & 0x80)) {
							maskPresent = true;
						}
						// In the 7-bit length, 0 to 125 is the size itself, 126 means a 16-bit
						// length in bytes 2 and 3, and 127 means a 64-bit length in bytes 2 to 9.
						dataSize = (RXBuffer[1] & 0x7F);
						if (dataSize < 126) {
							startDataPos = 2;
						} else if(126==dataSize) {
							if(posInBuffer >= 4) {
								// Big-endian: bytes 0x01 0x2C give 300.
								dataSize = RXBuffer[2] << 8;
								dataSize += RXBuffer[3];
								startDataPos = 4;
							}
						} else if (127==dataSize) {
							if(posInBuffer >= 10) {
								long frameSize = 0;
								for (int n = 2; n < 10; n++) {
									frameSize = (frameSize << 8) | RXBuffer[n];
								}
								// A frame bigger than RXBuffer could never be held whole, so the
								// connection is dropped and the buffered bytes are discarded.
								if (frameSize < 0 || frameSize > RXBuffer.Length) {
									myDebugger.PrintLine("Frame length " + frameSize + " exceeds buffer of " + RXBuffer.Length + " bytes");
									tcpClient.Disconnect();
									posInBuffer = 0;
									return;
								}
								dataSize = (int)frameSize;
								startDataPos = 10;
							}
						}
					}
					if (maskPresent) {
						startDataPos += 4;
					}
					if (-1 != dataSize) {
						// A frame whose header plus payload exceed RXBuffer can never complete, so
						// it is handled like the oversized 64-bit case.
						if (dataSize < 0 || (dataSize + startDataPos) > RXBuffer.Length) {
							myDebugger.PrintLine("Frame length " + dataSize + " exceeds buffer of " + RXBuffer.Length + " bytes");
							tcpClient.Disconnect();
							posInBuffer = 0;
							return;
						}
						// Example: a 2-byte header, no mask and a 5-byte payload need posInBuffer
						// of at least 7 before anything is consumed.
						if (posInBuffer >=(dataSize + startDataPos)) {
							byte[] mask = new byte[4];
							if (maskPresent) {
								mask[0] = RXBuffer[startDataPos - 4];
								mask[1] = RXBuffer[startDataPos - 3];
								mask[2] = RXBuffer[startDataPos - 2];
								mask[3] = RXBuffer[startDataPos - 1];
							}
							// The low nibble is the opcode: 0 to 2 carry data, 8 closes, 9 is a
							// ping and 0xA is a pong. A frame with any other opcode is still
							// removed from the buffer below, with nothing raised.
							switch (RXBuffer[0] & 0x0F) {
								case 0x00:
								case 0x01:
								case 0x02:
									long j = 0;
									// A value above 127 means the FIN bit is set, so stored
									// fragments come first and this payload is unmasked after
									// them; 3 stored bytes plus a 4-byte frame give a 7-byte
									// message. Otherwise the payload is appended to
									// secondaryBuffer, and bytes that do not fit are dropped.
									if (RXBuffer[0] > 127) {
										fullyParsedData = new byte[posInSecondaryBuffer + dataSize];
										if (0 != posInSecondaryBuffer) {
											for (j = 0; j !=posInSecondaryBuffer; j+= 1) {
												fullyParsedData[j] = secondaryBuffer[j];
											}
										}
										for (long i=startDataPos, k=j, b=0; i<(dataSize + startDataPos); i+= 1, k+=1, b+= 1) {
											fullyParsedData[k] = RXBuffer[i];
											if (maskPresent) fullyParsedData[k] = (byte)(fullyParsedData[k] ^ mask[(b % 4)]);
										}
										if (0 != posInSecondaryBuffer) posInSecondaryBuffer = 0;
									} else {
										for (long i=startDataPos, b=0; i<(dataSize + startDataPos) && posInSecondaryBuffer < secondaryBuffer.Length; i+= 1, posInSecondaryBuffer+= 1, b+=1) {
											secondaryBuffer[posInSecondaryBuffer] = RXBuffer[i];
											if (maskPresent) secondaryBuffer[posInSecondaryBuffer] = (byte)(secondaryBuffer[posInSecondaryBuffer] ^ mask[(b % 4)]);
										}
									}
									break;
								case 0x08:
									tcpClient.Disconnect();
									fullyParsedData = new byte[0];
									break;
								case 0x9:
									// fullyParsedData is always empty here, so the reply is an
									// empty frame whose byte 0 is rewritten to 0x8A, the pong
									// opcode.
									byte[] buffer = ToWebSocketPacket(fullyParsedData);
									buffer[0] = 0x8A;
									tcpClient.SendDataASync(buffer);
									fullyParsedData = new byte[0];
									break;
								case 0xA:
									// Takes the same lock as subscription so the handler list
									// cannot change during the call.
									lock (this.J_WebSocketOnPongEventHandler_Lock) {
										if (null != _OnPong) {
											_OnPong(this);
										}
									}
									fullyParsedData = new byte[0];
									break;
							}
							// Moves leftover bytes to the front: consuming 7 of 10 moves 3 bytes
							// to index 0, sets posInBuffer to 3 and triggers another pass.
							int ourPos = dataSize + startDataPos;
							Array.Copy(RXBuffer,(ourPos), RXBuffer,0, (posInBuffer-ourPos));
							posInBuffer -= ourPos;
							if (0 != posInBuffer) haveMoreData = true;
						}
					}
				}
				// Control frames and non-final fragments leave this empty, so DataRX fires only
				// for complete messages.
				if (0 != fullyParsedData.Length) {
					Raise_RX(this, fullyParsedData);
				}
				fullyParsedData = new byte[0];
			} while(haveMoreData);
		}
        #region Connection Methods
        public void ConnectTo(string host, int port, int bufferSize, string path) {
            this.Path = path;
			myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			// Fresh buffers and zeroed counters on each connect, so no bytes from an earlier
			// connection are parsed.
			RXBuffer = new byte[bufferSize];
			secondaryBuffer = new byte[bufferSize];
			posInSecondaryBuffer = posInBuffer = 0;
			tcpClient = new J_TCPClient();
			// TCP events go to the pre-negotiation handlers first; pre_negotiated_RX swaps them
			// once the upgrade succeeds.
			tcpClient.SocketStatusChange += this.pre_negotiated_ConnectionChange;
			tcpClient.DataRX += this.pre_negotiated_RX;
			tcpClient.DataTX += this.pre_negotiated_TX;
			tcpClient.ConnectTo(host, port, bufferSize);
		}
		public void ConnectTo(string host, int port, string path) {
            this.ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
		}
		
		/// <summary>
		/// The upgrade request needs a path, so callers must use the overloads that take one.
		/// </summary>
		public override void ConnectTo(string host, int port) {
		    throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
		}

        public override void ConnectTo(string host, int port, int bufferSize) {
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }

        /// <summary>
        /// Only the TCP link is closed and no close frame is sent. The resulting DISCONNECTED is
        /// forwarded by whichever status handler is subscribed at the time.
        /// </summary>
        public override void Disconnect()
        {
            myDebugger.PrintLine("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
			tcpClient.Disconnect();
        }
		#endregion

		/// <summary>
		/// Logs the payload as ASCII, then sends it as one masked text frame. Payloads over 65535
		/// bytes become an empty array before sending.
		/// </summary>
		public override void SendData(byte[] theData) {
			myDebugger.PrintLine("To Send:" + Encoding.ASCII.GetString(theData, 0, theData.Length));
            tcpClient.SendData(ToWebSocketPacket(theData));
        }
        public override void SendDataASync(byte[] theData)
        {
            tcpClient.SendDataASync(ToWebSocketPacket(theData));
        }
		/// <summary>
		/// The frame is built as text with a 4-byte payload, then byte 0 is set to 0x89 (FIN plus
		/// the ping opcode).
		/// </summary>
		public void SendPing() {
			byte[] buffer = ToWebSocketPacket(Encoding.ASCII.GetBytes("PING"));
			buffer[0] = 0x89;
			tcpClient.SendDataASync(buffer);
		}
        public override string ToString()
        {
            if (this.IsConnected) {
                return this.LocalAddress + " is connected to " + this.RemoteAddress + ":" + this.Port;
            } else {
                return "Not Connected";
            }
        }
    }
}
