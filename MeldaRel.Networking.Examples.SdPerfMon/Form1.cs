using System;

using Debug = System.Diagnostics.Debug;
using Marshal = System.Runtime.InteropServices.Marshal;

using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;


namespace MeldaRel.Networking.Examples.SdPerfMon
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private SharedDictionary sharedDictionary1;
		private Subscription subscription1;

		private System.Windows.Forms.TrackBar intervalTrackBar;
		private System.Windows.Forms.TrackBar packetSizeTrackBar;
		private System.Windows.Forms.Label intervalLabel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label packetSizeLabel;

		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ListView outgoingListView;
		private System.Windows.Forms.ListView incomingListView;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.Timer sendTimer;
		private System.Windows.Forms.Timer rateTimer;
		
		// outTotalPackets is the total number of packets sent by this publisher.
		private long outTotalPackets = 0;

		// outTotalBytes is the total number of bytes sent by this publisher, 
		// based on the sizes of the data packets.
		private long outTotalBytes = 0;

		// outRatePackets is the number of packets sent during the past second.
		private long outRatePackets = 0;

		// outRateBytes is the number of bytes sent during the past second, 
		// based on the sizes of the data packets.
		private long outRateBytes = 0;

		// inTotalPackets is the total number of packets received by this subscriber.
		private long inTotalPackets = 0;

		// inTotalBytes is the total number of bytes received by this subscriber, 
		// based on the sizes of the data packets.
		private long inTotalBytes = 0;

		// inRateLatency is the sum of the latencies of the packets received during 
		// the past second. Latency is the time duration between the time a packet is 
		// sent and the time it is received here. The average latency is 
		// based on inRatePackets.
		private long inRateLatency = 0;
		
		// inRateJitter is the sum of the jitters of the packets received during the 
		// past second. Jitter is the difference between the preceding packet send 
		// interval and the following packet receive interval at this subscriber based 
		// on their local clocks. The average jitter is based on inRatePackets.
		private long inRateJitter = 0;
		
		// inRatePackets is the number of packets received during the past second.
		private long inRatePackets = 0;

		// inRateBytes is the number of bytes received during the past second, 
		// based on the sizes of the data packets.
		private long inRateBytes = 0;

		// countdown helps the publisher maintain the specified packet sending interval.
		private int countdown = 0;

		// prevSend is a packet's send time stamp relative to the previous packet in
		// order to facilitate calculation of packet interval and send jitter.
		private DateTime prevSend = DateTime.Now;
		
		// prevRecv is a packet's receive time stamp relative to the previous packet in 
		// order to facilitate calculation of packet interval and receive jitter.
		private DateTime prevRecv = DateTime.Now;

		// Packet encapsulates the application packet, and includes support 
		// to measure jitter and latency.
		[Serializable]
		private class Packet
		{
			// Sent is a time stamp for when the packet was sent.
			public DateTime Sent;

			// Received is a time stamp for when the packet was received.
			public DateTime Received;

			// Delay is the packet interval, in time, between this packet and the 
			// Sent from the preceding packet.
			public TimeSpan Delay;
			
			// Jitter is the difference between the packet interval and the interval 
			// calculated from the packet's Received time stamps.
			public TimeSpan Jitter;

			// Payload is the packet body sent by the publisher.
			public byte[] Payload;

			// Packet constructor sets the Sent time stamp, packet Delay, and Payload.
			public Packet(byte[] payload, ref DateTime prevSend)
			{
				// Latency subtracts this stamp from one taken where Receive runs, so it only means
				// something when both stamps come from the same clock or from matched clocks.
				Sent = DateTime.Now;
				
				// Delay is the gap since the previous packet was built. The first packet after
				// open measures from the time prevSend was reset in sharedDictionary1_Opened.
				Delay = Sent-prevSend;
				// prevSend is passed by ref so that the next packet measures its Delay from this
				// one.
				prevSend = Sent;

				Payload = payload;
			}

			// Receive method completes a packet notification by setting the Received 
			// time stamp, and calculates the packet Jitter.
			public void Receive(ref DateTime prevRecv)
			{
				Received = DateTime.Now;

				// Jitter is the receive gap minus the send gap. For example, packets sent 100 ms
				// apart and received 130 ms apart give 30 ms. A receive gap shorter than the send
				// gap gives a negative value.
				Jitter = Received-prevRecv-Delay;
				// prevRecv is passed by ref so that the next packet's receive gap starts at this
				// packet's arrival.
				prevRecv = Received;
			}
			
			// Latency calculates and returns the packet Latency, the time duration 
			// between when the packet was sent and then received locally.
			public TimeSpan Latency
			{
				get
				{
					return Received-Sent;
				}
			}
		}
		
		// data is the payload of the Packet sent by the publisher
		private byte[] data = new byte[1];

		private string myKey = String.Empty;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
			"Packets",
			"0",
			"0"}, -1);
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
			"Bytes",
			"0",
			"0"}, -1);
			System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(new string[] {
			"Packets",
			"0",
			"0"}, -1);
			System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem(new string[] {
			"Bytes",
			"0",
			"0"}, -1);
			System.Windows.Forms.ListViewItem listViewItem5 = new System.Windows.Forms.ListViewItem(new string[] {
			"Latency",
			"N/A",
			"0"}, -1);
			System.Windows.Forms.ListViewItem listViewItem6 = new System.Windows.Forms.ListViewItem(new string[] {
			"Jitter",
			"N/A",
			"0"}, -1);
			this.sharedDictionary1 = new MeldaRel.Networking.SharedDictionary(this.components);
			this.subscription1 = new MeldaRel.Networking.Subscription(this.components);
			this.intervalTrackBar = new System.Windows.Forms.TrackBar();
			this.packetSizeTrackBar = new System.Windows.Forms.TrackBar();
			this.intervalLabel = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.packetSizeLabel = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.outgoingListView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.incomingListView = new System.Windows.Forms.ListView();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.sendTimer = new System.Windows.Forms.Timer(this.components);
			this.rateTimer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.subscription1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.intervalTrackBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.packetSizeTrackBar)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// sharedDictionary1
			// 
			this.sharedDictionary1.SynchronizingObject = this;
			this.sharedDictionary1.Disconnected += new MeldaRel.Networking.DisconnectedEventHandler(this.sharedDictionary1_Disconnected);
			this.sharedDictionary1.Opened += new System.EventHandler(this.sharedDictionary1_Opened);
			// 
			// subscription1
			// 
			this.subscription1.Dictionary = this.sharedDictionary1;
			this.subscription1.Pattern = "/packet";
			this.subscription1.Notified += new MeldaRel.Networking.SubscriptionEventHandler(this.subscription1_Notified);
			// 
			// intervalTrackBar
			// 
			this.intervalTrackBar.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.intervalTrackBar.LargeChange = 500;
			this.intervalTrackBar.Location = new System.Drawing.Point(80, 16);
			this.intervalTrackBar.Maximum = 5000;
			this.intervalTrackBar.Minimum = 100;
			this.intervalTrackBar.Name = "intervalTrackBar";
			this.intervalTrackBar.Size = new System.Drawing.Size(208, 42);
			this.intervalTrackBar.SmallChange = 100;
			this.intervalTrackBar.TabIndex = 0;
			this.intervalTrackBar.TickFrequency = 500;
			this.intervalTrackBar.Value = 5000;
			this.intervalTrackBar.ValueChanged += new System.EventHandler(this.intervalTrackBar_ValueChanged);
			// 
			// packetSizeTrackBar
			// 
			this.packetSizeTrackBar.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.packetSizeTrackBar.LargeChange = 500;
			this.packetSizeTrackBar.Location = new System.Drawing.Point(80, 72);
			this.packetSizeTrackBar.Maximum = 5000;
			this.packetSizeTrackBar.Minimum = 100;
			this.packetSizeTrackBar.Name = "packetSizeTrackBar";
			this.packetSizeTrackBar.Size = new System.Drawing.Size(208, 42);
			this.packetSizeTrackBar.SmallChange = 100;
			this.packetSizeTrackBar.TabIndex = 1;
			this.packetSizeTrackBar.TickFrequency = 500;
			this.packetSizeTrackBar.Value = 100;
			this.packetSizeTrackBar.ValueChanged += new System.EventHandler(this.packetSizeTrackBar_ValueChanged);
			// 
			// intervalLabel
			// 
			this.intervalLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.intervalLabel.Location = new System.Drawing.Point(288, 24);
			this.intervalLabel.Name = "intervalLabel";
			this.intervalLabel.Size = new System.Drawing.Size(48, 23);
			this.intervalLabel.TabIndex = 2;
			this.intervalLabel.Text = "5000 ms";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(45, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "Interval:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(8, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(67, 16);
			this.label2.TabIndex = 4;
			this.label2.Text = "Packet Size:";
			// 
			// packetSizeLabel
			// 
			this.packetSizeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.packetSizeLabel.Location = new System.Drawing.Point(288, 72);
			this.packetSizeLabel.Name = "packetSizeLabel";
			this.packetSizeLabel.Size = new System.Drawing.Size(64, 23);
			this.packetSizeLabel.TabIndex = 5;
			this.packetSizeLabel.Text = "100 bytes";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.outgoingListView);
			this.groupBox1.Location = new System.Drawing.Point(80, 128);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(200, 80);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Outgoing";
			// 
			// outgoingListView
			// 
			this.outgoingListView.BackColor = System.Drawing.SystemColors.Control;
			this.outgoingListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.outgoingListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							   this.columnHeader1,
																							   this.columnHeader2,
																							   this.columnHeader3});
			this.outgoingListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.outgoingListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.outgoingListView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																							 listViewItem1,
																							 listViewItem2});
			this.outgoingListView.Location = new System.Drawing.Point(3, 16);
			this.outgoingListView.Name = "outgoingListView";
			this.outgoingListView.Size = new System.Drawing.Size(194, 61);
			this.outgoingListView.TabIndex = 0;
			this.outgoingListView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "";
			this.columnHeader1.Width = 47;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Total";
			this.columnHeader2.Width = 73;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Rate";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.incomingListView);
			this.groupBox2.Location = new System.Drawing.Point(80, 216);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(200, 104);
			this.groupBox2.TabIndex = 7;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Incoming";
			// 
			// incomingListView
			// 
			this.incomingListView.BackColor = System.Drawing.SystemColors.Control;
			this.incomingListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.incomingListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							   this.columnHeader4,
																							   this.columnHeader5,
																							   this.columnHeader6});
			this.incomingListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.incomingListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.incomingListView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																							 listViewItem3,
																							 listViewItem4,
																							 listViewItem5,
																							 listViewItem6});
			this.incomingListView.Location = new System.Drawing.Point(3, 16);
			this.incomingListView.Name = "incomingListView";
			this.incomingListView.Size = new System.Drawing.Size(194, 85);
			this.incomingListView.TabIndex = 1;
			this.incomingListView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "";
			this.columnHeader4.Width = 47;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Total";
			this.columnHeader5.Width = 73;
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "Rate";
			// 
			// sendTimer
			// 
			this.sendTimer.Tick += new System.EventHandler(this.sendTimer_Tick);
			// 
			// rateTimer
			// 
			this.rateTimer.Enabled = true;
			this.rateTimer.Interval = 1000;
			this.rateTimer.Tick += new System.EventHandler(this.rateTimer_Tick);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(362, 335);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.packetSizeLabel);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.intervalLabel);
			this.Controls.Add(this.packetSizeTrackBar);
			this.Controls.Add(this.intervalTrackBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "Shared Dictionary Performance Meter";
			this.Load += new System.EventHandler(this.Form1_Load);
			((System.ComponentModel.ISupportInitialize)(this.subscription1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.intervalTrackBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.packetSizeTrackBar)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		// sharedDictionary1_Opened is an event notification method that is invoked when the
		// shared dictionary has just been opened.
		private void sharedDictionary1_Opened(object sender, System.EventArgs e)
		{
			// This is the publisher if my connection type is TCP.
			if ( ConnectionType.Tcp == sharedDictionary1.ConnectionType)
			{
				// Initialize all the statistics
				outRateBytes = 0;
				// Every counter and timestamp is reset before sendTimer is enabled, so the first
				// rate and the first Delay do not carry values from before the open.
				outRatePackets = 0;
				inRateBytes = 0;
				inRatePackets = 0;
				
				outTotalBytes = 0;
				outTotalPackets = 0;
				inTotalBytes = 0;
				inTotalPackets = 0;

				countdown = 0;
				inRateJitter = 0;
				inRateLatency = 0;
				prevRecv = DateTime.Now;
				prevSend = DateTime.Now;
				
				// Start the sendTimer to send packets as necessary
				sendTimer.Enabled = true;
			}
			// Otherwise, I am the subscriber.
			else
			{
				// Receive everything so that we can display it properly in the UI.
				subscription1.Pattern = "/*";
			}
		}


		// sharedDictionary1_Disconnected is an event notification method that is 
		// invoked when the shared dictionary has just been disconnected, either
		// because the application requested to do so, or due to disconnection
		// or error.
		private void sharedDictionary1_Disconnected(object sender, DisconnectedEventArgs e)
		{
			// Stop any timer that is running
			sendTimer.Enabled = false;
			
			// Use the Troubleshooter utility class to put up a message box to display
			// information about the cause of the disconnect.
			Troubleshooter.Show(this,sharedDictionary1,e);
	
			// Regardless of the reason for disconnecting, we are done here so 
			// close the form.
			e.Retry = false;
			// Retry is cleared before Close so that the disconnect does not lead to a reconnect
			// attempt while the form is closing.
			Close();
		}


		// rateTimer_Tick is an event notification method that is invoked by
		// the rateTimer every second.
		private void rateTimer_Tick(object sender, System.EventArgs e)
		{
			// Update the displayed statistics.
			incomingListView.BeginUpdate();
			outgoingListView.BeginUpdate();
			
			outgoingListView.Items[0].SubItems[1].Text = outTotalPackets.ToString();
			// The timer ticks every second and the counts are reset below, so each is a per-second rate.
			outgoingListView.Items[0].SubItems[2].Text = outRatePackets.ToString();
			
			outgoingListView.Items[1].SubItems[1].Text = outTotalBytes.ToString();
			outgoingListView.Items[1].SubItems[2].Text = outRateBytes.ToString();
			
			
			incomingListView.Items[0].SubItems[1].Text = inTotalPackets.ToString();
			incomingListView.Items[0].SubItems[2].Text = inRatePackets.ToString();
			
			incomingListView.Items[1].SubItems[1].Text = inTotalBytes.ToString();
			incomingListView.Items[1].SubItems[2].Text = inRateBytes.ToString();
			
			// This is the integer average over the second. For example, 3 packets with a summed
			// latency of 10 ms show 3.
			incomingListView.Items[2].SubItems[2].Text = 0==inRatePackets?"0":(inRateLatency/inRatePackets).ToString();
			incomingListView.Items[3].SubItems[2].Text = 0==inRatePackets?"0":(inRateJitter/inRatePackets).ToString();
			
			
			// Reset the rate statistics for the next period
			inRateJitter    = 0;
			inRateLatency   = 0;
			outRatePackets  = 0;
			outRateBytes    = 0;
			inRatePackets   = 0;
			inRateBytes     = 0;
			
			incomingListView.EndUpdate();
			outgoingListView.EndUpdate();
		}


		// sendTimer_Tick is an event notification method that is invoked by the 
		// sendTimer every sendTimer.Interval milliseconds.
		private void sendTimer_Tick(object sender, System.EventArgs e)
		{
			// Once countdown hits 0, enough time has passed so that the next Packet
			// is sent, and the countdown is reset to be sent an appropriate number of
			// ticks, which is intervalTrackBar.Value/sendTimer.Interval, later.
			countdown--;

			// countdown starts at 0 and is reset to 0 on open, so the first tick after opening
			// sends at once.
			if ( 0 >= countdown )
			{
				// The wait in ticks is the chosen interval divided by the timer period. With the
				// default 100 ms Timer.Interval, 5000 ms gives 50 ticks and 100 ms gives 1.
				// Integer division rounds down, so 250 ms gives 2 ticks, or 200 ms.
				countdown = intervalTrackBar.Value/sendTimer.Interval;

				// Note that it is important not to create a new packet everytime the
				// timer ticks as this imposes a GC performance penalty on the whole
				// process (becauses the packet used for transmission is cloned - in
				// other words this is a very effective way of slowing down the
				// publisher)

				// Pick up a new packet size if needed
				if ( data.Length != packetSizeTrackBar.Value )
				{
					// The buffer is reallocated only when the size changes. Otherwise every packet
					// carries the same array.
					data = new byte[packetSizeTrackBar.Value];
				}
				// Now compose the Packet
				sharedDictionary1[subscription1.Pattern] = new Packet(data,ref prevSend);
			}
		}


	
		// subscription1_Notified is an event notification method that
		// is invoked for every packet that matches the subscription Pattern.
		private void subscription1_Notified(object sender, SubscriptionEventArgs e)
		{
			// only deal with changed values
			if ( SubscriptionNotification.Changed != e.Reason || null == e.Value )
			{
				// Removals and null values carry no Packet, so they add nothing to the statistics.
				return;
			}

			// I am the mirror and the packet comes from someone else, because
			// otherwise this is loopback.
			if (ConnectionType.Server == sharedDictionary1.ConnectionType && e.Sender != sharedDictionary1.Id)
			{
				// patently ignore value, simply mirror and handle everything in the notification
				// method the other part of the code (i.e. base packet does not need to understand)
				sharedDictionary1[e.Path] = e.Value;
			}
			else
			{
				// A notification from this dictionary's own Id counts as outgoing. Any other
				// sender, including the server's mirrored copy, counts as incoming.
				Packet p = e.Value as Packet;
				// Outgoing packet statistics
				if ( e.Sender == sharedDictionary1.Id)
				{
					// Update outgoing statistics
					outRatePackets++;
					outTotalPackets++;
					// Byte counts use only the payload length, not the serialized size of the
					// Packet.
					outRateBytes   += p.Payload.Length;
					outTotalBytes  +=  p.Payload.Length;
				}
				// Incoming packet statistics
				else
				{
					// Complete the packet Receive method with prevRecv
					p.Receive(ref prevRecv);
					
					// Update the incoming statistics
					inRateBytes    += p.Payload.Length;
					inRatePackets++;
					inTotalBytes   += p.Payload.Length;
					inTotalPackets++;
					// The casts drop fractional milliseconds from each packet before it is added
					// to the sums.
					inRateLatency  +=  (long)p.Latency.TotalMilliseconds;
					inRateJitter   +=  (long)p.Jitter.TotalMilliseconds;
				}
			}
		}

		// Form1_Load is an event notification method that is invoked when
		// the form has just been loaded.
		private void Form1_Load(object sender, System.EventArgs e)
		{
			// Subscribe to packets with our shared dictionary Id.  This ensures that
			// the transmitted packet is echo'ed back to the publisher even as we only
			// subscribe to incoming packets.
			subscription1.Pattern = String.Format("/{0}",sharedDictionary1.Id);

			// Indicate to the Shared Dictionary Framework that the Id element is an
			// attribute of the subscription Pattern: indicating that the Id is transient
			// (i.e., not subject to replication) and also that it is not stored (so that
			// when we subscribe to all packets using "/*", we won't receive a notification
			// complete with the transient Id and nostore flag.
			sharedDictionary1[subscription1.Pattern+".transient"]=sharedDictionary1.Id;
			// These attributes are written in Load, before Open, using the Pattern set just above.
			// Changing the Pattern first would put them on a different path.
			sharedDictionary1[subscription1.Pattern+".nostore"]=true;

			// Allow users to input a shared dictionary Url using an informative
			// prompt.
			string url = "tcp://dictionary-server.example:23";
			// url is passed by ref, so the prompt can replace the default address. On cancel the
			// form closes before Open, so the dictionary never opens and sendTimer never starts.
			if ( DialogResult.OK != UrlPrompt.Show(ref url) )
			{
				// If the user click cancel, we are done, so close the form.
				Close();
				return;
			}

			// Start the shared dictionary by setting its Url and invoking Open.
			sharedDictionary1.Url = url;
			sharedDictionary1.Open();
		}

		// intervalTrackBar_ValueChanged is an event notification method that is
		// invoked when the Value of the intervalTrackBar has changed.
		private void intervalTrackBar_ValueChanged(object sender, System.EventArgs e)
		{
			// Update the UI to reflect the new Value
			intervalLabel.Text = String.Format("{0} ms",intervalTrackBar.Value);
		}
		

		// packetSizeTrackBar_ValueChanged is an event notification method that
		// is invoked when the Value of the packetSizeTrackBar has changed.
		private void packetSizeTrackBar_ValueChanged(object sender, System.EventArgs e)
		{
			// Update the UI to reflect the new Value
			packetSizeLabel.Text = String.Format("{0} bytes",packetSizeTrackBar.Value);
		}

	}
}
