/*
 * Shows a window that lists a shared dictionary's entries and lets the user open or close it from
 * a URL box. The constructor first copies the entries the dictionary holds now into the list. It
 * then attaches a subscription that keeps the list current, and hooks the dictionary's events to
 * the status bar. OnClosed undoes all of this, so a closed window stops reacting to a dictionary
 * that outlives it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MeldaRel.Networking
{
	/// <summary>
	/// A window over a shared dictionary: its URL with Open and Close, a status line, and its
	/// entries (path, value and sender), kept current through a subscription to "/*".
	/// </summary>
	public class DictionaryInspector : Form
	{
		/// <summary>
		/// The dictionary may belong to the caller through CreateDictionaryInspectorForm, so this
		/// window never disposes it; only Main does.
		/// </summary>
		private readonly SharedDictionary sd;
		private readonly Subscription subscription = new Subscription();
		private TextBox urlTextBox = new TextBox();
		private StatusBar statusBar = new StatusBar();
		private ListView listView = new ListView();

		private DictionaryInspector(SharedDictionary sd)
		{
			this.sd = sd;
			Panel panel = new Panel();
			Label label = new Label();
			Button openButton = new Button();
			Button closeButton = new Button();
			label.AutoSize = true;
			label.Location = new Point(8, 10);
			label.Text = "URL:";
			urlTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			urlTextBox.Location = new Point(48, 7);
			urlTextBox.Size = new Size(334, 20);
			// The box starts with the dictionary's URL, so Main's Load handler opens the URL given
			// as its argument.
			urlTextBox.Text = sd.Url;
			openButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			openButton.Location = new Point(390, 6);
			openButton.Text = "Open";
			openButton.Click += new EventHandler(this.openButton_Click);
			closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			closeButton.Location = new Point(470, 6);
			closeButton.Text = "Close";
			closeButton.Click += new EventHandler(this.closeButton_Click);
			panel.Size = new Size(552, 34);
			panel.Controls.AddRange(new Control[] { label, urlTextBox, openButton, closeButton });
			panel.Dock = DockStyle.Top;
			listView.Columns.Add("Path", 160, HorizontalAlignment.Left);
			listView.Columns.Add("Value", 200, HorizontalAlignment.Left);
			listView.Columns.Add("Sender", 190, HorizontalAlignment.Left);
			listView.Dock = DockStyle.Fill;
			listView.FullRowSelect = true;
			listView.GridLines = true;
			listView.View = View.Details;
			statusBar.Text = sd.Ready ? Describe() : "Closed";
			this.ClientSize = new Size(552, 360);
			this.Controls.Add(listView);
			this.Controls.Add(statusBar);
			this.Controls.Add(panel);
			this.Text = "Shared Dictionary Inspector";

			// The current entries are replayed as Added notifications before the subscription
			// exists, so each one reaches the list once.
			foreach (SubscriptionEventArgs e in sd.GetEntries())
				subscription_Notified(sd, e);
			subscription.Pattern = "/*";
			subscription.Notified += new SubscriptionEventHandler(this.subscription_Notified);
			// Assigning Dictionary is the step that starts notifications, so it comes after the
			// handler is attached.
			subscription.Dictionary = sd;
			sd.Connected += new EventHandler(this.sd_Connected);
			sd.Opened += new EventHandler(this.sd_Opened);
			sd.Disconnected += new DisconnectedEventHandler(this.sd_Disconnected);
		}

		/// <summary>
		/// Creates an inspector window for the dictionary.
		/// </summary>
		public static Form CreateDictionaryInspectorForm(SharedDictionary sd)
		{
			return new DictionaryInspector(sd);
		}

		/// <summary>
		/// Runs an inspector over a dictionary of its own; a first argument is the URL that it
		/// opens at start.
		/// </summary>
		public static void Main(string[] args)
		{
			SharedDictionary sd = new SharedDictionary();
			if (args.Length > 0)
				sd.Url = args[0];
			DictionaryInspector inspector = new DictionaryInspector(sd);
			// Open and every event marshal to this form's thread only once SynchronizingObject is
			// set, so this must happen before Application.Run.
			sd.SynchronizingObject = inspector;
			if (args.Length > 0)
				inspector.Load += new EventHandler(inspector.openButton_Click);
			Application.Run(inspector);
			// Application.Run returns when the window closes; Dispose then shuts the dictionary
			// down without raising events.
			sd.Dispose();
		}

		protected override void OnClosed(EventArgs e)
		{
			subscription.Dictionary = null;
			// Removing a newly built delegate works because delegates compare by target and
			// method.
			sd.Connected -= new EventHandler(this.sd_Connected);
			sd.Opened -= new EventHandler(this.sd_Opened);
			sd.Disconnected -= new DisconnectedEventHandler(this.sd_Disconnected);
			base.OnClosed(e);
		}

		private string Describe()
		{
			return String.Format(ConnectionType.Server == sd.ConnectionType ? "Serving {0}" : "Connected to {0}", sd.Url);
		}

		private void openButton_Click(object sender, EventArgs e)
		{
			sd.Url = urlTextBox.Text;
			sd.Open();
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			sd.Close();
		}

		private void sd_Connected(object sender, EventArgs e)
		{
			statusBar.Text = String.Format("Connecting to {0}...", sd.Url);
		}

		private void sd_Opened(object sender, EventArgs e)
		{
			statusBar.Text = Describe();
		}

		private void sd_Disconnected(object sender, DisconnectedEventArgs e)
		{
			// After Close the error is null, so the text ends "it was closed on request.".
			statusBar.Text = Troubleshooter.Describe(sd, e);
		}

		private void subscription_Notified(object sender, SubscriptionEventArgs e)
		{
			// Rows are keyed by path through item.Name, so IndexOfKey finds a path's row or
			// returns -1.
			int index = listView.Items.IndexOfKey(e.Path);
			if (SubscriptionNotification.Removed == e.Reason)
			{
				// A removal for a path that has no row is ignored.
				if (index >= 0)
					listView.Items.RemoveAt(index);
			}
			else if (index >= 0)
			{
				// Convert.ToString turns a null value into an empty string rather than throwing.
				listView.Items[index].SubItems[1].Text = Convert.ToString(e.Value);
				listView.Items[index].SubItems[2].Text = e.Sender.ToString();
			}
			else
			{
				ListViewItem item = new ListViewItem(new string[] { e.Path, Convert.ToString(e.Value), e.Sender.ToString() });
				item.Name = e.Path;
				listView.Items.Add(item);
			}
		}
	}
}
