using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using MeldaRel.Networking;
using Xunit;

public class SharedDictionaryTests : IDisposable
{
	/// <summary>
	/// Every dictionary and subscription a test makes joins this container, so disposing it tears
	/// down all of that test's servers and clients; xunit builds a new instance for each test.
	/// </summary>
	private readonly Container components = new Container();

	public void Dispose()
	{
		components.Dispose();
	}

	/// <summary>
	/// The four lifecycle events are recorded by name in the order they arrive, so Has(events, ...)
	/// can check the exact sequence.
	/// </summary>
	private SharedDictionary Make(string url, List<string> events)
	{
		SharedDictionary sd = new SharedDictionary(components);
		sd.Url = url;
		sd.Connected += delegate { Add(events, "Connected"); };
		sd.Opened += delegate { Add(events, "Opened"); };
		sd.Disconnected += delegate(object sender, DisconnectedEventArgs e) { Add(events, "Disconnected"); };
		sd.Closed += delegate { Add(events, "Closed"); };
		return sd;
	}

	private List<SubscriptionEventArgs> Watch(SharedDictionary sd, string pattern)
	{
		List<SubscriptionEventArgs> seen = new List<SubscriptionEventArgs>();
		Subscription subscription = new Subscription(components);
		subscription.Pattern = pattern;
		subscription.Notified += delegate(object sender, SubscriptionEventArgs e) { Add(seen, e); };
		subscription.Dictionary = sd;
		return seen;
	}

	private static void Add<T>(List<T> list, T item)
	{
		lock (list)
			list.Add(item);
	}

	/// <summary>
	/// Matches on reason, path, value and the Id of the dictionary that made the change;
	/// object.Equals lets a boxed 1 equal the expected 1.
	/// </summary>
	private static bool Has(List<SubscriptionEventArgs> seen, SubscriptionNotification reason, string path, object value, Guid sender)
	{
		lock (seen)
			return seen.Any(e => e.Reason == reason && e.Path == path && object.Equals(e.Value, value) && e.Sender == sender);
	}

	/// <summary>
	/// True only when the events so far equal the sequence exactly, so an extra or reordered event
	/// keeps the wait going until it times out.
	/// </summary>
	private static bool Has(List<string> events, params string[] sequence)
	{
		lock (events)
			return events.SequenceEqual(sequence);
	}

	[Fact]
	public void Replicates_writes_and_removals_between_the_server_and_its_clients()
	{
		string port = Pump.Address();
		List<string> serverEvents = new List<string>();
		SharedDictionary server = Make("server://" + port, serverEvents);
		List<SubscriptionEventArgs> atServer = Watch(server, "/*");
		// Written before Open, so the clients can only get it from what the server already holds.
		server["held"] = 1;
		server.Open();
		Pump.Until(() => Has(serverEvents, "Connected", "Opened"), "the server is open");

		SharedDictionary a = Make("tcp://" + port, new List<string>());
		List<SubscriptionEventArgs> atA = Watch(a, "/*");
		SharedDictionary b = Make("tcp://" + port, new List<string>());
		List<SubscriptionEventArgs> atB = Watch(b, "/*");
		a.Open();
		b.Open();
		// A client that opens receives what the server already holds.
		Pump.Until(() => Has(atA, SubscriptionNotification.Added, "/held", 1, server.Id) && Has(atB, SubscriptionNotification.Added, "/held", 1, server.Id), "the clients receive the held entry");

		a["x"] = "one";
		// Checked without waiting: a local write notifies the writer's own subscriptions at once.
		Assert.True(Has(atA, SubscriptionNotification.Added, "/x", "one", a.Id));
		Pump.Until(() => Has(atServer, SubscriptionNotification.Added, "/x", "one", a.Id) && Has(atB, SubscriptionNotification.Added, "/x", "one", a.Id), "a's write reaches the server and b");

		// "/x" and "x" name the same entry, as the expected path "/x" and the read server["x"]
		// show.
		b["/x"] = "two";
		Pump.Until(() => Has(atA, SubscriptionNotification.Changed, "/x", "two", b.Id) && "two".Equals(server["x"]), "b's change reaches a");

		server.Remove("x");
		Pump.Until(() => Has(atA, SubscriptionNotification.Removed, "/x", "two", server.Id) && Has(atB, SubscriptionNotification.Removed, "/x", "two", server.Id), "the server's removal reaches the clients");

		// A client that closes loses its entries; the server keeps them.
		a.Close();
		Assert.True(Has(atA, SubscriptionNotification.Removed, "/held", 1, a.Id));
		Assert.Null(a["held"]);
		Assert.Equal(1, server["held"]);
		// Written while closed, an entry stays local.
		a["local"] = true;
		a.Open();
		// Three "/held" notifications: Added on the first open, Removed on close, Added again on
		// reopen.
		Pump.Until(() => atA.Count(e => e.Path == "/held") == 3, "a reopens");
		Assert.Null(server["local"]);
	}

