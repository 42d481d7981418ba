// The self-applying patch. FFVI_Explore does not compile this file into itself: it embeds it, and
// PatchInstaller compiles it into an installer program with FFVI.dll, ICSharpCode.SharpZipLib.dll and
// patch.fep embedded, so that the installer is one file.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using FFVI;

namespace FFVI_Explore.SelfInstaller
{
	static class Program
	{
		const string PatchResourceName = "patch.fep";
		const string TempPatchDir = "FFVI_Explore SelfInstaller";

		[STAThread]
		static void Main()
		{
			// FFVI.dll and ICSharpCode.SharpZipLib.dll are resources of this program, not files beside it
			AppDomain.CurrentDomain.AssemblyResolve += LoadEmbeddedAssembly;

			Application.EnableVisualStyles();
			using (var dialog = new OpenFileDialog())
			{
				dialog.Title = "Select the main.obb file to patch";
				dialog.Filter = "FFVI Archive (main.obb)|main.obb|OBB Archives (*.obb)|*.obb";
				if (dialog.ShowDialog() == DialogResult.OK)
					MessageBox.Show(ApplyPatch(dialog.FileName), "FFVI Patch");
			}
		}

		static Assembly LoadEmbeddedAssembly(object sender, ResolveEventArgs args)
		{
			string resourceName = new AssemblyName(args.Name).Name + ".dll";
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				if (stream == null)
					return null;

				byte[] bytes = new byte[stream.Length];
				stream.Read(bytes, 0, bytes.Length);
				return Assembly.Load(bytes);
			}
		}

		/// <summary>
		/// Applies the embedded patch to the archive at the given path and saves it there.
		/// </summary>
		/// <returns>The message to show the user.</returns>
		static string ApplyPatch(string obbPath)
		{
			var archive = new FFVI.Obb.Obb(obbPath);
			if (!archive.IsValid)
				return string.Format("{0} is not a valid OBB archive; nothing was changed.", obbPath);

			Patch patch;
			using (Stream patchStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PatchResourceName))
				patch = Patch.Deserialize(patchStream, TempPatchDir);

			var missingFiles = patch.ApplyPatchToObb(archive);
			if (missingFiles.Count > 0)
				return "The patch could not be applied; nothing was changed:\n" + string.Join("\n", missingFiles.ToArray());

			archive.Serialize(obbPath);
			return "The patch was applied to " + obbPath;
		}
	}
}
