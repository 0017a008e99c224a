using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExceptionHandler;

/// <summary>
/// Thread dispatching for new client connections.
/// </summary>
internal sealed class ConnectionHandler {
	#region "Fields"

	private const int MAX_BUF_SIZE = 16384;

	ServerForm serverForm;
	ProviderSession session;
	Stream stream;
	Socket socket;
	byte[] buf;
	int start;
	int bytesAvailable;
	int scanStart;

	ConnectionHandler.ReadState _state = ConnectionHandler.ReadState.COMMANDWAITING;

	private static readonly string[] hostNames = new string[] { StringLookup.nk(-283196467), StringLookup.nk(-283196446), StringLookup.nk(-283196422) };
	#endregion

	/// <summary>
	/// Constructor - creates a new connection handler
	/// </summary>
	/// <param name="clientSocket">The accepted connection.</param>
	/// <param name="form">The main window.</param>
	public ConnectionHandler(Socket clientSocket, ServerForm form) {
		serverForm = form;
		socket = clientSocket;
		buf = new byte[MAX_BUF_SIZE];

		// The socket belongs to the NetworkStream, and closing the wrapper closes the stream and
		// therefore the socket.
		MonitoredStream surroundingStream = new MonitoredStream(new NetworkStream(socket, true), false);
		// Every byte written to the client is reported to the form's total statistics.
		surroundingStream.AddBytesWrittenHandler(new MonitoredStream.BytesWrittenHandler(serverForm.TotalStats.AddBytesSent));

		stream = surroundingStream;

		// Connecting to the provider happens on a pool thread, so the accepting thread does not
		// block.
		ThreadPool.QueueUserWorkItem(new WaitCallback(Run), null);
	}

	/// <summary>
	/// Sends the given lines to the client, followed by CRLF when missing.
	/// </summary>
	/// <param name="lines">The text to send.</param>
	public void SendLines(string[] lines) {
		string text;
		// Multiple parts are joined with no separator. A single part is sent as it is, and an
		// empty array throws.
		if (lines.Length > 1) {
			StringBuilder builder = new StringBuilder();
			foreach (string line in lines) {
				builder.Append(line);
			}
			text = builder.ToString();
		} else {
			text = lines[0];
		}

		SendBytes(NetworkConstants.Ascii.GetBytes(text));
		if (!text.EndsWith(NetworkConstants.Ascii.GetString(NetworkConstants.CrLf))) {
			SendBytes(NetworkConstants.CrLf);
		}
	}

	/// <summary>
	/// Sends the given bytes to the client.
	/// </summary>
	/// <param name="data">The bytes to send.</param>
	public void SendBytes(byte[] data) {
		SendBytes(data, data.Length);
	}

	/// <summary>
	/// Sends the first bytes of the given buffer to the client.
	/// </summary>
	/// <param name="data">The bytes to send.</param>
	/// <param name="count">The number of bytes to send.</param>
	public void SendBytes(byte[] data, int count) {
		// Writes and CloseConnection share this lock, so a write never uses a stream in the middle
		// of being closed. After close, sends are dropped silently.
		lock (this) {
			if (stream != null) {
				stream.Write(data, 0, count);
			}
		}
	}

	/// <summary>
	/// Sends the message of an exception to the client.
	/// </summary>
	/// <param name="ex">The exception to report.</param>
	public void SendException(Exception ex) {
		if (ex.Message.StartsWith(StringLookup.nk(-283196525))) {
			SendLines(new string[] { ex.Message });
			return;
		}

		SendLines(new string[] { StringLookup.nk(-283196506), ex.Message });
	}

	/// <summary>
	/// Begins accepting commands and communicating with the server. Threaded Method.
	/// </summary>
	/// <param name="stateInfo"><see cref="System.Threading.WaitCallback"/></param>
	private void Run(object stateInfo) {
		Exception ex = null;
		// Tries each host in turn and stops at the first successful session. If all fail, the last
		// error is the one reported.
		foreach (string host in hostNames) {
			try {
				this.session = new ProviderSession(this, this.serverForm, host, 563, serverForm.GetThrottle(), null, null);
			} catch (Exception e) {
				ex = e;
				continue;
			}

			break;
		}
		if (this.session == null) {
			SendException(ex);
			CloseConnection();
			return;
		}

		this.scanStart = 0;
		this._state = ConnectionHandler.ReadState.COMMANDWAITING;

		// Start receiving commands from client (async).
		BeginReceive();
	}

