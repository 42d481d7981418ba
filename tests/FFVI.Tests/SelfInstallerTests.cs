/*
 * Builds a real installer from the Program.cs and icon that FFVI_Explore.exe carries as resources,
 * loads it and calls its private ApplyPatch by reflection, which skips the file dialog in Main.
 * The patch replaces a.txt with text and b.gz with text that must end up gzipped, and leaves c.txt
 * alone; an invalid archive must be refused and left untouched.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using Xunit;

namespace FFVI.Tests
{
	public class SelfInstallerTests
	{
		/// <summary>
		/// Compiles the installer as PatchInstaller.Build does (which shows a WPF MessageBox on errors and so
		/// can't run under Mono): the sources embedded in FFVI_Explore.exe, PatchInstaller.Compile's parameters.
		/// </summary>
		static string CompileInstaller(string patchFilePath, string dir)
		{
			var explore = typeof(FFVI_Explore.Config.ConfigFile).Assembly;
			// The compiler and /win32icon take file paths, so both resources are first written
			// into dir.
			string[] extracted = new[] { "Program.cs", "PatchInstaller.ico" }.Select(name =>
			{
				string path = Path.Combine(dir, name);
				using (var resource = explore.GetManifestResourceStream("FFVI_Explore.DUMMY_SelfInstaller." + name))
				using (var file = File.Create(path))
					resource.CopyTo(file);
				return path;
			}).ToArray();

			var cp = new CompilerParameters();
			// winexe builds a program that opens no console; the icon path is quoted in case the
			// temp path has spaces.
			cp.CompilerOptions = "/target:winexe /win32icon:\"" + extracted[1] + "\"";
			cp.GenerateExecutable = true;
			cp.OutputAssembly = Path.Combine(dir, "installer.exe");
			cp.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "FFVI.dll" });
			// Each file is embedded under its file name; Program looks the DLLs up by assembly
			// name plus ".dll" and the patch as "patch.fep", which is why the .fep is saved under
			// that name.
			cp.EmbeddedResources.AddRange(new[] { "FFVI.dll", "ICSharpCode.SharpZipLib.dll", patchFilePath });
			var result = new CSharpCodeProvider().CompileAssemblyFromFile(cp, extracted[0]);

			// On failure the message lists every compiler error.
			Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
			return cp.OutputAssembly;
		}

		[Fact]
		public void Installer_AppliesItsPatchToTheChosenArchive_AndRefusesAnInvalidOne()
		{
			string dir = TestFiles.NewFolder();
			string path = TestFiles.BuildObb(dir, TestFiles.WriteText(dir, "a.txt", "old a"),
				TestFiles.WriteGzip(dir, "b.gz", "old b"), TestFiles.WriteText(dir, "c.txt", "old c"));
			string patchDir = TestFiles.NewFolder();
			var patch = new Patch();
			patch.AddFile("a.txt", TestFiles.WriteText(patchDir, "new_a.txt", "new a"));
			patch.AddFile("b.gz", TestFiles.WriteText(patchDir, "new_b.txt", "new b"));
			string fep = Path.Combine(patchDir, "patch.fep");
			patch.Serialize(fep);

			// ApplyPatch is private and static, so it is found with NonPublic | Static and invoked
			// with a null target.
			var applyPatch = Assembly.LoadFrom(CompileInstaller(fep, TestFiles.NewFolder()))
				.GetType("FFVI_Explore.SelfInstaller.Program")
				.GetMethod("ApplyPatch", BindingFlags.NonPublic | BindingFlags.Static);
			// Text with no archive signature, for the refusal branch; its content is checked
			// unchanged afterwards.
			string invalid = TestFiles.WriteText(dir, "invalid.obb", "no archive");
			string outDir = Path.Combine(dir, "out");

			// as on a player's machine, with no filename list: the entries go by their hashes
			Assert.Contains("not a valid", (string)applyPatch.Invoke(null, new object[] { invalid }));
			Assert.Contains("applied", (string)applyPatch.Invoke(null, new object[] { path }));

			// Names are needed only now, to extract the entries under readable names.
			using (TestFiles.NameList("a.txt", "b.gz", "c.txt"))
				Assert.Equal(new[] { "a.txt", "b.gz", "c.txt" }, TestFiles.ExtractAll(path, outDir));

			Assert.Equal("no archive", File.ReadAllText(invalid));
			Assert.Equal("new a", File.ReadAllText(Path.Combine(outDir, "a.txt")));
			// b.gz was patched with plain text yet extracts decompressed as "b", so applying the
			// patch gzipped it.
			Assert.Equal("new b", File.ReadAllText(Path.Combine(outDir, "b")));
			Assert.Equal("old c", File.ReadAllText(Path.Combine(outDir, "c.txt")));
		}
	}
}
