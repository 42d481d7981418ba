using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace FFVI_Explore.Controls
{
	/// <summary>
	/// Interaction logic for ProgressDialog.xaml
	/// </summary>
	public partial class ProgressDialog : Window
	{
		public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(ProgressDialog), new UIPropertyMetadata(string.Empty));
		public string Caption { get { return (string)GetValue(CaptionProperty); } set { SetValue(CaptionProperty, value); } }

		readonly string _originalMessage;
		readonly Action _completeCallback;
		readonly object _workerArgument;
		readonly BackgroundWorker _worker;

		/// <summary>
		/// Creates a new ProgressDialog that runs the given action in a separate thread, while
		/// displaying a message to the user.<br />
		/// Create the dialog via a call to this method only.
		/// </summary>
		/// <param name="owner">The owner window for the modal dialog.</param>
		/// <param name="action">The action to run asynchronously.</param>
		/// <param name="caption">The caption of the dialog.</param>
		/// <param name="message">The message to display.</param>
		/// <param name="arg">An argument passed in to the worker action.</param>
		/// <param name="reportProgress">True to show the user the progress of the worker action.</param>
		/// <param name="completeCallback">Optional callback for when the worker completes, called on the UI thread.</param>
		public static void Execute(Window owner, Action<object, DoWorkEventArgs> action, string caption = "", string message = "", object arg = null, bool reportProgress = false, Action completeCallback = null)
		{
			// ShowDialog blocks until the worker finishes and the dialog closes, so Execute
			// returns only after the work is done.
			new ProgressDialog(owner, action, caption, message, arg, reportProgress, completeCallback).ShowDialog();
		}

		protected ProgressDialog(Window owner, Action<object, DoWorkEventArgs> action, string caption, string message, object arg, bool reportProgress, Action completeCallback)
		{
			InitializeComponent();
			Owner = owner;
			Caption = caption;
			_originalMessage = message;
			_completeCallback = completeCallback;
			_workerArgument = arg;
			_worker = new BackgroundWorker();
			_worker.DoWork += (sender, args) => action(sender, args);
			if (reportProgress)
			{
				_worker.WorkerReportsProgress = true;
				_worker.ProgressChanged += (sender, args) =>
				{
					if (args.UserState != null)
                    {
                        // An object[] fills one placeholder per element. Any other value fills
                        // only {0}.
                        if (args.UserState is Object[])
                            Message.Text = string.Format(_originalMessage, args.UserState as Object[]);
                        else
                            Message.Text = string.Format(_originalMessage, args.UserState);
                    }

					Progress.Value = args.ProgressPercentage;
				};
			}
			else
			{
				Progress.IsIndeterminate = true;
			}
			_worker.RunWorkerCompleted += (a, e) =>
				{
					// The error is shown before Close, so the message box still has a live owner.
					// The callback runs after Close, on the UI thread.
					if (e.Error != null) MessageBox.Show(this, e.Error.Message, "Error", MessageBoxButton.OK);
					Close();
					if (_completeCallback != null) _completeCallback();
				};
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// start the work
			_worker.RunWorkerAsync(_workerArgument);
		}
	}
}
