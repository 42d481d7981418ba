using Plossum.CommandLine;

namespace FFVI_Explore.CommandLine
{
	/// <summary>
	/// The command-line manager reads the public fields below as options.
	/// </summary>
	[CommandLineManager(ApplicationName = "FFVI_Explore", Copyright = "Copyright (c) Sam Porter")]
	class CLOptions
	{
		/// <summary>
		/// Stays null when the option is not given.
		/// </summary>
		[CommandLineOption(Description = "Defines the full path to the specific FFVI main.obb file to use")]
		public string MainObbPath;

		[CommandLineOption(Description = "Convert the loaded main.obb file into modding mode")]
		public bool ModdingMode;

		[CommandLineOption(Description = "Quit FFVI_Explore after completing other command line actions")]
		public bool Quit;
	}
}
