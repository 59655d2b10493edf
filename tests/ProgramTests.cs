/*
 * Runs three example programs end to end: the inspector's Main, the file swapper's MainForm and
 * the performance meter's Form1. Each program works against dictionaries opened in the test at an
 * address taken from Pump.Address. The programs' private fields and handlers are reached by name
 * through Pump, and the test pumps this thread's messages while it waits for each expected state.
 * Dispose clears away whatever a test leaves open.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MeldaRel.Networking;
using MeldaRel.Networking.Examples.SdFileSwap;
using MeldaRel.Networking.Examples.SdPerfMon;
using Xunit;

/// <summary>
/// What each of the three programs does, run through their own forms on this thread's message loop.
/// </summary>
public class ProgramTests : IDisposable
{
	private readonly Container components = new Container();

	public void Dispose()
	{
		// The forms are copied first because disposing a form removes it from
		// Application.OpenForms during the loop.
		foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
			form.Dispose();
		components.Dispose();
	}

	private SharedDictionary Server(string address)
	{
		// The container owns the server dictionary, so the test's Dispose closes it.
		SharedDictionary server = new SharedDictionary(components);
		server.Url = "server://" + address;
		bool opened = false;
		server.Opened += delegate { opened = true; };
		server.Open();
		// The server is waited on until Opened, so a client that connects afterward finds the
		// listener.
		Pump.Until(() => opened, "the server is open");
		return server;
	}

	private static string[] Row(ListView list, int index)
	{
		// Returns a row's texts, first column first, for example {"/greeting", "hello", the
		// sender's Id}.
		return list.Items[index].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
	}

	[Fact]
	public void Dictmon_opens_the_url_given_at_start_lists_the_entries_live_and_closes()
	{
		string address = Pump.Address();
		SharedDictionary server = Server(address);
		server["/greeting"] = "hello";
		// The failure text is cleared only when the last stage is reached.
		string failure = "the inspector did not show the entries";
		Pump.WhenShown("Shared Dictionary Inspector", delegate(Form inspector)
		{
			ListView list = Pump.Field<ListView>(inspector, "listView");
			StatusBar status = Pump.Field<StatusBar>(inspector, "statusBar");
			System.Windows.Forms.Timer check = new System.Windows.Forms.Timer();
			DateTime end = DateTime.Now.AddSeconds(20);
			check.Interval = 50;
			// Each tick moves one stage at a time. Once "hello" shows with the connected status,
			// the value is changed. Once "changed" shows with the server's Id as sender, Close is
			// pressed. Once the list is empty after the close-on-request status, the test passes.
			// The list empties because a tcp client's entries are deleted on disconnect.
			check.Tick += delegate
			{
				if (list.Items.Count == 1 && Row(list, 0)[1] == "hello" && status.Text == "Connected to tcp://" + address)
					server["/greeting"] = "changed";
				else if (list.Items.Count == 1 && Row(list, 0).SequenceEqual(new[] { "/greeting", "changed", server.Id.ToString() }))
					Pump.Call(inspector, "closeButton_Click", inspector, EventArgs.Empty);
				else if (list.Items.Count == 0 && status.Text.EndsWith("it was closed on request."))
					failure = null;
				// Closing the inspector, whether on success or at the 20-second deadline, ends
				// Application.Run so that the Invoke below returns.
				if (failure == null || DateTime.Now > end)
				{
					check.Dispose();
					inspector.Close();
				}
			};
			check.Start();
		});
		// Main is private, so it is invoked by reflection; it blocks in its own message loop until
		// the timer closes the window.
		typeof(dictmon.MainClass).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[] { "tcp://" + address } });
		Assert.Null(failure);
	}

	[Fact]
	public void File_swapper_uploads_downloads_pauses_resumes_and_deletes_between_two_swappers()
	{
		// As in the program, a transfer's events run on the thread of the form that started it.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		string address = Pump.Address();
		MainForm server = new MainForm();
		MainForm client = new MainForm();
		server.Show();
		client.Show();
		ListView serverList = Pump.Field<ListView>(server, "listView1");
		ListView clientList = Pump.Field<ListView>(client, "listView1");
		Assert.Equal(6, Pump.Field<ImageList>(server, "imageList1").Images.Count);

		// Inspect Dictionary: one inspector at a time, opened on the swapper's own dictionary.
		Pump.Call(server, "Inspect");
		Form inspector = Pump.Field<Form>(server, "inspector");
		Pump.Call(server, "Inspect");
		// Asking to inspect again returns the same window instead of a second one.
		Assert.Same(inspector, Pump.Field<Form>(server, "inspector"));
		Pump.Field<TextBox>(inspector, "urlTextBox").Text = "server://" + address;
		Pump.Call(inspector, "openButton_Click", inspector, EventArgs.Empty);
		// The dictionary stays open after the inspector closes, because closing it only detaches
		// the window.
		inspector.Close();
		Assert.Null(Pump.Field<Form>(server, "inspector"));
		Pump.Until(() => Pump.Field<StatusBar>(server, "statusBar1").Text == "Connected", "the server swapper is open");
		SharedDictionary clientSd = Pump.Field<SharedDictionary>(client, "sd");
		clientSd.Url = "tcp://" + address;
		clientSd.Open();
		Pump.Until(() => Pump.Field<StatusBar>(client, "statusBar1").Text == "Connected", "the client swapper is connected");

		// Upload, as the Upload button does once a file is chosen.
		byte[] content = new byte[64 * 1024];
		// A fixed seed gives the same bytes on every run; 64 × 1024 = 65536 bytes, which is 64
		// chunks of 1024 for the writer.
		new Random(7).NextBytes(content);
		string uploaded = Path.GetTempFileName();
		string downloaded = Path.GetTempFileName();
		File.WriteAllBytes(uploaded, content);
		FileTransfer ft = new FileTransfer(uploaded);
		// Forwarding the entry to the client serializes it. That marks the uploader's copy
		// Completed, and the client receives a Download that has not started.
		Pump.Field<SharedDictionary>(server, "sd")[ft.Id.ToString()] = ft;
		Pump.Until(() => clientList.Items.Count == 1, "the upload reaches the other swapper");
		Assert.Equal(new[] { ft.Id.ToString(), Path.GetFileName(uploaded), "Upload", "Completed", "100% (all of 65536 bytes)" }, Row(serverList, 0));
		Assert.Equal(new[] { ft.Id.ToString(), Path.GetFileName(uploaded), "Download", "Not Started", "0% (0 of 65536 bytes)" }, Row(clientList, 0));

		// Download, as the Download button does once a file name is chosen; the writer waits for
		// this thread's messages, so the pause comes before the second chunk.
		clientList.Items[0].Selected = true;
		Assert.True(Pump.Field<ToolBarButton>(client, "downloadToolBarButton").Enabled);
		FileTransfer download = (FileTransfer)clientSd[ft.Id.ToString()];
		// SaveAs is called on this thread, so Progress is sent to this thread's context. The
		// writer blocks after its first chunk until messages are pumped, which lets Pause land
		// before the second chunk.
		download.SaveAs(downloaded);
		Pump.Call(client, "Pause");
		Assert.Equal("Paused", Row(clientList, 0)[3]);
		Assert.True(Pump.Field<MenuItem>(client, "resumeMenuItem").Enabled);
		Assert.False(Pump.Field<ToolBarButton>(client, "pauseToolBarButton").Enabled);
		DateTime waited = DateTime.Now.AddMilliseconds(300);
		Pump.Until(() => DateTime.Now > waited, "the paused transfer waits");
		// After 300 ms of pumping, the paused writer has still not written all 65536 bytes.
		Assert.True(download.BytesTransferred < content.Length);
		Pump.Call(client, "resumeMenuItem_Click", client, EventArgs.Empty);
		Pump.Until(() => Row(clientList, 0)[3] == "Completed", "the download completes");
		Assert.Equal("100% (all of 65536 bytes)", Row(clientList, 0)[4]);
		Assert.Equal(content, File.ReadAllBytes(downloaded));
		Assert.True(Pump.Field<ToolBarButton>(client, "downloadToolBarButton").Enabled);

		// Delete takes the entry out of every swapper, even while it is downloaded again.
		download.SaveAs(downloaded);
		Pump.Call(client, "Delete");
		Pump.Until(() => serverList.Items.Count == 0 && clientList.Items.Count == 0, "the deletion reaches both swappers");
		// Deleting the entry removes only the rows; the transfer object goes on writing to the
		// end.
		Pump.Until(() => download.Status == FileTransferStatus.Completed, "the download goes on without its row");

		server.Close();
		// Closing the server form ends its dictionary, and the client's status then reads "Not
		// Connected".
		Pump.Until(() => Pump.Field<StatusBar>(client, "statusBar1").Text == "Not Connected", "the client sees the server go");
	}

	[Fact]
	public void Performance_meter_publishes_to_its_mirror_and_closes_with_the_troubleshooter_when_the_mirror_goes()
	{
		string address = Pump.Address();
		Form1 mirror = StartMeter("server://" + address);
		Pump.Until(() => Pump.Field<Subscription>(mirror, "subscription1").Pattern == "/*", "the mirror is open");
		Form1 publisher = StartMeter("tcp://" + address);
		Pump.Field<TrackBar>(publisher, "intervalTrackBar").Value = 100;
		Assert.Equal("100 ms", Pump.Field<Label>(publisher, "intervalLabel").Text);
		// Both directions must have passed at least three packets before the counters are
		// compared.
		Pump.Until(() => Pump.Field<long>(publisher, "inTotalPackets") >= 3 && Pump.Field<long>(mirror, "outTotalPackets") >= 3, "packets come back from the mirror");
		Assert.True(Pump.Field<long>(publisher, "outTotalPackets") >= 3);
		// The assertion expects each incoming packet to count as exactly 100 bytes.
		Assert.Equal(100 * Pump.Field<long>(publisher, "inTotalPackets"), Pump.Field<long>(publisher, "inTotalBytes"));
		// A second's packet counts are its rates, beside its byte counts.
		Pump.Until(() => Pump.Field<long>(publisher, "outRatePackets") >= 2 && Pump.Field<long>(publisher, "inRatePackets") >= 2, "packets within a second");
		long sent = Pump.Field<long>(publisher, "outRatePackets"), received = Pump.Field<long>(publisher, "inRatePackets");
		// The rate counts are read just before the tick, which copies them into row 0, column 2,
		// of each list.
		Pump.Call(publisher, "rateTimer_Tick", publisher, EventArgs.Empty);
		Assert.Equal(sent.ToString(), Pump.Field<ListView>(publisher, "outgoingListView").Items[0].SubItems[2].Text);
		Assert.Equal(received.ToString(), Pump.Field<ListView>(publisher, "incomingListView").Items[0].SubItems[2].Text);

		bool troubleshooter = false;
		Pump.WhenShown("Shared Dictionary Troubleshooter", delegate(Form box)
		{
			troubleshooter = true;
			box.Close();
		});
		// Closing the mirror drops the publisher's connection; the publisher shows the
		// troubleshooter box and then closes itself.
		mirror.Close();
		Pump.Until(() => publisher.IsDisposed, "the publisher closes");
		Assert.True(troubleshooter);
	}

	[Fact]
	public void Performance_meter_closes_without_opening_when_the_url_prompt_is_cancelled()
	{
		// Cancelling the prompt must close the meter without ever setting the URL, so the URL
		// stays an empty string.
		Pump.WhenShown("Shared Dictionary URL", delegate(Form prompt) { prompt.DialogResult = DialogResult.Cancel; });
		Form1 meter = new Form1();
		SharedDictionary sd = Pump.Field<SharedDictionary>(meter, "sharedDictionary1");
		meter.Show();
		Pump.Until(() => meter.IsDisposed, "the meter closes");
		Assert.Equal("", sd.Url);
	}

	private static Form1 StartMeter(string url)
	{
		// The prompt handler is registered before Show, so the prompt that the meter raises while
		// showing receives the URL and OK.
		Pump.WhenShown("Shared Dictionary URL", delegate(Form prompt)
		{
			Pump.Field<TextBox>(prompt, "urlTextBox").Text = url;
			prompt.DialogResult = DialogResult.OK;
		});
		Form1 meter = new Form1();
		meter.Show();
		return meter;
	}
}
