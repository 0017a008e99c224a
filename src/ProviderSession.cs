using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// One session with the news provider over TLS, relaying replies to the newsreader.
/// </summary>
internal sealed class ProviderSession {
	private const string DotLine = ".\r\n";

	private static int sessionCount;

	private ConnectionHandler handler;
	private TcpClient client;
	private MonitoredStream stream;
	private int number;
	private bool compress;

	/// <summary>
	/// Connects to the provider, passes its greeting to the newsreader and asks for compression.
	/// </summary>
	/// <param name="handler">The newsreader's connection.</param>
	/// <param name="form">The main window.</param>
	/// <param name="host">The provider's host, unless the setting PROVIDER_HOST gives one.</param>
	/// <param name="port">The provider's TLS port.</param>
	/// <param name="throttle">The speed limit for reading from the provider.</param>
	/// <param name="validation">Checks the provider's certificate; null for the default check.</param>
	/// <param name="selection">Chooses a client certificate; null for none.</param>
	public ProviderSession(ConnectionHandler handler, ServerForm form, string host, int port, Throttle throttle, RemoteCertificateValidationCallback validation, LocalCertificateSelectionCallback selection) {
		this.handler = handler;
		this.number = Interlocked.Increment(ref sessionCount);
		string address = Environment.GetEnvironmentVariable("PROVIDER_HOST");
		if (string.IsNullOrEmpty(address)) {
			address = host;
		}

		this.client = new TcpClient(address, port);
		try {
			SslStream tls = new SslStream(this.client.GetStream(), false, validation, selection);
			tls.AuthenticateAsClient(address);
			this.stream = new MonitoredStream(tls, false);
			this.stream.AddBytesReadHandler(new MonitoredStream.BytesReadHandler(throttle.WaitForTokens));

			string greeting = this.ReadStatus();
			if (!greeting.StartsWith("2")) {
				throw new IOException(greeting);
			}
			handler.SendLines(new string[] { greeting });

			this.compress = this.SendCommand("XFEATURE COMPRESS GZIP", false).StartsWith("290");
		} catch {
			this.Close();
			throw;
		}
	}

	/// <summary>
	/// Sends a command to the provider and reads its status line.
	/// </summary>
	/// <param name="line">The command, without its CRLF.</param>
	/// <param name="forward">True to pass the reply, with any body, to the newsreader.</param>
	/// <returns>The status line, without its CRLF.</returns>
	public string SendCommand(string line, bool forward) {
		byte[] command = NetworkConstants.Ascii.GetBytes(line + NetworkConstants.Ascii.GetString(NetworkConstants.CrLf));
		this.Write(command, 0, command.Length);
		this.stream.Flush();

		string status = this.ReadStatus();
		if (!forward) {
			return status;
		}
		this.handler.SendLines(new string[] { status });

		string code = status.Length >= 3 ? status.Substring(0, 3) : status;
		bool hasBody = Array.IndexOf(new string[] { "100", "101", "215", "220", "221", "222", "224", "225", "230", "231", "282" }, code) >= 0
			|| (code == "211" && line.TrimStart().ToUpperInvariant().StartsWith("LISTGROUP"));
		if (!hasBody) {
			return status;
		}

		if (this.compress && status.EndsWith("[COMPRESS=GZIP]")) {
			this.RelayCompressed();
		} else {
			// The status line's CRLF starts the tail, so an empty body is found too.
			this.RelayUntil(NetworkConstants.Ascii.GetString(NetworkConstants.CrLf), NetworkConstants.Ascii.GetString(NetworkConstants.DotTerminator));
		}
		return status;
	}

	/// <summary>
	/// Writes bytes to the provider as they are.
	/// </summary>
	/// <param name="data">The buffer holding the bytes.</param>
	/// <param name="offset">The index of the first byte.</param>
	/// <param name="count">The number of bytes.</param>
	public void Write(byte[] data, int offset, int count) {
		this.stream.Write(data, offset, count);
	}

