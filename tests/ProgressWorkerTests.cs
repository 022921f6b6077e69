/*
 * Tests ProgressWorker from one background UI thread. Run queues an action there that starts a
 * message loop on a fresh main form and calls RunProgressWork from that form's Shown handler. A 20
 * ms timer looks for an open ProgressForm and lets the test read or click its controls. When the
 * test is done with the window, the timer sets Seen, and the work delegates wait on Seen so they
 * end only after that. Run blocks the test thread until the loop exits, checks that no exception
 * escaped it, and returns the result captured inside the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
namespace Oblador.Controls.Tests
{
	// One class, so xunit runs the tests one at a time
	public class ProgressWorkerTests
	{
		// Mono's WindowsFormsSynchronizationContext posts to the first UI thread only, so all tests share one
		private static readonly BlockingCollection<Action> UiThread = StartUiThread();
		/// <summary>
		/// xunit creates a new class instance for each test, so each test gets a fresh worker and
		/// its own Seen.
		/// </summary>
		private readonly ProgressWorker Worker = new ProgressWorker();
		private readonly ManualResetEventSlim Seen = new ManualResetEventSlim();

		// Calls RunProgressWork from a main window's Shown handler under Application.Run, as a program does;
		// while a progress window is open, hands it to onWindow every 20 ms until that returns true, then sets Seen.
		private ProgressWorkResult Run(Func<Form, ProgressWorkResult> call, Func<ProgressForm, bool> onWindow)
		{
			ProgressWorkResult result = ProgressWorkResult.Error;
			Exception failure = null;
			var ended = new ManualResetEventSlim();
			// Seen is cleared so that a second Run in the same test does not start with it already
			// set, which would end the work before the window is inspected.
			Seen.Reset();
			UiThread.Add(() =>
			{
				var main = new Form();
				var timer = new System.Windows.Forms.Timer { Interval = 20 };
				timer.Tick += (sender, e) =>
				{
					// Polling Application.OpenForms finds the progress window without needing a
					// reference to it from ProgressWorker.
					ProgressForm window = Application.OpenForms.OfType<ProgressForm>().FirstOrDefault();
					if (window != null && onWindow(window))
					{
						timer.Stop();
						Seen.Set();
					}
				};
				main.Shown += (sender, e) =>
				{
					// The timer starts before call because call does not return from Shown until
					// the work ends. Its ticks must still arrive during the call for the window to
					// be seen.
					timer.Start();
					result = call(main);
					// The window is closed once the work has ended
					Assert.Empty(Application.OpenForms.OfType<ProgressForm>());
					main.Close();
				};
				try
				{
					// Application.Run returns once main.Close ends the loop. Because of
					// ThrowException mode, an exception from a handler, including a failed Assert,
					// leaves here and is stored as failure.
					Application.Run(main);
				}
				catch (Exception e)
				{
					failure = e;
				}
				ended.Set();
			});
			// The 20-second limit makes a hung run fail the test instead of blocking it forever.
			Assert.True(ended.Wait(20000));
			Assert.Null(failure);
			return result;
		}

		private static BlockingCollection<Action> StartUiThread()
		{
			var work = new BlockingCollection<Action>();
			new Thread(() =>
			{
				// An exception in the UI thread's handlers leaves Application.Run
				Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
				// Runs the queued actions in order for the life of the thread. IsBackground keeps
				// this endless loop from holding the process open.
				foreach (Action action in work.GetConsumingEnumerable())
				{
					action();
				}
			}) { IsBackground = true }.Start();
			return work;
		}

		private static T Find<T>(Form window) where T : Control
		{
			return window.Controls.OfType<T>().Single();
		}

		[Fact]
		public void SlowWorkShowsWindowWithProgressAndSucceeds()
		{
			string caption = null, message = null;
			int value = -1;
			ProgressWorkResult result = Run(main => Worker.RunProgressWork((sender, e) =>
			{
				// Reports made before the window opens are not shown, so report until it is seen
				while (!Seen.Wait(20))
				{
					Worker.ReportProgress(40, "Step 2 of 5");
				}
			}, "Copying"), window =>
			{
				caption = window.Text;
				message = Find<Label>(window).Text;
				value = Find<ProgressBar>(window).Value;
				// Returning false keeps polling until a report has reached the label, so all three
				// values are read after that report.
				return message != "";
			});
			Assert.Equal(ProgressWorkResult.Success, result);
			Assert.Null(Worker.Error);
			Assert.Equal("Copying", caption);
			Assert.Equal("Step 2 of 5", message);
			Assert.Equal(40, value);
		}

		[Fact]
		public void RunWithoutDelegateRunsDoWorkHandlersAlsoAfterDelegateRun()
		{
			int handlerRuns = 0, delegateRuns = 0;
			Worker.DoWork += (sender, e) => handlerRuns++;
			ProgressWorkResult result = Run(main =>
			{
				Worker.RunProgressWork((sender, e) => delegateRuns++, "Delegate");
				Assert.Equal(0, handlerRuns);
				return Worker.RunProgressWork("Handlers");
			}, window => true);
			Assert.Equal(ProgressWorkResult.Success, result);
			Assert.Equal(1, delegateRuns);
			Assert.Equal(1, handlerRuns);
		}

		[Fact]
		public void CancelButtonCancelsOnceAndIsDisabledWithoutCancellationSupport()
		{
			bool enabledAfterClick = true;
			ProgressWorkResult result = Run(main => Worker.RunProgressWork((sender, e) =>
			{
				// The loop ends when the click sets CancellationPending or the window has been
				// seen. The empty body only repeats the 10 ms wait.
				while (!Worker.CancellationPending && !Seen.Wait(10))
				{
				}
				e.Cancel = Worker.CancellationPending;
			}, "Cancel me"), window =>
			{
				Button cancel = Find<Button>(window);
				// The test expects the button to be disabled right after this single click.
				cancel.PerformClick();
				enabledAfterClick = cancel.Enabled;
				return true;
			});
			Assert.Equal(ProgressWorkResult.Canceled, result);
			Assert.False(enabledAfterClick);

			bool enabled = true;
			Worker.WorkerSupportsCancellation = false;
			result = Run(main => Worker.RunProgressWork((sender, e) => Seen.Wait(10000), "No cancel"), window =>
			{
				enabled = Find<Button>(window).Enabled;
				return true;
			});
			Assert.Equal(ProgressWorkResult.Success, result);
			Assert.False(enabled);
		}

		[Fact]
		public void ThrowingWorkReturnsErrorWithItsException()
		{
			var error = new InvalidOperationException("Disk full");
			ProgressWorkResult result = Run(main => Worker.RunProgressWork((sender, e) =>
			{
				Seen.Wait(10000);
				// The work throws only after the window has been seen, so the error path is taken
				// while the window is open.
				throw error;
			}, "Failing"), window => true);
			Assert.Equal(ProgressWorkResult.Error, result);
			Assert.Same(error, Worker.Error);
		}

		[Fact]
		public void QuickWorkOpensNoWindowAndReturnsItsResult()
		{
			// A window shown within the work's 300 ms would be seen and end the work with Success
			Worker.QuickActionMs = 1000;
			// e.Cancel becomes true when Seen stays unset for 300 ms. Canceled together with an
			// unset Seen therefore shows that no window opened.
			ProgressWorkResult result = Run(main => Worker.RunProgressWork((sender, e) => e.Cancel = !Seen.Wait(300), "Quick"), window => true);
			Assert.Equal(ProgressWorkResult.Canceled, result);
			Assert.False(Seen.IsSet);
		}

		[Fact]
		public void AppRunAndOwnerFormOverloadsShowStyledWindowAndReturnResult()
		{
			ProgressBarStyle style = ProgressBarStyle.Blocks;
			bool topMost = false;
			Worker.Style = ProgressBarStyle.Marquee;
			Worker.TopMost = true;
			ProgressWorkResult result = Run(main => Worker.RunProgressWork((sender, e) => Seen.Wait(10000), "App run", true), window =>
			{
				style = Find<ProgressBar>(window).Style;
				topMost = window.TopMost;
				return true;
			});
			Assert.Equal(ProgressWorkResult.Success, result);
			Assert.Equal(ProgressBarStyle.Marquee, style);
			Assert.True(topMost);

			Form mainForm = null, owner = null;
			result = Run(main =>
			{
				Worker.OwnerForm = mainForm = main;
				// Canceling after the window is seen makes this run return Canceled, which sets it
				// apart from the first run's Success.
				return Worker.RunProgressWork((sender, e) => e.Cancel = Seen.Wait(10000), "Owned");
			}, window =>
			{
				owner = window.Owner;
				return true;
			});
			Assert.Equal(ProgressWorkResult.Canceled, result);
			Assert.Same(mainForm, owner);
		}
	}
}
