/*
 * Shows a small window whose button runs a twenty-step work through ProgressWorker, with this
 * window as its owner, and writes the returned result into a label.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace Oblador.Controls.Example
{
	/// <summary>
	/// Example window: a button runs a work through ProgressWorker, a label shows its result.
	/// </summary>
	public class MainForm : Form
	{
		private readonly Button RunButton = new Button { Text = "Run work", Location = new Point(12, 12), AutoSize = true };
		private readonly Label ResultLabel = new Label { Location = new Point(12, 50), AutoSize = true };

		public MainForm()
		{
			Text = "ProgressWorker example";
			ClientSize = new Size(320, 80);
			RunButton.Click += RunButton_Click;
			Controls.AddRange(new Control[] { RunButton, ResultLabel });
		}
		private void RunButton_Click(object sender, EventArgs e)
		{
			var worker = new ProgressWorker { OwnerForm = this };
			ProgressWorkResult result = worker.RunProgressWork((s, args) =>
			{
				// 20 steps of about 200 ms each
				for (int step = 1; step <= 20; step++)
				{
					// Setting args.Cancel before returning makes the run end as Canceled rather
					// than Success.
					if (worker.CancellationPending)
					{
						args.Cancel = true;
						return;
					}
					Thread.Sleep(200);
					// step * 5 spreads the 20 steps over 5 to 100 percent, so step 1 reports 5 and
					// step 20 reports 100.
					worker.ReportProgress(step * 5, "Step " + step + " of 20");
				}
			}, "Working");
			// Only the Error result comes with an exception in worker.Error; the other results
			// show their enum name, such as Canceled.
			ResultLabel.Text = result == ProgressWorkResult.Error ? "Error: " + worker.Error.Message : result.ToString();
		}
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
