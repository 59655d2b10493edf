using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace MeldaRel.Networking
{
	/// <summary>
	/// The part a shared dictionary plays: a client of the dictionary server at a tcp:// URL, or
	/// the server itself, listening at a server:// URL.
	/// </summary>
	public enum ConnectionType
	{
		Tcp,
		Server
	}

	/// <summary>
	/// Tells why a shared dictionary was disconnected and whether it opens again.
	/// </summary>
	public class DisconnectedEventArgs : EventArgs
	{
		private readonly Exception error;
		private bool retry;

		public DisconnectedEventArgs(Exception error, bool retry)
		{
			this.error = error;
			this.retry = retry;
		}

		/// <summary>
		/// The error that ended the connection, or null when it was closed on request.
		/// </summary>
		public Exception Error
		{
			get { return error; }
		}

		/// <summary>
		/// True when the dictionary opens again after a short pause. It starts true when a
		/// connection failed or was lost, and false after Close.
		/// </summary>
		public bool Retry
		{
			get { return retry; }
			set { retry = value; }
		}
	}

	public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);

	/// <summary>
	/// A dictionary of serializable values under rooted paths, replicated between a dictionary
	/// server and its clients. Every dictionary holds its own copy: a write or removal applies
	/// locally at once and then travels to the others while the dictionary is open.
	/// </summary>
	public class SharedDictionary : Component
	{
		private const int RetryPause = 2000;
		private const byte SetMessage = 1;
		private const byte RemoveMessage = 2;

		private readonly Guid id = Guid.NewGuid();
		private readonly object gate = new object();
		private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
		private readonly List<Connection> clients = new List<Connection>();
		internal readonly List<Subscription> Subscriptions = new List<Subscription>();
		private Connection server;
		private TcpListener listener;
		private string url = String.Empty;
		private ConnectionType connectionType;
		private ISynchronizeInvoke synchronizingObject;
		// open is true from Open until the connection ends; ready once it is Opened.
		private bool open;
		private bool ready;
		// generation changes whenever a connection starts or ends, so that work posted by the
		// threads of an ended connection is dropped.
		private int generation;
		private volatile bool disposed;

		public event EventHandler Connected;
		public event EventHandler Opened;
		public event DisconnectedEventHandler Disconnected;
		public event EventHandler Closed;

		public SharedDictionary()
		{
		}

		public SharedDictionary(IContainer container)
		{
			container.Add(this);
		}

		/// <summary>
		/// tcp://HOST:PORT connects to the dictionary server there; server://HOST:PORT makes this
		/// dictionary the server, listening there.
		/// </summary>
		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		/// <summary>
		/// Identifies this dictionary; it is the Sender of every change that it writes.
		/// </summary>
		public Guid Id
		{
			get { return id; }
		}

		public ConnectionType ConnectionType
		{
			get { return connectionType; }
		}

		/// <summary>
		/// When set, every event and notification is raised on its thread, in order.
		/// </summary>
		public ISynchronizeInvoke SynchronizingObject
		{
			get { return synchronizingObject; }
			set { synchronizingObject = value; }
		}

		internal bool Ready
		{
			get { return ready; }
		}

		public object this[string path]
		{
			get
			{
				lock (gate)
				{
					Entry entry;
					return entries.TryGetValue(Root(path), out entry) ? entry.Value : null;
				}
			}
			set
			{
				Run(delegate
				{
					Entry entry = new Entry(value, null, id);
					Apply(Root(path), entry);
					Forward(null, SetMessage, Root(path), entry, id);
				});
			}
		}

		public void Remove(string path)
		{
			Run(delegate
			{
				Delete(Root(path), id);
				Forward(null, RemoveMessage, Root(path), null, id);
			});
		}

		public void Open()
		{
			Run(delegate
			{
				if (open)
					return;
				open = true;
				int current = ++generation;
				string target = url;
				connectionType = target != null && target.StartsWith("server:", StringComparison.OrdinalIgnoreCase) ? ConnectionType.Server : ConnectionType.Tcp;
				if (Connected != null)
					Connected(this, EventArgs.Empty);
				Start(delegate { Connect(current, target); });
			});
		}

		public void Close()
		{
			Run(delegate
			{
				// A new generation also stops a pending reopen.
				generation++;
				if (!open)
					return;
				Shutdown();
				Disconnect(null);
			});
		}

		/// <summary>
		/// Closes quietly: no events, and no thread left behind.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (gate)
				{
					disposed = true;
					generation++;
					Shutdown();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The entries held now, as Added notifications.
		/// </summary>
		internal List<SubscriptionEventArgs> GetEntries()
		{
			lock (gate)
			{
				List<SubscriptionEventArgs> held = new List<SubscriptionEventArgs>();
				foreach (KeyValuePair<string, Entry> pair in entries)
					held.Add(new SubscriptionEventArgs(SubscriptionNotification.Added, pair.Key, pair.Value.Value, pair.Value.Sender));
				return held;
			}
		}

		private static string Root(string path)
		{
			return path.StartsWith("/") ? path : "/" + path;
		}

		private void Apply(string path, Entry entry)
		{
			bool present = entries.ContainsKey(path);
			entries[path] = entry;
			Notify(present ? SubscriptionNotification.Changed : SubscriptionNotification.Added, path, entry.Value, entry.Sender);
		}

		private void Delete(string path, Guid sender)
		{
			Entry entry;
			if (entries.TryGetValue(path, out entry))
			{
				entries.Remove(path);
				Notify(SubscriptionNotification.Removed, path, entry.Value, sender);
			}
		}

		private void Notify(SubscriptionNotification reason, string path, object value, Guid sender)
		{
			foreach (Subscription subscription in Subscriptions.ToArray())
			{
				if (subscription.Matches(path, value))
					subscription.OnNotified(new SubscriptionEventArgs(reason, path, value, sender));
			}
		}

		/// <summary>
		/// Sends a change to the server, or from the server to every client but the one it came
		/// from. The value is serialized once, and only when someone receives it.
		/// </summary>
		private void Forward(Connection from, byte kind, string path, Entry entry, Guid sender)
		{
			if (!ready)
				return;
			foreach (Connection connection in connectionType == ConnectionType.Server ? clients.ToArray() : new Connection[] { server })
			{
				if (connection != from)
					connection.Send(kind, path, sender, entry == null ? new byte[0] : entry.Data);
			}
		}

		/// <summary>
		/// Runs on a thread of its own: opens the listener or the connection that the URL names,
		/// then accepts clients or reads from the server until the connection ends.
		/// </summary>
		private void Connect(int current, string target)
		{
			try
			{
				Uri uri = new Uri(target);
				if (connectionType == ConnectionType.Server)
				{
					TcpListener started = new TcpListener(Dns.GetHostAddresses(uri.Host)[0], uri.Port);
					started.Start();
					lock (gate)
					{
						if (current != generation)
						{
							started.Stop();
							return;
						}
						listener = started;
					}
					Post(current, delegate { OnOpened(); });
					while (true)
					{
						Connection client = new Connection(started.AcceptTcpClient());
						Post(current, delegate { Accept(current, client); });
					}
				}
				if (uri.Scheme != "tcp")
					throw new NotSupportedException(String.Format("The URL scheme {0}: is not supported; use tcp: or server:.", uri.Scheme));
				Connection connection = new Connection(new TcpClient(uri.Host, uri.Port));
				lock (gate)
				{
					if (current != generation)
					{
						connection.Close();
						return;
					}
					server = connection;
				}
				Post(current, delegate { OnOpened(); });
				Read(current, connection);
			}
			catch (Exception error)
			{
				Post(current, delegate { Lost(error); });
			}
		}

		private void OnOpened()
		{
			ready = true;
			if (Opened != null)
				Opened(this, EventArgs.Empty);
		}

		/// <summary>
		/// The server takes a new client: it sends the client all it holds, then reads from it.
		/// </summary>
		private void Accept(int current, Connection client)
		{
			clients.Add(client);
			foreach (KeyValuePair<string, Entry> pair in entries)
				client.Send(SetMessage, pair.Key, pair.Value.Sender, pair.Value.Data);
			Start(delegate { Read(current, client); });
		}

		private void Read(int current, Connection connection)
		{
			try
			{
				while (true)
				{
					Message message = connection.Receive();
					Post(current, delegate { Receive(connection, message); });
				}
			}
			catch (Exception error)
			{
				if (connection == server)
				{
					Post(current, delegate { Lost(error); });
				}
				else
				{
					// A client that leaves only leaves the server's list.
					Post(current, delegate
					{
						clients.Remove(connection);
						connection.Close();
					});
				}
			}
		}

		private void Receive(Connection from, Message message)
		{
			if (message.Kind == SetMessage)
			{
				Entry entry = new Entry(message.Value, message.Data, message.Sender);
				Apply(message.Path, entry);
				Forward(from, SetMessage, message.Path, entry, message.Sender);
			}
			else
			{
				Delete(message.Path, message.Sender);
				Forward(from, RemoveMessage, message.Path, null, message.Sender);
			}
		}

		private void Lost(Exception error)
		{
			generation++;
			Shutdown();
			Disconnect(error);
		}

		/// <summary>
		/// Raises Disconnected and Closed, and opens again after a pause when Retry is left true.
		/// An error of the URL itself starts with Retry false; so does a Close, which never retries.
		/// </summary>
		private void Disconnect(Exception error)
		{
			// A client's entries go with its connection, so that a reopen starts clean.
			if (connectionType == ConnectionType.Tcp)
			{
				foreach (string path in new List<string>(entries.Keys))
					Delete(path, id);
			}
			DisconnectedEventArgs e = new DisconnectedEventArgs(error, error is SocketException || error is IOException);
			if (Disconnected != null)
				Disconnected(this, e);
			if (disposed)
				return;
			if (Closed != null)
				Closed(this, EventArgs.Empty);
			int current = generation;
			if (error != null && e.Retry)
			{
				Start(delegate
				{
					Thread.Sleep(RetryPause);
					Post(current, Open);
				});
			}
		}

		private void Shutdown()
		{
			open = false;
			ready = false;
			if (listener != null)
				listener.Stop();
			listener = null;
			if (server != null)
				server.Close();
			server = null;
			foreach (Connection client in clients)
				client.Close();
			clients.Clear();
		}

		/// <summary>
		/// Runs the action on the synchronizing object's thread when there is one, else here;
		/// either way one action at a time.
		/// </summary>
		private void Run(Action action)
		{
			ISynchronizeInvoke target = synchronizingObject;
			Action locked = delegate
			{
				lock (gate)
					action();
			};
			if (target != null && target.InvokeRequired)
			{
				try
				{
					target.BeginInvoke(locked, null);
				}
				catch (InvalidOperationException)
				{
					// The synchronizing object's window is gone, and so is the program's use of
					// this dictionary.
				}
			}
			else
			{
				locked();
			}
		}

		/// <summary>
		/// Runs work of a connection's thread, unless that connection has ended meanwhile.
		/// </summary>
		private void Post(int current, Action action)
		{
			Run(delegate
			{
				if (current == generation && !disposed)
					action();
			});
		}

		private static void Start(ThreadStart body)
		{
			Thread thread = new Thread(body);
			thread.IsBackground = true;
			thread.Start();
		}

		private static byte[] Serialize(object value)
		{
			if (value == null)
				return new byte[0];
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, value);
			return stream.ToArray();
		}

		private static object Deserialize(byte[] data)
		{
			if (data.Length == 0)
				return null;
			try
			{
				return new BinaryFormatter().Deserialize(new MemoryStream(data));
			}
			catch (Exception error)
			{
				// A value of a type that this program does not have is held and passed on as it
				// came; here it reads as the reason it cannot be shown.
				return error.Message;
			}
		}

		/// <summary>
		/// A value, who wrote it, and its serialized form once it is needed.
		/// </summary>
		private sealed class Entry
		{
			public readonly object Value;
			public readonly Guid Sender;
			private byte[] data;

			public Entry(object value, byte[] data, Guid sender)
			{
				this.Value = value;
				this.data = data;
				this.Sender = sender;
			}

			public byte[] Data
			{
				get
				{
					if (data == null)
						data = Serialize(Value);
					return data;
				}
			}
		}

		private sealed class Message
		{
			public byte Kind;
			public string Path;
			public Guid Sender;
			public byte[] Data;
			public object Value;
		}

		/// <summary>
		/// One TCP connection. A message is its kind, path, sender and serialized value.
		/// </summary>
		private sealed class Connection
		{
			private readonly TcpClient client;
			private readonly BinaryReader reader;
			private readonly BinaryWriter writer;

			public Connection(TcpClient client)
			{
				this.client = client;
				reader = new BinaryReader(new BufferedStream(client.GetStream()));
				writer = new BinaryWriter(new BufferedStream(client.GetStream()));
			}

			public void Send(byte kind, string path, Guid sender, byte[] data)
			{
				try
				{
					writer.Write(kind);
					writer.Write(path);
					writer.Write(sender.ToByteArray());
					writer.Write(data.Length);
					writer.Write(data);
					writer.Flush();
				}
				catch (Exception)
				{
					// A broken connection is reported by its reader.
				}
			}

			public Message Receive()
			{
				int kind = reader.BaseStream.ReadByte();
				if (kind < 0)
					throw new IOException("The connection was closed at the other end.");
				Message message = new Message();
				message.Kind = (byte)kind;
				message.Path = reader.ReadString();
				message.Sender = new Guid(reader.ReadBytes(16));
				message.Data = reader.ReadBytes(reader.ReadInt32());
				message.Value = Deserialize(message.Data);
				return message;
			}

			public void Close()
			{
				client.Close();
			}
		}
	}
}
