using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share ports 119 and 563 and the one window, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program's window, started once for all tests, talking to the stand-in provider.
/// </summary>
internal static class Tunnel {
	/// <summary>
	/// The window, loaded and listening.
	/// </summary>
	public static readonly ServerForm Form = Start();

	private static ServerForm Start() {
		Environment.SetEnvironmentVariable("PROVIDER_HOST", "localhost");
		ServerForm form = null;
		ManualResetEvent loaded = new ManualResetEvent(false);
		Thread thread = new Thread(delegate() {
			form = new ServerForm();
			form.Load += delegate { loaded.Set(); };
			Application.Run(form);
		});
		thread.IsBackground = true;
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		loaded.WaitOne();
		return form;
	}

	/// <summary>
	/// Runs code on the window's thread.
	/// </summary>
	public static T OnWindow<T>(Func<T> code) {
		return (T)Form.Invoke(code);
	}

	/// <summary>
	/// Waits up to five seconds for a condition.
	/// </summary>
	public static bool WaitFor(Func<bool> condition) {
		Stopwatch watch = Stopwatch.StartNew();
		while (!condition()) {
			if (watch.ElapsedMilliseconds > 5000) {
				return false;
			}
			Thread.Sleep(20);
		}
		return true;
	}
}

/// <summary>
/// A plain NNTP client: a newsreader on the program's port, or straight to the provider.
/// </summary>
internal sealed class Newsreader : IDisposable {
	private static readonly Encoding Bytes = Encoding.GetEncoding("iso-8859-1");

	private TcpClient client;
	private Stream stream;

	/// <summary>
	/// Connects as a newsreader to the program.
	/// </summary>
	public Newsreader()
		: this(new TcpClient("127.0.0.1", 119), null) {
		this.client.NoDelay = true;
		this.stream = this.client.GetStream();
	}

	private Newsreader(TcpClient client, Stream stream) {
		this.client = client;
		this.client.ReceiveTimeout = 10000;
		this.stream = stream;
	}

	/// <summary>
	/// Connects straight to the stand-in provider, as the program does.
	/// </summary>
	public static Newsreader Provider() {
		TcpClient client = new TcpClient("localhost", 563);
		SslStream tls = new SslStream(client.GetStream());
		tls.AuthenticateAsClient("localhost");
		return new Newsreader(client, tls);
	}

	/// <summary>
	/// Sends text as it is.
	/// </summary>
	public void Send(string text) {
		byte[] data = Bytes.GetBytes(text);
		this.stream.Write(data, 0, data.Length);
	}

	/// <summary>
	/// Reads a line with its CRLF, or null once the connection is closed.
	/// </summary>
	public string ReadLine() {
		StringBuilder line = new StringBuilder();
		int value;
		while (!line.ToString().EndsWith("\n") && (value = this.stream.ReadByte()) >= 0) {
			line.Append((char)value);
		}
		return line.Length == 0 ? null : line.ToString();
	}

	/// <summary>
	/// Sends a command and reads the reply, with its body up to the dot line when it has one.
	/// </summary>
	public string Command(string command, bool multiLine) {
		this.Send(command + "\r\n");
		StringBuilder reply = new StringBuilder(this.ReadLine());
		string line = multiLine ? this.ReadLine() : null;
		while (line != null) {
			reply.Append(line);
			line = line == ".\r\n" ? null : this.ReadLine();
		}
		return reply.ToString();
	}

	/// <summary>
	/// Closes the connection.
	/// </summary>
	public void Dispose() {
		this.client.Close();
	}
}
