/*
 * Shows a fixed modal dialog that asks for a shared dictionary URL. Its static Show hands the
 * caller's string in and writes the edited text back only on OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MeldaRel.Networking
{
	/// <summary>
	/// Asks the user for a shared dictionary URL.
	/// </summary>
	public class UrlPrompt : Form
	{
		private TextBox urlTextBox = new TextBox();

		private UrlPrompt(string url)
		{
			Label label = new Label();
			Button okButton = new Button();
			Button cancelButton = new Button();
			label.AutoSize = true;
			label.Location = new Point(8, 12);
			label.Text = "Shared dictionary URL (tcp://HOST:PORT or server://HOST:PORT):";
			urlTextBox.Location = new Point(8, 36);
			urlTextBox.Size = new Size(424, 20);
			urlTextBox.Text = url;
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(276, 68);
			okButton.Text = "OK";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(357, 68);
			cancelButton.Text = "Cancel";
			// Enter presses OK and Esc presses Cancel, and each button's DialogResult closes the
			// dialog.
			this.AcceptButton = okButton;
			this.CancelButton = cancelButton;
			this.ClientSize = new Size(440, 100);
			this.Controls.AddRange(new Control[] { label, urlTextBox, okButton, cancelButton });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Shared Dictionary URL";
		}

		/// <summary>
		/// Shows the prompt with url in its text box; OK writes the text back to url.
		/// </summary>
		public static DialogResult Show(ref string url)
		{
			// The dialog is disposed when Show returns, so the text box is read inside the using
			// block.
			using (UrlPrompt prompt = new UrlPrompt(url))
			{
				DialogResult result = prompt.ShowDialog();
				// Cancel or closing the window leaves url as it was.
				if (DialogResult.OK == result)
					url = prompt.urlTextBox.Text;
				return result;
			}
		}
	}
}
