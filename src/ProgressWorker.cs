using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
namespace Oblador.Controls
{
	public class ProgressWorker : BackgroundWorker
	{
		private DoWorkEventHandler Work = null;
		private ProgressForm Pf = null;
		private Exception _Error = null;
		private ProgressWorkResult Result = ProgressWorkResult.Success;
		volatile private SynchronizationContext UIContext = null;

		/// <summary>
		/// Milliseconds to wait before showing the progress window.
		/// </summary>
		public ushort QuickActionMs { get; set; } = 50;
		public ProgressWorker() : base()
		{
			// Строим и настраиваем фоновый процесс
			WorkerSupportsCancellation = true;
			WorkerReportsProgress = true;
			Style = ProgressBarStyle.Blocks;
		}
		public Exception Error
		{
			get { return _Error; }
		}
		public bool TopMost { get; set; } = false;
		public ProgressBarStyle Style { get; set; }

		public Form OwnerForm { get; set; } = null;

		protected override void OnDoWork(DoWorkEventArgs e)
		{
			if (Work != null)
			{
				// Если для фоновой работы задан делегат 
				// выполняем его
				Work(this, e);
			}
			else
			{
				// В противном случае выполняем
				// метод предка
				base.OnDoWork(e);
			}
		}
		public ProgressWorkResult RunProgressWork(string caption)
		{
			return RunProgressWork(caption, false);
		}
		public ProgressWorkResult RunProgressWork(string caption, bool useAppRun)
		{
			//
			// Запускаем процесс снаружи
			// Результат его выполнения покажем позже
			//			
			RunWorkerAsync();

			//
			// Стараемся выждать QuickActionMs миллисекунд,
			// чтобы пользователь не заметил
			// запуск нашей формы
			int i = QuickActionMs / 10;
			// Each pass waits 10 ms, so the default 50 gives up to 5 passes, and values below 10
			// give none. DoEvents lets the completion queued to this thread run, which clears
			// IsBusy and sets Result.
			while (IsBusy && (i-- > 0))
			{
				// Подрыхнуть 10 мс
				System.Threading.Thread.Sleep(10);
				Application.DoEvents();
			}
			if (IsBusy)
			{
				// Пришло время рисовать

				// запомним проинициализированный
				// контекст синхронизации текущего
				// потока (UI), через этот контекст
				// мы будем общаться с формой
				UIContext = SynchronizationContext.Current;

				// Формируем нашу форму
				Pf = new ProgressForm(caption)
				{
					// Разместить окно поверх других? 
					TopMost = this.TopMost,
					// Режим индикации 
					Style = this.Style
				};

				// Свяжем действие пользователя
				// из окна со своим делегатом
				Pf.CancelClick += pf_CancelClick;

				// Зададим способность окна
				// к отмене действия
				Pf.SupportsCancellation = this.WorkerSupportsCancellation;

				//
				// Отображаем окно по своему усмотрению
				if (useAppRun)
				{
					Application.Run(Pf);
				}
				else
				{
					// Простее, надёжнее
					if (OwnerForm == null)
					{
						Pf.ShowDialog();
					}
					else
					{
						Pf.ShowDialog(OwnerForm);
					}
				}

				// После завершения рабочего потока будет
				// закрыта форма (метод OnRunWorkerCompleted())
				// А здесь делаем уборку памяти
				Pf.Dispose();
				Pf = null;
				UIContext = null;
			}
			return Result;
		}
		public ProgressWorkResult RunProgressWork(DoWorkEventHandler work, string caption)
		{
			// Свяжем делегат с нашим рабочим процессом
			Work = work;
			// И запустим его на выполнение
			return RunProgressWork(caption);
		}
		public ProgressWorkResult RunProgressWork(DoWorkEventHandler work, string caption, bool useAppRun)
		{
			// Свяжем делегат с нашим рабочим процессом
			Work = work;
			// И запустим его на выполнение
			return RunProgressWork(caption, useAppRun);
		}
		protected override void OnProgressChanged(ProgressChangedEventArgs e)
		{
			if (UIContext != null)
			{
				// С помощью средств синхронизации
				// выполняем доступ к потоку формы
				// (the form is taken now: Pf may be cleared before the update runs)
				ProgressForm pf = Pf;
				UIContext.Post(delegate
				{
					pf.Progress = e.ProgressPercentage;
					// Если передана строка с информацией,
					if (e.UserState != null)
					{
						// покажем её пользователю
						pf.Label = e.UserState.ToString();
					}
				}, null);
			}
			base.OnProgressChanged(e);
		}
		private void pf_CancelClick(object sender, EventArgs e)
		{
			// На кнопку формы среагировали:
			// передадим фоновому процессу запрос на отмену
			CancelAsync();
			// Cancellation takes effect only when the work sees CancellationPending and sets
			// e.Cancel; the button is disabled so the request is not repeated.
			Pf.SupportsCancellation = false;
		}
		protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
		{
			// Cleared so a later run without a delegate falls back to the DoWork event handlers.
			Work = null;

			// Фоновый рабочий процесс завершился,
			// сохраним ошибку для последующего анализа
			_Error = e.Error;

			// Cancellation is checked first, so it takes priority over an error.
			if (e.Cancelled)
			{
				Result = ProgressWorkResult.Canceled;
			}
			else if (e.Error != null)
			{
				Result = ProgressWorkResult.Error;
			}
			else
			{
				Result = ProgressWorkResult.Success;
			}
			// Pf is null when the work ended within the quick wait; Result is still set above for
			// RunProgressWork to return.
			if (Pf != null)
			{
				// Закрываем окно, так как процесс закончен
				Pf.Invoke(new MethodInvoker(() =>
				{
					// Closing the window ends ShowDialog or Application.Run, so RunProgressWork
					// can return Result.
					Pf.Close();
				}));
			}

			base.OnRunWorkerCompleted(e);
		}
	}

	/// <summary>
	/// Результат выполнения процесса в фоновом режиме
	/// </summary>
	public enum ProgressWorkResult
	{
		/// <summary>
		/// Достижение цели без осложнений 
		/// </summary>
		Success,

		/// <summary>
		/// Ошибка в процессе выполнения
		/// </summary>
		/// <remarks>Более подробную информацию смотреть в Error.Message</remarks>
		Error,

		/// <summary>
		/// Процесс был отменён
		/// </summary>
		Canceled
	}
}
