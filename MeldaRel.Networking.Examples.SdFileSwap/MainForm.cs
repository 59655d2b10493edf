/*
 * Shows a window listing the file transfers held in a shared dictionary, and lets the user upload,
 * download, pause, resume and delete them. Upload only stores a new FileTransfer in the dictionary
 * under its Id. The subscription's Notified event then reports additions and removals, and
 * subscr_Notified keeps the transfers list and the list view rows in step. Each row's Tag and its
 * entry in transfers are the same ListViewTagData, which links the transfer, its dictionary path
 * and its row. Transfer Progress and StatusChanged events rewrite cells in that row, and
 * EnableDisableToolbarButtons recomputes which commands apply.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MeldaRel.Networking;

namespace MeldaRel.Networking.Examples.SdFileSwap
{
	/// <summary>
	/// A shared dictionary based file swapper. Clients may contribute files which others may
	/// download. Any user may remove a file by deleting it.
	/// </summary>
	/// <remarks>This example is used to test the FileTransfer class. It relies on the behavior
	/// of the shared dictionary to add and remove entries, but it is not strongly dependent on the
	/// feature set of the shared dictionary.
	/// </remarks>
	/// <include
	/// file="../Docs/Examples.xml"
	/// path="examples/example[@name='MainFormClass']/*"
	/// />
	public class MainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private SharedDictionary sd;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.ToolBarButton uploadToolBarButton;
		private System.Windows.Forms.ToolBarButton downloadToolBarButton;
		private System.Windows.Forms.ToolBarButton pauseToolBarButton;
		private System.Windows.Forms.ToolBarButton resumeToolBarButton;
		private System.Windows.Forms.ToolBarButton deleteToolBarButton;
		private System.Windows.Forms.ToolBarButton inspectToolBarButton;
		private System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.MenuItem downloadMenuItem;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem pauseMenuItem;
		private System.Windows.Forms.MenuItem resumeMenuItem;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem deleteMenuItem;

		/// <summary>
		/// Holds one ListViewTagData per transfer, in the order the Added notifications arrived.
		/// Pause and Resume use it when nothing is selected, and both GetListViewTagData lookups
		/// scan it linearly.
		/// </summary>
		private ArrayList transfers = new ArrayList();
		private System.Windows.Forms.MenuItem cancelMenuItem;
		/// <summary>
		/// Holds the single inspector window, or null while none is open. inspector_Closed resets
		/// it, so the next Inspect creates a fresh window.
		/// </summary>
		private System.Windows.Forms.Form inspector = null;

		/// <summary>
		/// Its Notified events are the only place where rows are added to or removed from transfers
		/// and listView1.
		/// </summary>
		private Subscription subscr;

		/// <summary>
		/// Creates a new form instance.
		/// </summary>
		/// <include
		/// file="../Docs/Examples.xml"
		/// path="examples/example[@name='MainFormClass']/constructor[@name='MainForm']/*"
		/// />
		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Cleans up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// disposing is true only for an explicit Dispose call, so the components are released
			// then and not during finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Form Designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually or by the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			sd = new SharedDictionary(components);
			subscr = new Subscription(components);
			openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			listView1 = new System.Windows.Forms.ListView();
			columnHeader1 = new System.Windows.Forms.ColumnHeader();
			columnHeader2 = new System.Windows.Forms.ColumnHeader();
			columnHeader3 = new System.Windows.Forms.ColumnHeader();
			columnHeader4 = new System.Windows.Forms.ColumnHeader();
			columnHeader5 = new System.Windows.Forms.ColumnHeader();
			contextMenu1 = new System.Windows.Forms.ContextMenu();
			downloadMenuItem = new System.Windows.Forms.MenuItem();
			menuItem2 = new System.Windows.Forms.MenuItem();
			pauseMenuItem = new System.Windows.Forms.MenuItem();
			resumeMenuItem = new System.Windows.Forms.MenuItem();
			cancelMenuItem = new System.Windows.Forms.MenuItem();
			menuItem5 = new System.Windows.Forms.MenuItem();
			deleteMenuItem = new System.Windows.Forms.MenuItem();
			imageList1 = new System.Windows.Forms.ImageList(components);
			toolBar1 = new System.Windows.Forms.ToolBar();
			inspectToolBarButton = new System.Windows.Forms.ToolBarButton();
			uploadToolBarButton = new System.Windows.Forms.ToolBarButton();
			downloadToolBarButton = new System.Windows.Forms.ToolBarButton();
			pauseToolBarButton = new System.Windows.Forms.ToolBarButton();
			resumeToolBarButton = new System.Windows.Forms.ToolBarButton();
			deleteToolBarButton = new System.Windows.Forms.ToolBarButton();
			statusBar1 = new System.Windows.Forms.StatusBar();
			((System.ComponentModel.ISupportInitialize)(this.subscr)).BeginInit();
			this.SuspendLayout();
			// 
			// sd
			// 
			sd.SynchronizingObject = this;
			sd.Closed += new System.EventHandler(this.sd_Closed);
			sd.Disconnected += new DisconnectedEventHandler(this.sd_Disconnected);
			sd.Connected += new System.EventHandler(this.sd_Connected);
			sd.Opened += new System.EventHandler(this.sd_Opened);
			// 
			// subscr
			// 
			subscr.Dictionary = this.sd;
			subscr.Pattern = "/*|value is MeldaRel.Networking.FileTransfer";
			subscr.Notified += new SubscriptionEventHandler(this.subscr_Notified);
			// 
			// openFileDialog1
			// 
			openFileDialog1.Filter = "All Files (*.*)|*.*";
			// 
			// saveFileDialog1
			// 
			saveFileDialog1.Filter = "All Files (*.*)|*.*";
			// 
			// listView1
			// 
			listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																																					columnHeader1,
																																					columnHeader2,
																																					columnHeader3,
																																					columnHeader4,
																																					columnHeader5});
			listView1.ContextMenu = contextMenu1;
			listView1.Dock = System.Windows.Forms.DockStyle.Fill;
			listView1.FullRowSelect = true;
			listView1.GridLines = true;
			listView1.Location = new System.Drawing.Point(0, 58);
			listView1.Name = "listView1";
			listView1.Size = new System.Drawing.Size(592, 485);
			listView1.TabIndex = 5;
			listView1.View = System.Windows.Forms.View.Details;
			listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			columnHeader1.Text = "Id";
			columnHeader1.Width = 137;
			// 
			// columnHeader2
			// 
			columnHeader2.Text = "File Name";
			columnHeader2.Width = 194;
			// 
			// columnHeader3
			// 
			columnHeader3.Text = "Direction";
			// 
			// columnHeader4
			// 
			columnHeader4.Text = "Status";
			// 
			// columnHeader5
			// 
			columnHeader5.Text = "Progress";
			columnHeader5.Width = 111;
			// 
			// contextMenu1
			// 
			contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																																						downloadMenuItem,
																																						menuItem2,
																																						pauseMenuItem,
																																						resumeMenuItem,
																																						cancelMenuItem,
																																						menuItem5,
																																						deleteMenuItem});
			// 
			// downloadMenuItem
			// 
			downloadMenuItem.Index = 0;
			downloadMenuItem.Text = "Download...";
			downloadMenuItem.Click += new System.EventHandler(this.downloadMenuItem_Click);
			// 
			// menuItem2
			// 
			menuItem2.Index = 1;
			menuItem2.Text = "-";
			// 
			// pauseMenuItem
			// 
			pauseMenuItem.Index = 2;
			pauseMenuItem.Text = "Pause";
			pauseMenuItem.Click += new System.EventHandler(this.pauseMenuItem_Click);
			// 
			// resumeMenuItem
			// 
			resumeMenuItem.Index = 3;
			resumeMenuItem.Text = "Resume";
			resumeMenuItem.Click += new System.EventHandler(this.resumeMenuItem_Click);
			// 
			// cancelMenuItem
			// 
			cancelMenuItem.Index = 4;
			cancelMenuItem.Text = "Cancel";
			// 
			// menuItem5
			// 
			menuItem5.Index = 5;
			menuItem5.Text = "-";
			// 
			// deleteMenuItem
			// 
			deleteMenuItem.Index = 6;
			deleteMenuItem.Text = "Delete";
			deleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// imageList1
			// 
			imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			imageList1.ImageSize = new System.Drawing.Size(32, 32);
			imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// toolBar1
			// 
			toolBar1.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																																					 inspectToolBarButton,
																																					 uploadToolBarButton,
																																					 downloadToolBarButton,
																																					 pauseToolBarButton,
																																					 resumeToolBarButton,
																																					 deleteToolBarButton});
			toolBar1.DropDownArrows = true;
			toolBar1.ImageList = imageList1;
			toolBar1.Location = new System.Drawing.Point(0, 0);
			toolBar1.Name = "toolBar1";
			toolBar1.ShowToolTips = true;
			toolBar1.Size = new System.Drawing.Size(592, 58);
			toolBar1.TabIndex = 6;
			toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// inspectToolBarButton
			// 
			inspectToolBarButton.ImageIndex = 0;
			inspectToolBarButton.Text = "Inspect Dictionary";
			inspectToolBarButton.ToolTipText = "Opens the shared dictionary inspector so that you can open or close the connection.";
			// 
			// uploadToolBarButton
			// 
			uploadToolBarButton.ImageIndex = 1;
			uploadToolBarButton.Text = "Upload";
			uploadToolBarButton.ToolTipText = "Uploads a file from your computer to the server so others can download it.";
			// 
			// downloadToolBarButton
			// 
			downloadToolBarButton.ImageIndex = 2;
			downloadToolBarButton.Text = "Download";
			downloadToolBarButton.ToolTipText = "Downloads a file from the server and saves it as a file on your computer.";
			// 
			// pauseToolBarButton
			// 
			pauseToolBarButton.ImageIndex = 3;
			pauseToolBarButton.Text = "Pause";
			pauseToolBarButton.ToolTipText = "Pauses the selected transfers (or all transfers if none selected).";
			// 
			// resumeToolBarButton
			// 
			resumeToolBarButton.ImageIndex = 4;
			resumeToolBarButton.Text = "Resume";
			resumeToolBarButton.ToolTipText = "Resumes the selected paused transfers (or all paused transfers if none selected).";
			// 
			// deleteToolBarButton
			// 
			deleteToolBarButton.ImageIndex = 5;
			deleteToolBarButton.Text = "Delete";
			deleteToolBarButton.ToolTipText = "Deletes the selected files from the server so that no one can download them any more.";
			// 
			// statusBar1
			// 
			statusBar1.Location = new System.Drawing.Point(0, 543);
			statusBar1.Name = "statusBar1";
			statusBar1.Size = new System.Drawing.Size(592, 22);
			statusBar1.TabIndex = 7;
			statusBar1.Text = "Not Connected";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(592, 565);
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.statusBar1);
			this.Controls.Add(this.toolBar1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.Text = "Shared Dictionary File Swapper";
			this.Load += new System.EventHandler(this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.subscr)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region Display Server Operations

		/// <summary>
		/// The same instance serves as the row's Tag and as an entry in transfers, so a lookup
		/// starting from either side reaches the transfer, its path and its row.
		/// </summary>
		private sealed class ListViewTagData
		{
			public readonly FileTransfer FileTransfer;
			public readonly string Path;
			public readonly ListViewItem ListViewItem;
			public ListViewTagData(FileTransfer fileTransfer, string path, ListViewItem lvi)
			{
				this.FileTransfer = fileTransfer;
				this.Path = path;
				this.ListViewItem = lvi;
			}
		}

		/// <summary>
		/// Gives the text for the Status column. Any status outside the five listed throws
		/// ArgumentException, and that exception would surface from DescribeFileTransfer and
		/// FileTransfer_StatusChanged.
		/// </summary>
		private static string GetFileTransferStatusText(FileTransfer ft)
		{
			switch (ft.Status)
			{
				case FileTransferStatus.Cancelled: return "Cancelled";
				case FileTransferStatus.Completed: return "Completed";
				case FileTransferStatus.Paused: return "Paused";
				case FileTransferStatus.Transfering: return "Transfering";
				case FileTransferStatus.NotStarted: return "Not Started";
				default: throw new ArgumentException("Unknown FileTransferStatus");
			}
		}

		/// <summary>
		/// The pause and resume toolbar buttons look at every transfer, while the matching menu
		/// items look only at selected rows, because Pause and Resume fall back to all transfers
		/// when nothing is selected. Download and Delete depend only on the selection.
		/// </summary>
		private void EnableDisableToolbarButtons()
		{
			bool resumable = false;
			bool pausable = false;
			bool selectedResumable = false;
			bool selectedPausable = false;
			bool downloadable = false;
			// Delete needs only a selection, with no check on direction or status.
			bool mayBeDeletable = listView1.SelectedItems.Count > 0;
			foreach (ListViewTagData tag in transfers)
			{
				if (tag.FileTransfer.Status == FileTransferStatus.Paused)
					resumable = true;
				else if (tag.FileTransfer.Status == FileTransferStatus.Transfering)
					pausable = true;
			}
			foreach (ListViewItem item in listView1.SelectedItems)
			{
				ListViewTagData tag = item.Tag as ListViewTagData;
				// Uses the same rule as Download: only a download that is not started, cancelled
				// or completed can be saved, so paused or transferring rows never enable it.
				if (tag.FileTransfer.Direction == FileTransferDirection.Download
					&& (tag.FileTransfer.Status == FileTransferStatus.NotStarted || tag.FileTransfer.Status == FileTransferStatus.Cancelled || tag.FileTransfer.Status == FileTransferStatus.Completed)
					)
					downloadable = true;
				if (tag.FileTransfer.Status == FileTransferStatus.Paused)
					selectedResumable = true;
				else if (tag.FileTransfer.Status == FileTransferStatus.Transfering)
					selectedPausable = true;

			}
			pauseToolBarButton.Enabled = pausable;	// Enables only if there is at least one transfer in progress.
			pauseMenuItem.Enabled = selectedPausable;	// Enables only if there is at least one selected transfer in progress.
			resumeToolBarButton.Enabled = resumable;		// Enables only if there is a least one paused transfer.
			resumeMenuItem.Enabled = selectedResumable;	// Enables only if there is at least one selected paused transfer.
			deleteToolBarButton.Enabled = mayBeDeletable;	// Enables only if there is at least one selected transfer.
			deleteMenuItem.Enabled = mayBeDeletable;
			downloadToolBarButton.Enabled = downloadable;	// Enables only if at least one selected download is not in progress.
			downloadMenuItem.Enabled = downloadable;
		}

		#endregion

		#region Operations

		/// <summary>
		/// Opens the shared dictionary inspector so that the user can open or close the connection to the server.
		/// </summary>
		private void Inspect()
		{
			// An already open inspector is reused and brought forward instead of creating a second
			// window.
			if (inspector == null)
			{
				inspector = DictionaryInspector.CreateDictionaryInspectorForm(this.sd);
				inspector.Closed += new EventHandler(this.inspector_Closed);
			}
			inspector.Show();
			inspector.BringToFront();
		}

		/// <summary>
		/// Prompts the user to upload a file to the server.
		/// </summary>
		private void Upload()
		{
			// Cancelling the dialog adds nothing to the dictionary.
			if (DialogResult.OK == openFileDialog1.ShowDialog(this))
				{
					FileTransfer ft = new FileTransfer(openFileDialog1.FileName);
					// Stores the transfer in the shared dictionary under its Id string. No row is
					// added here; the row appears when subscr reports the Added notification.
					sd[ft.Id.ToString()] = ft;
				}
		}

		/// <summary>
		/// Download the selected files on the client.
		/// </summary>
		private void Download()
		{
			// Eligible rows are gathered first, so the save dialogs below loop over a fixed list
			// rather than the live selection.
			ArrayList itemsToDownload = new ArrayList();
			foreach (ListViewItem item in listView1.SelectedItems)
			{
				ListViewTagData tag = item.Tag as ListViewTagData;
				if (tag.FileTransfer.Direction == FileTransferDirection.Download 
					&& (tag.FileTransfer.Status == FileTransferStatus.NotStarted 
					|| tag.FileTransfer.Status == FileTransferStatus.Cancelled  
					|| tag.FileTransfer.Status == FileTransferStatus.Completed )
					)
					itemsToDownload.Add(tag);
			}
			foreach (ListViewTagData tagData in itemsToDownload)
			{
				// Prefills the save dialog with the transfer's own file name.
				saveFileDialog1.FileName = tagData.FileTransfer.FileName;
				// Cancelling one save dialog stops the rest. For example, with three eligible rows
				// and a cancel on the second, the third is never offered.
				if (DialogResult.OK == saveFileDialog1.ShowDialog(this))
				{
					tagData.FileTransfer.SaveAs(saveFileDialog1.FileName);
				}
				else break;
			}
		}

		/// <summary>
		/// Pauses all of the selected (or all if none selected) transfers which are in progress.
		/// </summary>
		private void Pause()
		{
			// With a selection, only the selected rows that are transferring are paused. With no
			// selection, every transferring entry in transfers is paused. Rows with any other
			// status are skipped.
			if (listView1.SelectedItems.Count > 0)
			{
				foreach (ListViewItem lvi in listView1.SelectedItems)
				{
					ListViewTagData tag = lvi.Tag as ListViewTagData;
					if (FileTransferStatus.Transfering == tag.FileTransfer.Status)
					{
						tag.FileTransfer.Pause();
					}
				}
			}
			else
			{
				foreach (ListViewTagData tag in transfers)
				{
					if (FileTransferStatus.Transfering == tag.FileTransfer.Status)
					{
						tag.FileTransfer.Pause();
					}
				}
			}
		}

		/// <summary>
		/// Resumes all of the selected (or all if none selected) transfers which are paused.
		/// </summary>
		private void Resume()
		{
			// Follows the same selection-or-all rule as Pause, but acts only on transfers whose
			// status is Paused.
			if (listView1.SelectedItems.Count > 0)
			{
				foreach (ListViewItem lvi in listView1.SelectedItems)
				{
					ListViewTagData tag = lvi.Tag as ListViewTagData;
					if (FileTransferStatus.Paused == tag.FileTransfer.Status)
					{
						tag.FileTransfer.Resume();
					}
				}
			}
			else
			{
				foreach (ListViewTagData tag in transfers)
				{
					if (FileTransferStatus.Paused == tag.FileTransfer.Status)
					{
						tag.FileTransfer.Resume();
					}
				}
			}
		}

		/// <summary>
		/// Deletes the selected files so that no one can download them.
		/// </summary>
		private void Delete()
		{
			// Paths are collected before any Remove call, so the removal loop does not depend on
			// SelectedItems while Removed notifications take rows away.
			ArrayList itemsToDelete = new ArrayList();
			foreach (ListViewItem item in listView1.SelectedItems)
			{
				ListViewTagData tag = item.Tag as ListViewTagData;
				itemsToDelete.Add(tag.Path);
			}
			foreach (string path in itemsToDelete)
			{
				// Removes only the dictionary entry. The row and its transfers entry are dropped
				// in subscr_Notified when the Removed notification arrives.
				sd.Remove(path);
			}
		}

		#endregion
		#region Event Management

		//////// Toolbar and Menu Item Events

		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// Chooses the action by which button was clicked; a click on any other button does
			// nothing.
			if (inspectToolBarButton == e.Button)
				Inspect();
			else if (uploadToolBarButton == e.Button)
				Upload();
			else if (downloadToolBarButton == e.Button)
				Download();
			else if (pauseToolBarButton == e.Button)
				Pause();
			else if (resumeToolBarButton == e.Button)
				Resume();
			else if (deleteToolBarButton == e.Button)
				Delete();
		}

		private void inspector_Closed(object sender, System.EventArgs e)
		{
			inspector = null;
		}

		/// <summary>
		/// A change of selection alters which menu items and which download and delete buttons
		/// apply.
		/// </summary>
		private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			EnableDisableToolbarButtons();
		}

		/// <summary>
		/// Added builds the row, stores the tag in both transfers and the row's Tag, then
		/// subscribes to the transfer's events. Changed throws NotSupportedException. Removed finds
		/// the tag by its dictionary path and drops it from both places.
		/// </summary>
		private void subscr_Notified(object sender, MeldaRel.Networking.SubscriptionEventArgs e)
		{
			FileTransfer ft = e.Value as FileTransfer;
			switch (e.Reason)
			{
				case SubscriptionNotification.Added:
					ListViewItem lvi = new ListViewItem(DescribeFileTransfer(ft));
					ListViewTagData lvd = new ListViewTagData(ft, e.Path, lvi);
					transfers.Add(lvd);
					lvi.Tag = lvd;
					listView1.Items.Add(lvi);
					// The handlers are attached only after the tag is in transfers, so their
					// lookup by transfer can find it.
					lvd.FileTransfer.Progress += new EventHandler(this.FileTransfer_Progress);
					lvd.FileTransfer.StatusChanged += new EventHandler(this.FileTransfer_StatusChanged);
					break;
				case SubscriptionNotification.Changed:
					throw new NotSupportedException();
				case SubscriptionNotification.Removed:
					// The lookup is by path, because the notification's path is what identifies
					// the removed entry.
					lvd = GetListViewTagData(e.Path);
					transfers.Remove(lvd);
					listView1.Items.Remove(lvd.ListViewItem);
					break;
			}
		}

		/// <summary>
		/// Returns the first tag whose path is equal, or null when none matches.
		/// </summary>
		private ListViewTagData GetListViewTagData(string path)
		{
			foreach (ListViewTagData tag in transfers)
			{
				if (tag.Path == path)
					return tag;
			}
			return null;
		}

		/// <summary>
		/// Returns the first tag holding this transfer, or null. The progress and status handlers
		/// use the null result to skip a transfer whose row is gone.
		/// </summary>
		private ListViewTagData GetListViewTagData(FileTransfer ft)
		{
			foreach (ListViewTagData tag in transfers)
			{
				if (tag.FileTransfer == ft)
					return tag;
			}
			return null;
		}

		/// <summary>
		/// Gives the text for the Direction column; any unknown direction throws ArgumentException.
		/// </summary>
		private static string GetFileTransferDirectionText(FileTransfer ft)
		{
			switch (ft.Direction)
			{
				case FileTransferDirection.Upload: return "Upload";
				case FileTransferDirection.Download: return "Download";
				default: throw new ArgumentException("Unknown FileTransferDirection");
			}
		}

		/// <summary>
		/// Below the full length, the text shows a percentage and byte counts; for example, 250 of
		/// 1000 bytes gives "25% (250 of 1000 bytes)". Once BytesTransferred reaches Length, and
		/// always for a zero-length file, it shows 100%. A zero-length file never reaches the
		/// division.
		/// </summary>
		private static string GetFileTransferProgressText(FileTransfer ft)
		{
			if (ft.BytesTransferred < ft.Length)
			{
				return string.Format("{0}% ({1} of {2} bytes)"
					, ft.BytesTransferred * 100 / ft.Length
					, ft.BytesTransferred
					, ft.Length
					);
			}
			else
			{
				return string.Format("100% (all of {0} bytes)"
					, ft.Length
					);
			}
		}

		/// <summary>
		/// The element order must match the column headers: Id, file name, direction, status,
		/// progress. The event handlers rewrite SubItems[3] and SubItems[4] by these positions.
		/// </summary>
		private static string[] DescribeFileTransfer(FileTransfer ft)
		{
			return new string[]{
						ft.Id.ToString()
						, ft.FileName
						, GetFileTransferDirectionText(ft)
						, GetFileTransferStatusText(ft)
						, GetFileTransferProgressText(ft)
						};
		}

		private void FileTransfer_Progress(object sender, System.EventArgs e)
		{
			ListViewTagData tag = GetListViewTagData(sender as FileTransfer);
			// A deleted transfer has no row left to update.
			if (tag == null)
				return;
			// SubItems[4] is the Progress column.
			tag.ListViewItem.SubItems[4].Text = GetFileTransferProgressText(tag.FileTransfer);
		}

		private void FileTransfer_StatusChanged(object sender, System.EventArgs e)
		{
			ListViewTagData tag = GetListViewTagData(sender as FileTransfer);
			if (tag == null)
				return;
			// A status change can make pause, resume or download applicable, so the command state
			// is recomputed.
			tag.ListViewItem.SubItems[3].Text = GetFileTransferStatusText(tag.FileTransfer);
			EnableDisableToolbarButtons();
		}

		/// <summary>
		/// Each connection event only sets the status bar text, and sd_Closed restores the initial
		/// "Not Connected".
		/// </summary>
		private void sd_Opened(object sender, System.EventArgs e)
		{
			statusBar1.Text = @"Connected";
		}

		private void sd_Disconnected(object sender, MeldaRel.Networking.DisconnectedEventArgs e)
		{
			statusBar1.Text = @"Disconnecting...";
		}

		private void sd_Connected(object sender, System.EventArgs e)
		{
			// The Connected event shows "Connecting...", and "Connected" appears only when Opened
			// fires.
			statusBar1.Text = @"Connecting...";
		}

		private void sd_Closed(object sender, System.EventArgs e)
		{
			statusBar1.Text = @"Not Connected";
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Sets the starting state, so pause, resume, download and delete begin disabled while
			// the list is empty.
			EnableDisableToolbarButtons();
		}

		private void downloadMenuItem_Click(object sender, System.EventArgs e)
		{
			Download();
		}

		private void pauseMenuItem_Click(object sender, System.EventArgs e)
		{
			Pause();
		}

		private void resumeMenuItem_Click(object sender, System.EventArgs e)
		{
			Resume();
		}

		private void deleteMenuItem_Click(object sender, System.EventArgs e)
		{
			Delete();
		}

		#endregion

		#region Main Class

		/// <summary>
		/// Runs the file swapper form as the application's main window.
		/// </summary>
		public sealed class MainClass
		{
			private static MainForm f1;
			private static MainForm f2;

			/// <summary>
			/// Clears this form's field, and ends the message loop only once both fields are null.
			/// </summary>
			static void f1_Closed(object sender, EventArgs e)
			{
				f1 = null;
				if (f2 == null)
					Application.Exit();
			}

			/// <summary>
			/// Windows Forms and its common file dialogs need a single-threaded apartment.
			/// </summary>
			[STAThread]
			public static void Main(string[] args)
			{
				f1 = new MainForm();
				f1.Closed += new EventHandler(f1_Closed);
				f1.Show();

				f2 = null;

				// Run without a form argument keeps the message loop going after f1 closes. It
				// ends only when a Closed handler calls Application.Exit.
				Application.Run();
			}

			static void f2_Closed(object sender, EventArgs e)
			{
				f2 = null;
				if (f1 == null)
					Application.Exit();
			}
		}

		#endregion
	}
}
