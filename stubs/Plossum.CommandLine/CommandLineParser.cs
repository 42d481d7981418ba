// Stand-in for Plossum.CommandLine, which no package registry here serves. It holds only what
// FFVI_Explore calls (CLOptions, MainWindow.ParseCommandLine): options are the public fields marked
// [CommandLineOption] of the options object, given as -FieldName; a bool field is a switch, any other
// field takes the next argument as its value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Plossum.CommandLine
{
	/// <summary>
	/// Names the program whose options a class holds.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CommandLineManagerAttribute : Attribute
	{
		public string ApplicationName { get; set; }
		public string Copyright { get; set; }
	}

	/// <summary>
	/// Marks a public field as a command line option.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class CommandLineOptionAttribute : Attribute
	{
		public string Description { get; set; }
	}

	/// <summary>
	/// Fills an options object from the process's command line.
	/// </summary>
	public class CommandLineParser
	{
		readonly object _options;
		readonly List<string> _errors = new List<string>();

		public CommandLineParser(object options)
		{
			_options = options;
			UsageInfo = new UsageInfo(_errors);
		}

		public UsageInfo UsageInfo { get; private set; }

		public bool HasErrors { get { return _errors.Count > 0; } }

		/// <summary>
		/// Parses the arguments the process was started with into the options object;
		/// what can't be parsed is recorded as an error.
		/// </summary>
		public void Parse()
		{
			var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
			var fields = _options.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
				.Where(f => f.IsDefined(typeof(CommandLineOptionAttribute), false)).ToList();

			for (int i = 0; i < args.Length; i++)
			{
				var field = args[i].StartsWith("-")
					? fields.FirstOrDefault(f => string.Equals(f.Name, args[i].TrimStart('-'), StringComparison.OrdinalIgnoreCase))
					: null;
				if (field == null)
					_errors.Add(string.Format("Unknown option \"{0}\"", args[i]));
				else if (field.FieldType == typeof(bool))
					field.SetValue(_options, true);
				else if (i + 1 < args.Length)
					field.SetValue(_options, Convert.ChangeType(args[++i], field.FieldType));
				else
					_errors.Add(string.Format("Missing value for option \"{0}\"", args[i]));
			}
		}
	}

	/// <summary>
	/// What the parser found wrong, as text.
	/// </summary>
	public class UsageInfo
	{
		readonly IList<string> _errors;

		internal UsageInfo(IList<string> errors)
		{
			_errors = errors;
		}

		/// <summary>
		/// Returns the errors, one a line, each wrapped at the given width.
		/// </summary>
		public string GetErrorsAsString(int width)
		{
			var lines = new List<string>();
			foreach (var error in _errors)
				for (int i = 0; i < error.Length; i += width)
					lines.Add(error.Substring(i, Math.Min(width, error.Length - i)));
			return string.Join(Environment.NewLine, lines);
		}
	}
}