	[Fact]
	public void Patterns_match_globs_literally_and_values_by_type_or_base_type()
	{
		SharedDictionary sd = Make("", new List<string>());
		List<SubscriptionEventArgs> glob = Watch(sd, "/a.*");
		// The part after '|' filters by value type: ArgumentNullException derives from
		// SystemException and passes, but the string does not.
		List<SubscriptionEventArgs> typed = Watch(sd, "/*|value is System.SystemException");
		sd["/a.b/c"] = 1;
		sd["/aXb"] = 2;
		sd["/e"] = new ArgumentNullException();
		sd["/s"] = "not an exception";
		sd.Remove("/e");
		// "/aXb" misses because '.' matches only itself, and "/a.b/c" shows that '*' also spans
		// '/'.
		Assert.Equal(new[] { "/a.b/c" }, glob.Select(e => e.Path).ToArray());
		Assert.Equal(new[] { SubscriptionNotification.Added, SubscriptionNotification.Removed }, typed.Select(e => e.Reason).ToArray());
		// The Removed notification carries the value that was removed.
		Assert.IsType<ArgumentNullException>(typed[1].Value);
	}

	[Theory]
	[InlineData("", false)]
	[InlineData("http://127.0.0.1:1", false)]
	[InlineData(null, true)]
	public void A_url_that_cannot_be_used_ends_in_Disconnected_with_its_cause_then_Closed(string url, bool retry)
	{
		List<string> events = new List<string>();
		// null stands for a port where nothing listens.
		SharedDictionary sd = Make(url ?? "tcp://" + Pump.Address(), events);
		Exception error = null;
		bool retried = false;
		sd.Disconnected += delegate(object sender, DisconnectedEventArgs e)
		{
			error = e.Error;
			retried = e.Retry;
			// Clearing Retry stops any reconnect, so Closed follows Disconnected.
			e.Retry = false;
		};
		sd.Open();
		Pump.Until(() => Has(events, "Connected", "Disconnected", "Closed"), "the dictionary is closed");
		Assert.NotNull(error);
		Assert.Equal(retry, retried);
	}

	[Fact]
	public void A_lost_client_opens_again_while_Retry_is_left_true_and_Close_stops_that()
	{
		string port = Pump.Address();
		List<string> serverEvents = new List<string>();
		SharedDictionary server = Make("server://" + port, serverEvents);
		server.Open();
		Pump.Until(() => Has(serverEvents, "Connected", "Opened"), "the server is open");
		List<string> events = new List<string>();
		SharedDictionary client = Make("tcp://" + port, events);
		List<DisconnectedEventArgs> causes = new List<DisconnectedEventArgs>();
		client.Disconnected += delegate(object sender, DisconnectedEventArgs e) { Add(causes, e); };
		client.Open();
		Pump.Until(() => Has(events, "Connected", "Opened"), "the client is open");

		// Disposing closes quietly: the server raises nothing, its client sees the loss.
		server.Dispose();
		Pump.Until(() => causes.Count == 1, "the client sees the loss");
		Assert.Equal(new[] { "Connected", "Opened" }, serverEvents);
		Assert.IsAssignableFrom<IOException>(causes[0].Error);
		Assert.True(causes[0].Retry);

		SharedDictionary again = Make("server://" + port, new List<string>());
		again["back"] = true;
		again.Open();
		// The client reconnects on its own because Retry was left true, then receives what the new
		// server holds.
		Pump.Until(() => true.Equals(client["back"]), "the client opens again");

		client.Close();
		// Close raises one more Disconnected, with no error and Retry false.
		Assert.Null(causes.Last().Error);
		Assert.False(causes.Last().Retry);
		// The sleep runs no window messages, so this passes only if Closed is recorded without the
		// message loop.
		System.Threading.Thread.Sleep(2500);
		Assert.Equal("Closed", events.Last());
	}
}
