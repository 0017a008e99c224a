using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// What a newsreader does, through the running window, ConnectionHandler, ProviderSession and the stand-in provider.
/// </summary>
public class SessionTests {
	private readonly ServerForm form = Tunnel.Form;

	[Fact]
	public void WindowCountsNewsreaderWhileConnected() {
		// A connection from an earlier test may still be closing, so the count is awaited first.
		Assert.True(Tunnel.WaitFor(delegate { return this.form.AddConnections(0) == 0; }));
		using (Newsreader reader = new Newsreader()) {
			Assert.StartsWith("200", reader.ReadLine());
			Assert.Equal(1, this.form.AddConnections(0));
		}
		Assert.True(Tunnel.WaitFor(delegate { return this.form.AddConnections(0) == 0; }));
	}

	[Fact]
	public void RelaysRepliesByteForByte() {
		using (Newsreader reader = new Newsreader())
		using (Newsreader provider = Newsreader.Provider()) {
			// The provider's greeting must reach the newsreader unchanged.
			Assert.Equal(provider.ReadLine(), reader.ReadLine());
			Assert.Equal(provider.Command("GROUP local.test", false), reader.Command("GROUP local.test", false));
			foreach (string command in new string[] { "LIST", "ARTICLE 3", "HEAD 1", "BODY 1" }) {
				string reply = provider.Command(command, true);
				// Each reply has a body, so both sides read up to the dot line before comparing.
				Assert.EndsWith("\r\n.\r\n", reply);
				Assert.Equal(reply, reader.Command(command, true));
			}
		}
	}

	[Fact]
	public void ReportsLastErrorWhenNoProviderAnswers() {
		string expected;
		try {
			// Connecting to the unreachable address here gives the socket error message that the
			// test expects the newsreader to receive before the connection closes.
			new TcpClient("127.0.0.2", 563);
			expected = null;
		} catch (SocketException e) {
			expected = e.Message;
		}
		// `PROVIDER_HOST` overrides the host `ProviderSession` connects to, and it is put back to
		// `localhost` afterwards because later tests rely on it.
		Environment.SetEnvironmentVariable("PROVIDER_HOST", "127.0.0.2");
		try {
			using (Newsreader reader = new Newsreader()) {
				Assert.EndsWith(expected + "\r\n", reader.ReadLine());
				Assert.Null(reader.ReadLine());
			}
		} finally {
			Environment.SetEnvironmentVariable("PROVIDER_HOST", "localhost");
		}
		Assert.True(Tunnel.WaitFor(delegate { return this.form.AddConnections(0) == 0; }));
	}

	[Fact]
	public void ClosesAndLogsWhenProviderEndsSession() {
		// `Controls[0]` is the log list because the constructor adds it before the bottom panel.
		ListBox log = (ListBox)Tunnel.OnWindow(delegate { return this.form.Controls[0]; });
		int logged = Tunnel.OnWindow(delegate { return log.Items.Count; });
		using (Newsreader reader = new Newsreader()) {
			reader.ReadLine();
			// After `QUIT` the provider ends the session, and the test expects the connection to
			// close and a log line to be added.
			Assert.StartsWith("205", reader.Command("QUIT", false));
			Assert.Null(reader.ReadLine());
		}
		Assert.True(Tunnel.WaitFor(delegate { return Tunnel.OnWindow(delegate { return log.Items.Count; }) > logged; }));
	}

	[Fact]
	public void AnswersCommandsSplitOrJoinedInWrites() {
		using (Newsreader reader = new Newsreader()) {
			reader.ReadLine();
			// A command split over two writes with a pause between them, and then two commands in
			// one write, must each get one reply, in order.
			reader.Send("GRO");
			Thread.Sleep(200);
			reader.Send("UP local.test\r\n");
			Assert.StartsWith("211 ", reader.ReadLine());
			reader.Send("MODE READER\r\nNOSUCHCOMMAND\r\n");
			Assert.StartsWith("200 ", reader.ReadLine());
			Assert.StartsWith("500 ", reader.ReadLine());
		}
	}

	[Fact]
	public void InflatesCompressedOverviews() {
		using (Newsreader reader = new Newsreader())
		using (Newsreader provider = Newsreader.Provider()) {
			reader.ReadLine();
			provider.ReadLine();
			reader.Command("GROUP local.test", false);
			provider.Command("GROUP local.test", false);
			// Splitting once at the first line feed separates the status line, which keeps its
			// `\r`, from the body. The direct connection never asked for compression, so its body
			// is plain.
			string[] plain = provider.Command("XOVER 1-", true).Split(new char[] { '\n' }, 2);
			string[] relayed = reader.Command("XOVER 1-", true).Split(new char[] { '\n' }, 2);
			Assert.EndsWith("[COMPRESS=GZIP]\r", relayed[0]);
			Assert.Equal(plain[1], relayed[1]);
			Assert.Matches("^1\t.*\r\n2\t.*\r\n3\t.*\r\n\\.\r\n$", relayed[1]);
		}
	}

	[Fact]
	public void HoldsDownloadsToSpeedLimitAndCountsBytesSent() {
		// `Controls[1]` is the bottom panel, and its third control is the speed box. Setting it to
		// 32 makes `SpeedLimitChanged` set both rate and capacity to 32 × 1024 = 32768 bytes per
		// second.
		NumericUpDown limit = (NumericUpDown)Tunnel.OnWindow(delegate { return this.form.Controls[1].Controls[2]; });
		Tunnel.OnWindow(delegate { limit.Value = 32; return 0; });
		try {
			long before = this.form.TotalStats.GetBytesSent();
			long received;
			Stopwatch watch;
			using (Newsreader reader = new Newsreader()) {
				// With ISO-8859-1, each character is one byte, so string lengths add up to the
				// bytes the counter should show.
				received = reader.ReadLine().Length + reader.Command("GROUP local.test", false).Length;
				watch = Stopwatch.StartNew();
				received += reader.Command("ARTICLE 3", true).Length;
				watch.Stop();
				received += reader.Command("QUIT", false).Length;
				Assert.Null(reader.ReadLine());
			}
			Assert.True(watch.Elapsed.TotalSeconds >= 1.5, watch.Elapsed.ToString());
			Assert.Equal(received, this.form.TotalStats.GetBytesSent() - before);
		} finally {
			// Zero means no limit again, so later tests run at full speed.
			Tunnel.OnWindow(delegate { limit.Value = 0; return 0; });
		}
	}
}
