/*
 * Holds the patch window's actions as static read-only routed UI commands, each with display text,
 * a short name and Patch as owner type. WPF command bindings match commands by instance, so names
 * like Close or Open can repeat those of other classes.
 */
using System.Windows.Input;

namespace FFVI_Explore.Commands
{
	/// <summary>
	/// Commands related to the patch window.
	/// </summary>
	public static class Patch
	{
		/// <summary>
		/// None of these commands is given input gestures here, so none has a keyboard shortcut
		/// unless one is added to its InputGestures.
		/// </summary>
		public static readonly RoutedUICommand New = new RoutedUICommand("New Patch", "New", typeof(Patch));
		public static readonly RoutedUICommand Open = new RoutedUICommand("Open Patch", "Open", typeof(Patch));
		public static readonly RoutedUICommand Save = new RoutedUICommand("Save Patch", "Save", typeof(Patch));
		public static readonly RoutedUICommand SaveSelfApplying = new RoutedUICommand("Save Self-Applying Patch", "SaveSelfApplying", typeof(Patch));
		public static readonly RoutedUICommand Close = new RoutedUICommand("Close Patch", "Close", typeof(Patch));
		public static readonly RoutedUICommand Apply = new RoutedUICommand("Apply Patch", "Apply", typeof(Patch));
		public static readonly RoutedUICommand DeleteEntry = new RoutedUICommand("Delete Entry", "DeleteEntry", typeof(Patch));
		public static readonly RoutedUICommand SelectInternalPath = new RoutedUICommand("Select Internal Path", "SelectInternalPath", typeof(Patch));
		public static readonly RoutedUICommand BrowseEntry = new RoutedUICommand("Browse Entry", "BrowseEntry", typeof(Patch));
	}
}
