using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Avalonia.Threading;

namespace SyleLio;

/// <summary>
/// An exchange channel between processes, built on two append only files
/// of length-prefixed messages.
///
/// The first process, the instance holder, owns the channel. It deletes any
/// channel files left over and opens the outgoing file with
/// <c>FileOptions.WriteThrough</c>, so each write is committed to disk
/// before it returns.
///
/// The holder then spawns a background thread, which holds a read only
/// stream on the incoming file, positions it at the last observed offset,
/// and loops, reading each complete message as it becomes available.
/// Messages are queued for the UI thread, which drains the queue with a
/// <see cref="DispatcherTimer"/>.
///
/// A later process that cannot delete the channel files assumes a holder
/// exists and writes a "Show" message to the incoming file instead.
/// </summary>
public class DualFileEndpoint : IDisposable
{
	private readonly string _incomingPath;
	private readonly string _outgoingPath;

	private FileStream? _writer;
	private readonly ConcurrentQueue<byte[]> _incoming = new();
	public event Action<byte[]>? MessageReceived;
	private readonly CancellationTokenSource _cts = new();

	public DualFileEndpoint(string incomingFile, string outgoingFile)
	{
		var basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "melmeto");
		Directory.CreateDirectory(basePath);

		_incomingPath = Path.Combine(basePath, incomingFile);
		_outgoingPath = Path.Combine(basePath, outgoingFile);
	}

	/// <summary>
	/// Tries to become the instance holder by deleting both channel files.
	/// If either can't be deleted, asks the existing holder to show itself
	/// and returns false.
	/// </summary>
	public bool TryInitialize()
	{
		// Deletion is refused while another process holds a file open, as the holder keeps its
		// streams open. On that refusal this process becomes a sender only.
		if (!TryDelete(_incomingPath) || !TryDelete(_outgoingPath))
		{
			// At least one of the channel files could not be deleted. We
			// assume that an instance holder exists, and ask it to show itself
			var incomingWriter = new FileStream(_incomingPath,
				FileMode.Append, FileAccess.Write, FileShare.ReadWrite,
				4096, FileOptions.WriteThrough);
			// The Show message uses the same 4-byte length prefix as every other message, so the
			// holder's reader frames it normally.
			Send("Show", incomingWriter);
			incomingWriter.Dispose();
			return false;
		}

		// Write through mode so data is committed to disk rather than
		// held in memory.
		_writer = new FileStream(_outgoingPath,
			FileMode.Append, FileAccess.Write, FileShare.ReadWrite,
			4096, FileOptions.WriteThrough);

		// A background thread doesn't keep the process alive at exit.
		var readerThread = new Thread(ReaderLoop) { IsBackground = true };
		readerThread.Start();

		// Returning true from DispatchIncoming keeps the timer running until Dispose. Because the
		// timer runs on the UI thread, MessageReceived handlers run there too.
		DispatcherTimer.Run(DispatchIncoming, TimeSpan.FromMilliseconds(10));
		return true;
	}

	public void Dispose()
	{
		_cts.Cancel();
		_writer?.Dispose();
	}

	private bool TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				// On Linux a file held open can still be deleted, so it is first opened without
				// sharing: that fails on every platform while another process holds it open.
				using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
				File.Delete(path);
			}
			return true;
		}
		catch
		{
			return false; // file is locked or protected
		}
	}

	private bool DispatchIncoming()
	{
		while (_incoming.TryDequeue(out byte[]? message))
			MessageReceived?.Invoke(message);

		return !_cts.IsCancellationRequested;
	}

	private void Send(byte[] payload, FileStream writer)
	{
		try
		{
			// The prefix is written in the machine's byte order. ReaderLoop decodes it with
			// BitConverter on the same machine. For example, a 4-byte payload is written as 8
			// bytes.
			byte[] header = BitConverter.GetBytes(payload.Length);
			writer.Write(header, 0, 4);
			writer.Write(payload, 0, payload.Length);
			// With WriteThrough the flush commits the message before Send returns.
			writer.Flush();
		}
		catch (Exception ex)
		{
			// Write failures are logged to the console.
			Console.WriteLine($"Send error: {ex}");
		}
	}

	void Send(string text, FileStream writer) => Send(Encoding.UTF8.GetBytes(text), writer);

	// Writes a length-prefixed message to the outgoing file. Does nothing
	// unless this process is the instance holder.
	public void Send(byte[] payload)
	{
		if (_writer == null)
			return;

		Send(payload, _writer);
	}

	// Sends the text as UTF-8.
	public void Send(string text) => Send(Encoding.UTF8.GetBytes(text));

	private void ReaderLoop()
	{
		// Starts at 0 because the holder deleted the incoming file in TryInitialize.
		long offset = 0;
		FileStream? reader = null;

		while (!_cts.IsCancellationRequested)
		{
			try
			{
				reader ??= new FileStream(
					_incomingPath,
					FileMode.OpenOrCreate,
					FileAccess.Read,
					FileShare.ReadWrite);

				// The file stays open between polls, so a later process can't delete it, and each
				// poll resumes after the last complete message.
				// A partly written message is read again from its header on the next poll.
				reader.Seek(offset, SeekOrigin.Begin);
				var header = new byte[4];

				while (!_cts.IsCancellationRequested)
				{
					if (!ReadExact(reader, header, 4))
						break; // incomplete, wait for more

					int messageLength = BitConverter.ToInt32(header, 0);

					// A zero or negative length skips only the 4 header bytes.
					if (messageLength <= 0)
					{
						offset += 4;
						continue;
					}

					var msgBuffer = new byte[messageLength];
					if (!ReadExact(reader, msgBuffer, messageLength))
						break;

					_incoming.Enqueue(msgBuffer);
					offset += 4 + messageLength;
				}

				Thread.Sleep(10); // EOF reached; poll again shortly
			}
			catch (Exception ex)
			{
				// Read failures are logged to the console.
				Console.WriteLine($"Reader error: {ex}");
				reader?.Dispose();
				reader = null;
				Thread.Sleep(50);
			}
		}
		reader?.Dispose();
	}

	// Helper to ensure we always read exactly the expected count
	private bool ReadExact(FileStream fs, byte[] buffer, int count)
	{
		int totalRead = 0;
		while (totalRead < count)
		{
			int read = fs.Read(buffer, totalRead, count - totalRead);
			// False leaves offset unchanged, so the partial read is retried from the same
			// position.
			if (read <= 0) return false; // EOF or failure
			totalRead += read;
		}
		return true;
	}
}
