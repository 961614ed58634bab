/*
 * Checks that MacBrowsePlatform.InitializeFactoryAsync unpacks an engine tar archive found at the
 * path GetFactoryArchivePath gives. Each test builds content in a fresh temp folder, packs it with
 * the system tar tool, points FactoryArchiveBasePath at that folder and installs the platform as
 * XBrowsePlatform.Current. It then reads the files back from the dot-prefixed folder beside the
 * archive. The collection attribute makes xUnit run these tests one at a time with other classes
 * in that collection, since Current is set on the type.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Skybound.XBrowse;
using Xunit;

namespace Skybound.Tests.XBrowse
{
	[Collection("XBrowsePlatform")]
	public class FactoryArchiveTests
	{
		[Fact]
		public async Task EngineArchiveIsUnpackedBesideItAndItsGzipEntriesExpanded()
		{
			// A random folder name keeps runs apart; the whole tree is deleted at the end.
			var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			// Creates content/Frameworks in one call; Parent gives the content folder that tar
			// runs in.
			var content = Directory.CreateDirectory(Path.Combine(root, "content", "Frameworks")).Parent.FullName;
			File.WriteAllText(Path.Combine(content, "Frameworks", "plain.txt"), "plain");
			// The compressed file holds three bytes, and after expansion they must read back as
			// the text asserted below.
			using (var gz = new GZipStream(File.Create(Path.Combine(content, "packed.txt.gz")), CompressionMode.Compress))
				gz.Write(new byte[] { 0x7A, 0x69, 0x70 }, 0, 3);

			var platform = new MacBrowsePlatform { FactoryArchiveBasePath = root };
			XBrowsePlatform.Current = platform;
			var archive = platform.GetFactoryArchivePath("Mozilla_61.0_Mac64");
			Directory.CreateDirectory(Path.GetDirectoryName(archive));
			// Naming the Frameworks folder puts a folder entry in the archive. UseShellExecute
			// false starts tar directly, and WaitForExit makes sure the archive is complete before
			// InitializeFactoryAsync reads it.
			using (var tar = Process.Start(new ProcessStartInfo("tar", $"-cf \"{archive}\" -C \"{content}\" Frameworks packed.txt.gz") { UseShellExecute = false }))
				tar.WaitForExit();

			Assert.True(await platform.InitializeFactoryAsync("Mozilla_61.0_Mac64"));
			// The archive is unpacked beside itself, into a folder named by the identity with a
			// leading dot.
			var folder = Path.Combine(Path.GetDirectoryName(archive), ".Mozilla_61.0_Mac64");
			Assert.Equal("plain", File.ReadAllText(Path.Combine(folder, "Frameworks", "plain.txt")));
			// The .gz entry must be expanded to packed.txt and must not stay compressed.
			Assert.Equal("zip", File.ReadAllText(Path.Combine(folder, "packed.txt")));
			// Unpacking alone is not enough here: for this content the platform is expected to
			// report that the factory process can't be launched.
			Assert.False(platform.CanLaunchFactoryProcess("Mozilla_61.0_Mac64"));
			Directory.Delete(root, true);
		}

		[Fact]
		public async Task EngineArchiveWithoutFolderEntriesIsUnpacked()
		{
			var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			var content = Directory.CreateDirectory(Path.Combine(root, "content", "Frameworks")).Parent.FullName;
			File.WriteAllText(Path.Combine(content, "Frameworks", "plain.txt"), "plain");

			var platform = new MacBrowsePlatform { FactoryArchiveBasePath = root };
			XBrowsePlatform.Current = platform;
			var archive = platform.GetFactoryArchivePath("Mozilla_61.0_Mac64");
			Directory.CreateDirectory(Path.GetDirectoryName(archive));
			// Naming the file alone puts no entry for its folder into the archive.
			using (var tar = Process.Start(new ProcessStartInfo("tar", $"-cf \"{archive}\" -C \"{content}\" Frameworks/plain.txt") { UseShellExecute = false }))
				tar.WaitForExit();

			// With no folder entry in the archive, unpacking must create Frameworks itself before
			// writing plain.txt into it.
			Assert.True(await platform.InitializeFactoryAsync("Mozilla_61.0_Mac64"));
			var folder = Path.Combine(Path.GetDirectoryName(archive), ".Mozilla_61.0_Mac64");
			Assert.Equal("plain", File.ReadAllText(Path.Combine(folder, "Frameworks", "plain.txt")));
			Directory.Delete(root, true);
		}
	}
}
