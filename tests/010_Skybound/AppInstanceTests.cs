/*
 * Compiles a one-line console program against the library's assembly, runs it under mono with a
 * fixed command line, and checks what AppInstance parsed from that child process's own arguments:
 * the unnamed arguments, the value of one named argument, and the data folder. The child writes
 * the three results joined by ';', so a single string comparison checks them all.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Skybound.ApplicationServices;
using Xunit;

namespace Skybound.Tests.Base
{
	public class AppInstanceTests
	{
		// AppInstance reads the process's own command line, so a small program is started with one.
		[Fact]
		public void SplitsArgumentsAndTakesDataFolderFromCommandLine()
		{
			var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			var exe = Path.Combine(dir, "child.exe");
			// The child is compiled against the library's assembly. The copy made after compiling
			// puts that assembly beside the executable so mono can load it when the child starts.
			var options = new CompilerParameters(new[] { typeof(AppInstance).Assembly.Location }, exe) { GenerateExecutable = true };
			var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options,
				"using Skybound.ApplicationServices; class P { static void Main() { System.Console.Write(string.Join(\"|\", AppInstance.UnnamedArguments) + \";\" + AppInstance.GetNamedArgument(\"mode\") + \";\" + AppInstance.DataFolder); } }");
			Assert.False(compiled.Errors.HasErrors);
			File.Copy(typeof(AppInstance).Assembly.Location, Path.Combine(dir, "Skybound.dll"));

			var data = Path.Combine(dir, "data");
			// Given "a.css -mode:x:y b.css -datafolder:…", the expected output shows three things.
			// The unnamed arguments keep their order with the dash arguments taken out. The named
			// value keeps everything after the first colon ("x:y"). The data folder argument is
			// quoted as one argument.
			var start = new ProcessStartInfo("mono", $"\"{exe}\" a.css -mode:x:y b.css \"-datafolder:{data}\"") { UseShellExecute = false, RedirectStandardOutput = true };
			using (var child = Process.Start(start))
			{
				var output = child.StandardOutput.ReadToEnd();
				child.WaitForExit();
				Assert.Equal($"a.css|b.css;x:y;{data}", output);
			}
			// The folder did not exist before the child ran, so the child's run created it.
			Assert.True(Directory.Exists(data));
			Directory.Delete(dir, true);
		}
	}
}