	/// <summary>
	/// Waits until the client has data before starting an asynchronous read. Threaded Method.
	/// </summary>
	private void BeginReceive() {
		System.Collections.ArrayList readers = new System.Collections.ArrayList(2);
		readers.Add(this.session.GetSocket());
		readers.Add(this.socket);

		try {
			do {
				// Waits on both the provider session and the client socket. A provider entry
				// listed first means the provider has something to say before the client sends
				// anything.
				Socket.Select(readers, null, null, -1);
			} while (readers.Count <= 0);

			// Readiness on the provider side outside of a command is treated as an error and ends
			// the connection.
			if (readers[0].Equals(this.session.GetSocket())) {
				string errorMessage = this.session.ReadMessage();
				throw new System.IO.IOException(string.Format(ErrorResources.ErrorMessage48(), errorMessage ?? StringLookup.nk(-283191351)));
			}
		} catch (Exception exc) {
			this.serverForm.Log(new string[] { string.Format(ErrorResources.ErrorMessage08(), this.session == null ? StringLookup.nk(-283191351) : this.session.GetNumber().ToString(), exc.Message) });
			CloseConnection();
			return;
		}

		// New data is appended after scanStart, so a partial command already held is kept.
		this.stream.BeginRead(this.buf, this.scanStart, MAX_BUF_SIZE - this.scanStart, new AsyncCallback(ReceiveCallback), null);
	}

	/// <summary>
	/// Handles the data received from the client. ReceiveCallback method.
	/// </summary>
	/// <param name="ar"></param>
	private void ReceiveCallback(IAsyncResult ar) {
		try {
			try {
				int received = this.stream.EndRead(ar);

				if (received <= 0) {
					CloseConnection();
					return;
				}

				// The total count of valid bytes in buf includes data held over from earlier
				// reads.
				this.bytesAvailable = received + this.scanStart;
				do {
					switch (this._state) {
					case ConnectionHandler.ReadState.COMMANDWAITING:
						ProcessCommand();
						break;

					case ConnectionHandler.ReadState.COMMANDRECEIVING:
						ProcessContent();
						break;

					case ConnectionHandler.ReadState.COMMANDPROCESSING:
					default:
						throw new System.InvalidOperationException(string.Format(ErrorResources.ErrorMessage04(), this._state));
					}

					// The buffer has been fully consumed, so scanning restarts at the beginning.
					if (this.start >= MAX_BUF_SIZE) {
						this.start = 0;
						this.scanStart = 0;
					}
				} while (this.start != 0);
			} catch (FileLoadException) {
				// Assembly loading failures are passed up to the general handler instead of being
				// treated as connection I/O errors.
				throw;
			} catch (FileNotFoundException) {
				throw;
			} catch (IOException ioe) {
				this.serverForm.Log(new string[] { string.Format(ErrorResources.ErrorMessage01(), this.session == null ? StringLookup.nk(-283191351) : this.session.GetNumber().ToString(), ioe.Message) });
				CloseConnection();
				return;
			}

			if (this.scanStart < 0)
				throw new ArgumentOutOfRangeException(string.Format(ErrorResources.ErrorMessage05(), this.scanStart));
		} catch (Exception ex) {
			this.serverForm.Log(new string[] { string.Format(ErrorResources.ErrorMessage08(), this.session == null ? StringLookup.nk(-283191351) : this.session.GetNumber().ToString(), ex.Message) });

			// The dialog appears only when the form allows it. The connection is closed in any
			// case.
			if (this.serverForm.GetShowErrorDialogs()) {
				HandledExceptionHandler.ShowDialog(
						ErrorResources.ErrorMessage06(),
						ErrorResources.ErrorMessage07(),
						ErrorResources.ErrorMessage02(),
						ex,
						UnhandledExceptionHandler.SendEmail,
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning,
						HandledExceptionHandler.UserErrorDefaultButton.Button1
					);
			}
			CloseConnection();
			return;
		}

		if (this.scanStart >= MAX_BUF_SIZE)
			this.scanStart = 0;

		BeginReceive();
	}