	/// <summary>
	/// Reads the provider's reply after a posted article.
	/// </summary>
	/// <param name="flush">True to flush what was written first.</param>
	/// <returns>The reply with its CRLF.</returns>
	public string ReadPostReply(bool flush) {
		if (flush) {
			this.stream.Flush();
		}
		return NetworkConstants.Ascii.GetString(this.ReadReplyLine());
	}

	/// <summary>
	/// Gets the socket of the provider connection.
	/// </summary>
	/// <returns>The provider's socket.</returns>
	public Socket GetSocket() {
		return this.client.Client;
	}

	/// <summary>
	/// Reads what the provider sent while no command ran.
	/// </summary>
	/// <returns>The line without its CRLF, or null at the end of the stream.</returns>
	public string ReadMessage() {
		byte[] line = this.ReadLine();
		return line == null ? null : NetworkConstants.Ascii.GetString(line).TrimEnd('\r', '\n');
	}

	/// <summary>
	/// Gets the session's number, for log lines.
	/// </summary>
	/// <returns>The number of this session.</returns>
	public int GetNumber() {
		return this.number;
	}

	/// <summary>
	/// Closes the provider connection; never throws.
	/// </summary>
	public void Close() {
		try {
			if (this.stream != null) {
				this.stream.Close();
			}
			this.client.Close();
		} catch {
		}
	}

	/// <summary>
	/// Inflates a compressed body for the newsreader, then passes on the dot line that follows it.
	/// </summary>
	private void RelayCompressed() {
		InflaterStream inflater = new InflaterStream(this.stream);
		inflater.SetCloseBaseStream(false);
		byte[] buffer = new byte[16384];
		int count;
		while (!inflater.IsInflaterFinished()) {
			count = inflater.Read(buffer, 0, buffer.Length);
			this.handler.SendBytes(buffer, count);
		}

		// What the inflater read past the block is the start of the plain dot line.
		count = inflater.CopyRemainingInput(buffer, 0, buffer.Length);
		this.handler.SendBytes(buffer, count);
		this.RelayUntil(NetworkConstants.Ascii.GetString(buffer, 0, count), DotLine);
	}

	/// <summary>
	/// Passes what the provider sends to the newsreader until it ends with the given text.
	/// </summary>
	/// <param name="tail">The end of what was already passed on.</param>
	/// <param name="end">The text that ends the reply.</param>
	private void RelayUntil(string tail, string end) {
		byte[] buffer = new byte[16384];
		while (!tail.EndsWith(end)) {
			int count = this.stream.Read(buffer, 0, buffer.Length);
			if (count <= 0) {
				throw new EndOfStreamException();
			}
			this.handler.SendBytes(buffer, count);
			tail += NetworkConstants.Ascii.GetString(buffer, Math.Max(0, count - end.Length), Math.Min(count, end.Length));
			tail = tail.Substring(Math.Max(0, tail.Length - end.Length));
		}
	}

	/// <summary>
	/// Reads a status line; the end of the stream is an error.
	/// </summary>
	/// <returns>The line without its CRLF.</returns>
	private string ReadStatus() {
		return NetworkConstants.Ascii.GetString(this.ReadReplyLine()).TrimEnd('\r', '\n');
	}

	/// <summary>
	/// Reads one line of a reply; the end of the stream is an error.
	/// </summary>
	/// <returns>The line with its end.</returns>
	private byte[] ReadReplyLine() {
		byte[] line = this.ReadLine();
		if (line == null) {
			throw new EndOfStreamException();
		}
		return line;
	}

	/// <summary>
	/// Reads one line from the provider.
	/// </summary>
	/// <returns>The line with its end, or null at the end of the stream.</returns>
	private byte[] ReadLine() {
		MemoryStream line = new MemoryStream();
		int value;
		while ((value = this.stream.ReadByte()) >= 0) {
			line.WriteByte((byte)value);
			if (value == '\n') {
				break;
			}
		}
		return line.Length == 0 ? null : line.ToArray();
	}
}
