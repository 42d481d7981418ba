/*
 * Holds the main window's routed UI commands as shared static instances owned by this class, ready
 * for command bindings to handle.
 */
using System.Windows.Input;

namespace FFVI_Explore.Commands
{
	/// <summary>
	/// Commands related to the main window.
	/// </summary>
	public static class MainWindow
	{
		public static readonly RoutedUICommand CloseArchive = new RoutedUICommand("Close Archive", "CloseArchive", typeof(MainWindow));
		public static readonly RoutedUICommand SelectOutputDir = new RoutedUICommand("Select Output Directory", "SelectOutputDir", typeof(MainWindow));
	}
}
