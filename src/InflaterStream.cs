using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System;
using System.IO;

/// <summary>
/// An input stream that decompresses files.
/// Modified ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream to allow the inflater to be maintained
/// </summary>
public sealed class InflaterStream : Stream {
	/// <summary>
	/// Construct an input stream with a given inflater
	/// </summary>
	/// <param name="baseInputStream">the input stream to process</param>
	public InflaterStream(Stream baseInputStream)
		: this(baseInputStream, new Inflater(false)) {
	}

	/// <summary>
	/// Create an InflaterStream with the specified decompressor
	/// and an input buffer of 16KB.
	/// </summary>
	/// <param name="baseInputStream">
	/// The source of compressed data. 
	/// </param>
	/// <param name="inflater">
	/// The decompressor used to decompress data read from baseInputStream
	/// </param>
	public InflaterStream(Stream baseInputStream, Inflater inflater) {
		if (baseInputStream == null) {
			throw new ArgumentNullException("baseInputStream");
		}

		if (inflater == null) {
			throw new ArgumentNullException("inflater");
		}

		// The inflater is kept as given and is not reset, so its state carries across reads.
		this.baseStream = baseInputStream;
		this.inflater = inflater;
	}

	/// <summary>
	/// Specifies whether the base stream is closed when this stream is closed
	/// </summary>
	/// <returns>True if the base stream is closed, otherwise false</returns>
	public bool GetCloseBaseStream() {
		return isStreamOwner;
	}

	/// <summary>
	/// Specifies whether the base stream is closed when this stream is closed
	/// </summary>
	/// <param name="isStreamOwner">True if the base stream should be closed, otherwise false</param>
	public void SetCloseBaseStream(bool isStreamOwner) {
		this.isStreamOwner = isStreamOwner;
	}

	/// <summary>
	/// Gets a value indicating whether the inflater has reached the end of the compressed data
	/// </summary>
	/// <returns>True if the inflater is finished, otherwise false</returns>
	public bool IsInflaterFinished() {
		return inflater.IsFinished;
	}

	/// <summary>
	/// Gets the number of input bytes the inflater has not yet processed
	/// </summary>
	/// <returns>The number of remaining input bytes</returns>
	public int GetRemainingInput() {
		return inflater.RemainingInput;
	}

	/// <summary>
	/// Copies input bytes the inflater has not processed into the provided buffer
	/// </summary>
	/// <param name="buffer">The array to copy the data into</param>
	/// <param name="offset">The offset indicating where the data should be placed</param>
	/// <param name="count">The maximum number of bytes to copy</param>
	/// <returns>The number of bytes copied</returns>
	public int CopyRemainingInput(byte[] buffer, int offset, int count) {
		// Clamps count to the unread bytes still held. The result can be zero or negative once
		// everything has been copied, and the next check turns that into a return of 0.
		if (inflater.RemainingInput - readCount < count) {
			count = inflater.RemainingInput - readCount;
		}

		if (count <= 0) {
			return 0;
		}

		// The unread input occupies the tail of inputBuffer, ending at len, so it starts at len -
		// RemainingInput; readCount skips bytes an earlier call already copied out. With len 100,
		// RemainingInput 30 and readCount 10, copying starts at index 80.
		Array.Copy(inputBuffer, len - inflater.RemainingInput + readCount, buffer, offset, count);
		// readCount is never reset here, so repeated calls walk forward through the same leftover
		// input rather than copying it twice.
		readCount += count;
		return count;
	}
	#region Stream Overrides

	/// <summary>
	/// Gets a value indicating whether the current stream supports reading
	/// </summary>
	public override bool CanRead {
		get {
			return baseStream.CanRead;
		}
	}

	/// <summary>
	/// Gets a value of false indicating seeking is not supported for this stream.
	/// </summary>
	public override bool CanSeek {
		get {
			return false;
		}
	}

	/// <summary>
	/// Gets a value of false indicating that this stream is not writeable.
	/// </summary>
	public override bool CanWrite {
		get {
			return false;
		}
	}

