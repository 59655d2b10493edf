using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace MeldaRel.Networking
{
	public enum FileTransferDirection
	{
		Upload,
		Download
	}

	public enum FileTransferStatus
	{
		NotStarted,
		Transfering,
		Paused,
		Completed,
		Cancelled
	}

	/// <summary>
	/// A file put into a shared dictionary. Its content travels inside the value, so every
	/// dictionary that holds the entry can save the file. The uploader's copy is an Upload, which
	/// is Completed once its content has gone out; a copy received from elsewhere is a Download,
	/// which SaveAs writes to a file.
	/// </summary>
	/// <remarks>Events are raised on the thread (synchronization context) that made the call:
	/// new FileTransfer for the upload, SaveAs for a download.</remarks>
	[Serializable]
	public class FileTransfer
	{
		private const int ChunkSize = 1024;

		private readonly Guid id = Guid.NewGuid();
		private readonly string fileName;
		private readonly byte[] content;
		[NonSerialized]
		private FileTransferDirection direction = FileTransferDirection.Upload;
		[NonSerialized]
		private FileTransferStatus status = FileTransferStatus.NotStarted;
		[NonSerialized]
		private long bytesTransferred;
		[NonSerialized]
		private SynchronizationContext context;

		[field: NonSerialized]
		public event EventHandler Progress;
		[field: NonSerialized]
		public event EventHandler StatusChanged;

		public FileTransfer(string path)
		{
			fileName = System.IO.Path.GetFileName(path);
			content = File.ReadAllBytes(path);
			context = SynchronizationContext.Current;
		}

		public Guid Id
		{
			get { return id; }
		}

		public string FileName
		{
			get { return fileName; }
		}

		public long Length
		{
			get { return content.Length; }
		}

		public FileTransferDirection Direction
		{
			get { return direction; }
		}

		public FileTransferStatus Status
		{
			get { return status; }
		}

		public long BytesTransferred
		{
			get { return bytesTransferred; }
		}

		/// <summary>
		/// Writes the content to the file in chunks on a background thread, raising Progress after
		/// each chunk.
		/// </summary>
		public void SaveAs(string file)
		{
			context = SynchronizationContext.Current;
			bytesTransferred = 0;
			SetStatus(FileTransferStatus.Transfering);
			Thread writer = new Thread(delegate() { Write(file); });
			writer.IsBackground = true;
			writer.Start();
		}

		/// <summary>
		/// Holds the writing of a transfer in progress until Resume.
		/// </summary>
		public void Pause()
		{
			lock (this)
			{
				if (status != FileTransferStatus.Transfering)
					return;
				status = FileTransferStatus.Paused;
			}
			Raise(StatusChanged);
		}

		/// <summary>
		/// Goes on writing a paused transfer from where it stopped.
		/// </summary>
		public void Resume()
		{
			lock (this)
			{
				if (status != FileTransferStatus.Paused)
					return;
				status = FileTransferStatus.Transfering;
				Monitor.PulseAll(this);
			}
			Raise(StatusChanged);
		}

		private void Write(string file)
		{
			try
			{
				using (FileStream stream = File.Create(file))
				{
					while (bytesTransferred < content.Length)
					{
						lock (this)
						{
							while (status == FileTransferStatus.Paused)
								Monitor.Wait(this);
						}
						int count = (int)Math.Min(ChunkSize, content.Length - bytesTransferred);
						stream.Write(content, (int)bytesTransferred, count);
						bytesTransferred += count;
						Raise(Progress);
					}
				}
				SetStatus(FileTransferStatus.Completed);
			}
			catch (IOException)
			{
				SetStatus(FileTransferStatus.Cancelled);
			}
			catch (UnauthorizedAccessException)
			{
				SetStatus(FileTransferStatus.Cancelled);
			}
		}

		private void SetStatus(FileTransferStatus value)
		{
			lock (this)
				status = value;
			Raise(StatusChanged);
		}

		private void Raise(EventHandler handler)
		{
			if (handler == null)
				return;
			if (context == null)
				handler(this, EventArgs.Empty);
			else
				context.Send(delegate { handler(this, EventArgs.Empty); }, null);
		}

		/// <summary>
		/// The uploader's copy has sent all its bytes once its content is serialized.
		/// </summary>
		[OnSerialized]
		private void OnSerialized(StreamingContext streamingContext)
		{
			if (direction != FileTransferDirection.Upload || status == FileTransferStatus.Completed)
				return;
			bytesTransferred = content.Length;
			Raise(Progress);
			SetStatus(FileTransferStatus.Completed);
		}

		/// <summary>
		/// A copy received from elsewhere is a download that has not started.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext streamingContext)
		{
			direction = FileTransferDirection.Download;
		}
	}
}
