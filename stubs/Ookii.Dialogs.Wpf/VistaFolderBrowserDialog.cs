// Stand-in for Ookii.Dialogs.Wpf, which no package registry here serves. It holds only what
// FFVI_Explore calls (MainWindow.AskUserForDirectory) and hands the work on to the folder dialog
// of Windows Forms.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
	/// <summary>
	/// Lets the user pick a folder.
	/// </summary>
	public class VistaFolderBrowserDialog
	{
		/// <summary>
		/// Text shown above the folder tree.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// The folder the user picked.
		/// </summary>
		public string SelectedPath { get; set; }

		/// <summary>
		/// Shows the dialog.
		/// </summary>
		/// <returns>True when the user picked a folder, false when the dialog was cancelled.</returns>
		public bool? ShowDialog()
		{
			using (var dialog = new FolderBrowserDialog { Description = Description, SelectedPath = SelectedPath ?? string.Empty })
			{
				if (dialog.ShowDialog() != DialogResult.OK) return false;

				SelectedPath = dialog.SelectedPath;
				return true;
			}
		}
	}
}