	/// <summary>
	/// A value representing the length of the stream in bytes.
	/// </summary>
	public override long Length {
		get {
			throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage28(), StringLookup.nk(-283194336)));
		}
	}

	/// <summary>
	/// The current position within the stream.
	/// Throws a NotSupportedException when attempting to set the position
	/// </summary>
	/// <exception cref="NotSupportedException">Attempting to set the position</exception>
	public override long Position {
		get {
			return baseStream.Position;
		}

		set {
			throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage28(), StringLookup.nk(-283194315)));
		}
	}

	/// <summary>
	/// Flushes the baseStream
	/// </summary>
	public override void Flush() {
		baseStream.Flush();
	}

	/// <summary>
	/// Sets the position within the current stream
	/// Always throws a NotSupportedException
	/// </summary>
	/// <param name="offset">The relative offset to seek to.</param>
	/// <param name="origin">The defining where to seek from.</param>
	/// <returns>The new position in the stream.</returns>
	/// <exception cref="NotSupportedException">Any access</exception>
	public override long Seek(long offset, SeekOrigin origin) {
		throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage27(), StringLookup.nk(-283194300)));
	}

	/// <summary>
	/// Set the length of the current stream
	/// Always throws a NotSupportedException
	/// </summary>
	/// <param name="value">The new length value for the stream.</param>
	/// <exception cref="NotSupportedException">Any access</exception>
	public override void SetLength(long value) {
		throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage27(), StringLookup.nk(-283194293)));
	}

	/// <summary>
	/// Writes a sequence of bytes to stream and advances the current position
	/// This method always throws a NotSupportedException
	/// </summary>
	/// <param name="buffer">Thew buffer containing data to write.</param>
	/// <param name="offset">The offset of the first byte to write.</param>
	/// <param name="count">The number of bytes to write.</param>
	/// <exception cref="NotSupportedException">Any access</exception>
	public override void Write(byte[] buffer, int offset, int count) {
		throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage27(), StringLookup.nk(-283194277)));
	}

	/// <summary>
	/// Writes a byte to the current position in the file stream.
	/// This method always throws a NotSupportedException
	/// </summary>
	/// <param name="value">The value to write.</param>
	/// <exception cref="NotSupportedException">Any access</exception>
	public override void WriteByte(byte value) {
		throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage27(), StringLookup.nk(-283194257)));
	}

	/// <summary>
	/// Writes a sequence of bytes to the current stream and advances the current position
	/// This method always throws a NotSupportedException
	/// </summary>
	/// <param name="buffer">The buffer to write data from.</param>
	/// <param name="offset">Offset of the first byte to write.</param>
	/// <param name="count">The maximum number of bytes to write.</param>
	/// <param name="callback">The method to be called when the asynchronous write operation is completed.</param>
	/// <param name="state">A user-provided object that distinguishes this particular asynchronous write request from other requests.</param>
	/// <exception cref="NotSupportedException">Any access</exception>
	public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
		throw new NotSupportedException(string.Format(ErrorResources.ErrorMessage27(), StringLookup.nk(-283194241)));
	}

	/// <summary>
	/// Closes the input stream.  When <see cref="GetCloseBaseStream"></see>
	/// is true the underlying stream is also closed.
	/// </summary>
	public override void Close() {
		// A second Close does nothing, so the base stream is closed at most once.
		if (!isClosed) {
			isClosed = true;

			// isStreamOwner defaults to true, so the base stream is closed unless
			// SetCloseBaseStream(false) was called.
			if (isStreamOwner) {
				baseStream.Close();
			}
		}
	}

	/// <summary>
	/// Reads decompressed data into the provided buffer byte array
	/// </summary>
	/// <param name="buffer">
	/// The array to read and decompress data into
	/// </param>
	/// <param name="offset">
	/// The offset indicating where the data should be placed
	/// </param>
	/// <param name="count">
	/// The number of bytes to decompress
	/// </param>
	/// <returns>The number of bytes read.  Zero signals the end of stream</returns>
	public override int Read(byte[] buffer, int offset, int count) {
		// The stream has no way to supply a preset dictionary, so such data cannot be read.
		if (inflater.IsNeedingDictionary) {
			throw new SharpZipBaseException(ErrorResources.ErrorMessage24());
		}

		int remainingBytes = count;
		int bytesRead = -1;

		while (remainingBytes > 0) {
			if (inflater.IsFinished) {
				break;
			}

			if (inflater.IsNeedingInput) {
				// Reads at most count bytes even when the buffer is larger, so the inflater is
				// never fed much more compressed input than the caller asked to decompress.
				// Whatever it does not consume stays available to CopyRemainingInput.
				len = baseStream.Read(inputBuffer, 0, (count > inputBuffer.Length) ? inputBuffer.Length : count);

				// The source ended while the inflater still wanted input, so the compressed data
				// is truncated.
				if (len == 0) {
					throw new IOException(ErrorResources.ErrorMessage29());
				}

				inflater.SetInput(inputBuffer, 0, len);
			} else if (bytesRead == 0) {
				// Handle case where expected length is not reached so the stream doesn't loop forever
				throw new ZipException(ErrorResources.ErrorMessage25());
			}

			// Inflate may return fewer bytes than asked for; the loop keeps going until the
			// request is filled or the inflater finishes.
			bytesRead = inflater.Inflate(buffer, offset, remainingBytes);
			offset += bytesRead;
			remainingBytes -= bytesRead;
		}

		// Nothing was produced, the inflater finished during this call, and compressed input is
		// still left over. bytesRead is still -1 when it had finished before the call.
		if (count == remainingBytes && bytesRead >= 0 && inflater.IsFinished &&
			inflater.RemainingInput > 0) {
			// This can only happen if the compressed data is actually
			// larger than the original data. This can only happen should
			// someone maliciously craft a zip or if the data has been corrupted
			// in some sneaky way.
			throw new CompressedDataException(ErrorResources.ErrorMessage26());
		}

		// Returns 0 once the inflater is finished, which callers treat as end of stream.
		return count - remainingBytes;
	}
	#endregion

	#region "Fields"

	/// <summary>
	/// Decompressor for this stream.
	/// </summary>
	protected Inflater inflater;

	/// <summary>
	/// The input stream to be inflated.
	/// </summary>
	protected Stream baseStream;

	private int len;

	private int readCount;

	/// <summary>
	/// Input buffer.
	/// </summary>
	private byte[] inputBuffer = new byte[16384];

	/// <summary>
	/// Initial ownership: the base stream is closed along with this stream unless changed.
	/// </summary>
	private bool isStreamOwner = true;

	private bool isClosed = false;

	#endregion
}
