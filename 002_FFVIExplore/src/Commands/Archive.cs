/*
 * Defines the archive actions as static routed UI commands, each with display text, a name and
 * Archive as owner type, so XAML bindings and handlers share one instance per action.
 */
using System.Windows.Input;

namespace FFVI_Explore.Commands
{
	/// <summary>
	/// Commands related to the archive.
	/// </summary>
	public static class Archive
	{
		public static readonly RoutedUICommand Extract = new RoutedUICommand("Extract", "Extract", typeof(Archive));
		public static readonly RoutedUICommand ExtractAll = new RoutedUICommand("Extract All", "ExtractAll", typeof(Archive));
		public static readonly RoutedUICommand Delete = new RoutedUICommand("Delete", "Delete", typeof(Archive));
		/// <summary>
		/// Its display text is in capitals and its name is ModdingMode rather than the field's
		/// name.
		/// </summary>
		public static readonly RoutedUICommand SwitchToModdingMode = new RoutedUICommand("MODDING MODE", "ModdingMode", typeof(Archive));
	}
}
