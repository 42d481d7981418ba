using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using Microsoft.CSharp;
using System.Windows;
using ICSharpCode.SharpZipLib.Core;

namespace FFVI_Explore
{
	/// <summary>
	/// Interface around executable generation.
	/// </summary>
	internal static class PatchInstaller
	{
		/// <summary>
		/// Namespace containing embedded resources
		/// </summary>
		private const string ResourceNamespace = "FFVI_Explore.DUMMY_SelfInstaller.";

		/// <summary>
		/// Compiles the installer code and its dependencies into a single executable.
		/// </summary>
		/// <param name="exePath">Full file path the outputted executable.</param>
		/// <param name="patchFilePath">Path to the installer's embedded patch.</param>
		internal static void Build(string exePath, string patchFilePath)
		{
			// The fixed folder name means every build reuses the same temp directory.
			string tempDirPath = Path.Combine(Path.GetTempPath(), "FFVI_Explore Installer");

			// extract icon file to temp directory
			string iconFile = ExtractResourceFile("PatchInstaller.ico", tempDirPath);

			// extract code files (and its dependencies) to temp directory
			List<String> codeFiles = new List<string>();
			codeFiles.Add(ExtractResourceFile("Program.cs", tempDirPath));

			// compile the code files
			Compile(exePath, iconFile, codeFiles.ToArray(), patchFilePath);

			// cleanup
			if (File.Exists(iconFile)) File.Delete(iconFile);
			
			// Directory.Delete without recursion requires an empty directory, so the files are
			// removed first.
			foreach (String file in Directory.GetFiles(tempDirPath))
			    if (File.Exists(file)) File.Delete(file);
			
			if (Directory.Exists(tempDirPath)) Directory.Delete(tempDirPath);
		}

		/// <summary>
		/// Extracts an embedded resource file to the given directory.
		/// </summary>
		/// <param name="resourceName">Name of the resource file.</param>
		/// <param name="toDir">Directory to extract resource to.</param>
		/// <returns>The path to the extracted file.</returns>
		private static String ExtractResourceFile(String resourceName, String toDir)
		{
			// check for target directory
			if (!Directory.Exists(toDir)) Directory.CreateDirectory(toDir);

			// extract file
			string filename = Path.Combine(toDir, resourceName);
			byte[] buffer = new byte[4096];
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The manifest resource name is the namespace prefix plus the file name, so both must
			// match how the files are embedded.
			using (Stream inputStream = assembly.GetManifestResourceStream(ResourceNamespace + resourceName))
				using (Stream outputStream = File.Create(filename))
					StreamUtils.Copy(inputStream, outputStream, buffer);

			// return path to extracted file
			return filename;
		}

		/// <summary>
		/// Combines the given code files and compiles it into an executable file.
		/// </summary>
		/// <param name="exeFilename">The output executable file name.</param>
		/// <param name="iconFilePath">Path to the icon file to use.</param>
		/// <param name="compileFiles">Files to compile.</param>
		/// <param name="patchFilePath">Path to the embedded patch to use.</param>
		private static void Compile(string exeFilename, string iconFilePath, string[] compileFiles, string patchFilePath)
		{
			var cp = new CompilerParameters();
			// winexe builds a GUI executable with no console window. The icon path is quoted so
			// paths with spaces still parse.
			cp.CompilerOptions = "/target:winexe /win32icon:\"" + iconFilePath + "\"";
			cp.GenerateExecutable = true;
			cp.IncludeDebugInformation = false;
			cp.OutputAssembly = exeFilename;
			cp.GenerateInMemory = false;
			cp.ReferencedAssemblies.Add("System.dll");
			cp.ReferencedAssemblies.Add("System.Drawing.dll");
			cp.ReferencedAssemblies.Add("System.Windows.Forms.dll");
			cp.ReferencedAssemblies.Add("FFVI.dll");
			// These libraries are embedded as resources so the single output file carries them
			// alongside the patch.
			cp.EmbeddedResources.Add("FFVI.dll");
			cp.EmbeddedResources.Add("ICSharpCode.SharpZipLib.dll");
			cp.EmbeddedResources.Add(patchFilePath);
			cp.TreatWarningsAsErrors = false;

			// compile code
			var provider = new CSharpCodeProvider();
			CompilerResults compileResult = provider.CompileAssemblyFromFile(cp, compileFiles);
			// On failure, errors go to compile_error.log beside the entry executable and a message
			// is shown. Nothing is thrown or returned.
			if (compileResult.Errors.HasErrors)
			{
				// display errors
				string errorFile = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath) + "/compile_error.log";
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < compileResult.Errors.Count; i++)
				{
					sb.Append("\n" + (i + 1).ToString() + ". Error in compiling:" + compileResult.Errors[i]);
				}
				File.WriteAllText(errorFile, sb.ToString());
				MessageBox.Show("Error creating executable. See compile_error.log for details.", "Compile Error", MessageBoxButton.OK);
			}
		}
	}
}
