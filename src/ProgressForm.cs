using System;
using System.Drawing;
using System.Windows.Forms;
namespace Oblador.Controls
{
	/// <summary>
	/// Modal window that ProgressWorker shows while its work runs.
	/// </summary>
	internal class ProgressForm : Form
	{
		private readonly ProgressBar Bar = new ProgressBar { Location = new Point(12, 12), Size = new Size(360, 23) };
		private readonly Label Message = new Label { Location = new Point(12, 44), Size = new Size(360, 20) };
		private readonly Button CancelBtn = new Button { Text = "Cancel", Location = new Point(297, 72) };

		/// <summary>
		/// Raised when the user clicks Cancel.
		/// </summary>
		public event EventHandler CancelClick;

		public ProgressForm(string caption)
		{
			Text = caption;
			// Only ProgressWorker closes the window, when the work has ended
			ControlBox = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			ClientSize = new Size(384, 107);
			CancelBtn.Click += (sender, e) => CancelClick?.Invoke(this, e);
			Controls.AddRange(new Control[] { Bar, Message, CancelBtn });
		}
		public ProgressBarStyle Style
		{
			get { return Bar.Style; }
			set { Bar.Style = value; }
		}
		public int Progress
		{
			set { Bar.Value = value; }
		}
		public string Label
		{
			set { Message.Text = value; }
		}
		public bool SupportsCancellation
		{
			set { CancelBtn.Enabled = value; }
		}
	}
}