	/// <summary>
	/// Scans for terminator in defined input.
	/// </summary>
	private void ProcessCommand() {
		int terminatorPos = NetworkConstants.IndexOf(this.buf, NetworkConstants.CrLf, this.start, this.bytesAvailable - this.start);
		// No full line yet: the partial line is moved to the start of buf and waits for more data.
		if (terminatorPos < 0) {
			if (this.start > 0) {
				this.bytesAvailable -= this.start;
				if (this.bytesAvailable > 0)
					System.Array.Copy(this.buf, this.start, this.buf, 0, this.bytesAvailable);

				this.start = 0;
			}

			this.scanStart = this.bytesAvailable;
			return;
		}

		this.scanStart = this.bytesAvailable;

		// Look for the command/content separator
		int separatorPos = NetworkConstants.IndexOf(this.buf, NetworkConstants.Ascii.GetBytes(StringLookup.nk(-283190876)), this.start, terminatorPos - this.start);
		// Separator search is limited to the current line. Without a separator the whole line is
		// taken as the command.
		if (separatorPos < 0 || terminatorPos < separatorPos)
			separatorPos = terminatorPos; //if there is no separator, we make the terminator the limiter, if not so, we use the separator as limiter.

		// Convert the received command to an ASCII command string
		string command = NetworkConstants.Ascii.GetString(this.buf, this.start, separatorPos - this.start).ToLower();

		string response = null; // Response to the received command
		this._state = ConnectionHandler.ReadState.COMMANDPROCESSING;
		try {
			response = this.session.SendCommand(NetworkConstants.Ascii.GetString(this.buf, this.start, terminatorPos - this.start), true);
		} catch (IOException ioe) {
			if (command.Equals(StringLookup.nk(-283194766)) == false)
				this.serverForm.Log(new string[] { string.Format(ErrorResources.ErrorMessage09(), this.session.GetNumber().ToString(), command, ioe.Message) });
			throw;
		} catch (Exception exc) {
			this.serverForm.Log(new string[] { string.Format(ErrorResources.ErrorMessage03(), this.session.GetNumber().ToString(), exc.Message) });
			throw;
		}

		// Moves past the CRLF so that the next pass begins at the following command.
		this.start = terminatorPos + NetworkConstants.CrLf.Length;

		if (command == StringLookup.nk(-283196482)) {
			// Only this response switches to receiving content, and the client's following bytes
			// are then piped to the provider until the terminator arrives.
			if (!response.StartsWith(StringLookup.nk(-283196475))) {
				this._state = ConnectionHandler.ReadState.COMMANDWAITING;
			} else {
				this._state = ConnectionHandler.ReadState.COMMANDRECEIVING;
			}
			return;
		}

		this._state = ConnectionHandler.ReadState.COMMANDWAITING;
	}

	/// <summary>
	/// Pipe in binary content from the client.
	/// </summary>
	private void ProcessContent() {
		// Find out how much data we'll send.
		int available = this.bytesAvailable - this.start;

		// Include leftover binary data from header processing.
		int binarySrcPos = this.start;

		// After a wrap, bytes before scanStart were already sent in the previous pass and are
		// skipped.
		if (this.start == 0 && this.scanStart > 0) {
			available -= this.scanStart;
			binarySrcPos = this.scanStart;
		}

		// Keep track if our terminator is inside our buffer.
		int terminatorPos = NetworkConstants.IndexOf(this.buf, NetworkConstants.DotTerminator, this.start, this.bytesAvailable - this.start);
		// Excludes anything that follows the terminator, so only the content through the
		// terminator is passed on.
		if (terminatorPos >= 0)
			available -= this.bytesAvailable - terminatorPos - NetworkConstants.DotTerminator.Length;

		// Write binary data.
		this.session.Write(this.buf, binarySrcPos, available);

		// If we've found our terminator, then send over the ending string.
		if (terminatorPos >= 0) {
			string endMessage = this.session.ReadPostReply(true);
			SendBytes(NetworkConstants.Ascii.GetBytes(endMessage));

			this.scanStart = this.bytesAvailable;
			// Processing resumes just after the terminator, where any pipelined command waits.
			this.start = terminatorPos + NetworkConstants.DotTerminator.Length;
			this._state = ConnectionHandler.ReadState.COMMANDWAITING;
			return;
		}

		// Keep the last bytes in case the terminator spans two reads.
		int reserved = NetworkConstants.DotTerminator.Length - 1;
		// Already-sent bytes are discarded, but the last few are kept so a terminator split across
		// two reads can still be found.
		if (reserved < this.bytesAvailable) {
			System.Array.Copy(this.buf, this.bytesAvailable - reserved, this.buf, 0, reserved);
			this.bytesAvailable = reserved;
		}

		this.scanStart = this.bytesAvailable;
		this.start = 0;
	}

	/// <summary>
	/// Dispose this connection - shutdown all underlying threads
	/// </summary>
	private void CloseConnection() {
		lock (this) {
			if (stream != null) {
				// The stream is nulled under the lock, which makes repeated calls harmless. The
				// socket close is best-effort.
				stream.Close();
				stream.Dispose();
				stream = null;

				if (socket != null) {
					try {
						socket.Close();
					} catch {
					} finally {
						socket = null;
					}
				}
			}

			// Runs on every call, even when the stream was already closed.
			serverForm.AddConnections(-1);
			if (this.session != null) {
				this.session.Close();
				this.session = null;
			}
		}
	}

	/// <summary>
	/// State value for the class.
	/// </summary>
	private enum ReadState {
		/// <summary>
		/// Represented by value 0.
		/// </summary>
		COMMANDWAITING = 0,

		/// <summary>
		/// Represented by value 1.
		/// </summary>
		COMMANDPROCESSING,

		/// <summary>
		/// Represented by value 2.
		/// </summary>
		COMMANDRECEIVING,
	}
}
