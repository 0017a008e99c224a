/*
 * Checks the stream and throttle rules that sessions rest on, each test building its objects on
 * in-memory streams with no window or network. `Compressed` builds input shaped like a compressed
 * reply: a deflated block with plain bytes after it. The inflater tests then check the order
 * `RelayCompressed` uses: read until the block is finished, then take the leftover input once. The
 * throttle test checks timing bounds, and the `MonitoredStream` tests check handler reports,
 * closing and the path of a failure from a read handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Xunit;

/// <summary>
/// The rules that sessions rest on: inflating, the speed limit and counting bytes.
/// </summary>
public class RuleTests {
	private static byte[] Compressed(string text, string after) {
		MemoryStream data = new MemoryStream();
		DeflaterOutputStream deflater = new DeflaterOutputStream(data);
		// Closing the deflater ends the block, and without this it would also close `data`, so the
		// trailing bytes could not be written.
		deflater.IsStreamOwner = false;
		byte[] plain = Encoding.ASCII.GetBytes(text);
		deflater.Write(plain, 0, plain.Length);
		deflater.Close();
		// The plain tail after the block stands for the dot line that follows a compressed body.
		byte[] rest = Encoding.ASCII.GetBytes(after);
		data.Write(rest, 0, rest.Length);
		return data.ToArray();
	}

	[Fact]
	public void InflaterGivesBackBytesAfterBlockOnce() {
		InflaterStream inflater = new InflaterStream(new MemoryStream(Compressed("1\tline\r\n", ".\r\n")));
		byte[] buffer = new byte[100];
		Assert.Equal("1\tline\r\n", Encoding.ASCII.GetString(buffer, 0, inflater.Read(buffer, 0, buffer.Length)));
		Assert.True(inflater.IsInflaterFinished());
		// Once the block is finished, `Read` yields nothing more, so leftover bytes are reachable
		// only through `CopyRemainingInput`.
		Assert.Equal(0, inflater.Read(buffer, 0, buffer.Length));
		Assert.Equal(".\r\n", Encoding.ASCII.GetString(buffer, 0, inflater.CopyRemainingInput(buffer, 0, buffer.Length)));
		// The leftover input is handed over only once; a second call gets zero bytes.
		Assert.Equal(0, inflater.CopyRemainingInput(buffer, 0, buffer.Length));
	}

	private static InflaterStream CutShort() {
		byte[] block = Compressed("1\tline\r\n", string.Empty);
		// Dropping the last four bytes leaves a block that never finishes, and reading it must
		// fail instead of returning short data.
		return new InflaterStream(new MemoryStream(block, 0, block.Length - 4));
	}

	[Fact]
	public void InflaterThrowsOnBlockCutShort() {
		Assert.Throws<IOException>(delegate { CutShort().Read(new byte[100], 0, 100); });
	}

	[Fact]
	public void InflaterRefusesWritingAndSeeking() {
		InflaterStream inflater = new InflaterStream(new MemoryStream());
		Assert.Throws<NotSupportedException>(delegate { inflater.Seek(0, SeekOrigin.Begin); });
		Assert.Throws<NotSupportedException>(delegate { inflater.SetLength(0); });
		Assert.Throws<NotSupportedException>(delegate { inflater.Write(new byte[1], 0, 1); });
		Assert.Throws<NotSupportedException>(delegate { inflater.WriteByte(0); });
		Assert.Throws<NotSupportedException>(delegate { inflater.BeginWrite(new byte[1], 0, 1, null, null); });
		Assert.Throws<NotSupportedException>(delegate { inflater.Position = 0; });
	}

	[Fact]
	public void ThrottleKeepsBalanceBetweenZeroAndCapacity() {
		Stopwatch watch = Stopwatch.StartNew();
		// A zero limit must not block, even for a million tokens.
		new Throttle(0L).WaitForTokens(1000000);
		Assert.True(watch.ElapsedMilliseconds < 100);

		// The test expects the balance after 300 ms to lie between 250 and 260 tokens.
		Throttle throttle = new Throttle(4000.0, 1000.0);
		Thread.Sleep(300);
		Assert.True(throttle.HasTokens(250L));
		Assert.False(throttle.HasTokens(260L));

		// Consuming far more than the balance must not leave a debt: 100 ms later at least 100
		// tokens are there again.
		throttle.ConsumeTokens(100000);
		Thread.Sleep(100);
		Assert.True(throttle.HasTokens(100L));
	}

	[Fact]
	public void MonitoredStreamReportsNonEmptyWrites() {
		long reported = 0;
		int calls = 0;
		MonitoredStream stream = new MonitoredStream(new MemoryStream(), false);
		stream.AddBytesWrittenHandler(delegate(long count) { reported += count; calls++; });
		stream.Write(new byte[10], 0, 7);
		// A zero-length write must not reach the handler, so one call and seven bytes are
		// expected.
		stream.Write(new byte[10], 0, 0);
		Assert.Equal(7, reported);
		Assert.Equal(1, calls);
	}

	[Fact]
	public void MonitoredStreamLeavesWrappedStreamOpenWhenAsked() {
		MemoryStream wrapped = new MemoryStream();
		new MonitoredStream(wrapped, true).Close();
		Assert.True(wrapped.CanRead);
		new MonitoredStream(wrapped, false).Close();
		Assert.False(wrapped.CanRead);
	}

	[Fact]
	public void MonitoredStreamThrowsReadFailureFromEndReadOnce() {
		bool fail = true;
		MonitoredStream stream = new MonitoredStream(new MemoryStream(new byte[8]), false);
		// The handler throws only on the first read, so the second read shows that the stream
		// still works after the failure.
		stream.AddBytesReadHandler(delegate(long count) { if (fail) { fail = false; throw new IOException(); } });
		IAsyncResult read = stream.BeginRead(new byte[4], 0, 4, null, null);
		read.AsyncWaitHandle.WaitOne();
		// The handler's exception must come out of `EndRead`, not `BeginRead`.
		Assert.Throws<IOException>(delegate { stream.EndRead(read); });
		// The second read runs in a task, so a hang shows up as a failed five-second wait instead
		// of a stuck run.
		Task<int> next = Task.Factory.StartNew(delegate { return stream.EndRead(stream.BeginRead(new byte[4], 0, 4, null, null)); });
		Assert.True(next.Wait(5000));
		Assert.Equal(4, next.Result);
	}
}
