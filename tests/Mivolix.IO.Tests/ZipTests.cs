/*
 * Round-trip tests for ZipHelper and ZipReader, each in its own temporary folder: MakeTree writes
 * known files, ZipTree archives them, and AssertTree compares an extracted folder against the
 * expected bytes. Archives are also cross-checked with System.IO.Compression in both directions,
 * and corrupt, escaping or deflated entries must be refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Mivolix.IO.Tests
{
	public class ZipTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own temporary folder,
		/// deleted recursively in Dispose.
		/// </summary>
		private string root = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		private Dictionary<string, byte[]> MakeTree()
		{
			// Keys are relative entry paths with forward slashes, covering an empty file, bytes 0
			// and 255, and a non-ASCII name in a subfolder.
			Dictionary<string, byte[]> files = new Dictionary<string, byte[]>{
				{"a.txt", Encoding.UTF8.GetBytes("hello")},
				{"empty.dat", new byte[0]},
				{"sub/README", new byte[]{0, 1, 2, 255}},
				{"sub/日本語.txt", Encoding.UTF8.GetBytes("こんにちは")},
			};
			foreach(KeyValuePair<string, byte[]> file in files){
				string path = Path.Combine(root, "tree", file.Key);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, file.Value);
			}
			return files;
		}

		private string ZipTree()
		{
			string zipFile = Path.Combine(root, "out.zip");
			ZipHelper zip = new ZipHelper();
			zip.ZipDirectory(Path.Combine(root, "tree"));
			zip.Save(zipFile);
			return zipFile;
		}

		private void AssertTree(Dictionary<string, byte[]> files, string dir)
		{
			// Comparing the file count first catches extra files that the per-file loop would
			// miss.
			Assert.Equal(files.Count, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
			foreach(KeyValuePair<string, byte[]> file in files){
				Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(dir, file.Key)));
			}
		}

		[Fact]
		public void ZipDirectoryWritesArchiveThatZipArchiveReads()
		{
			Dictionary<string, byte[]> files = MakeTree();
			// Two seconds of slack allow for zip timestamps, which have two-second resolution.
			DateTime before = DateTime.Now.AddSeconds(-2);
			string zipFile = ZipTree();
			DateTime after = DateTime.Now;

			using(ZipArchive archive = ZipFile.OpenRead(zipFile)){
				Assert.Equal(files.Count, archive.Entries.Count);
				foreach(ZipArchiveEntry entry in archive.Entries){
					using(MemoryStream ms = new MemoryStream()){
						entry.Open().CopyTo(ms);
						Assert.Equal(files[entry.FullName], ms.ToArray());
					}
					Assert.InRange(entry.LastWriteTime.DateTime, before, after);
				}
			}

			ZipHelper zip = new ZipHelper();
			// A trailing separator on the folder must not change entry names: every name must
			// still be a key of the tree.
			zip.ZipDirectory(Path.Combine(root, "tree") + Path.DirectorySeparatorChar);
			zip.Save(zipFile);
			using(ZipArchive archive = ZipFile.OpenRead(zipFile)){
				Assert.All(archive.Entries, entry => Assert.Contains(entry.FullName, files.Keys));
			}
		}

		[Fact]
		public void UnzipRestoresZippedTree()
		{
			Dictionary<string, byte[]> files = MakeTree();
			string zipFile = ZipTree();
			new ZipReader().Unzip(zipFile, Path.Combine(root, "dest"));
			AssertTree(files, Path.Combine(root, "dest"));

			// an empty entry streamed with a data descriptor, before the others
			string streamed = Path.Combine(root, "streamed.zip");
			// The hand-built entry is written ahead of the whole archive from ZipTree, so Unzip
			// must also extract the original entries that follow it.
			using(BinaryWriter bw = new BinaryWriter(File.Create(streamed))){
				bw.Write(0x04034b50);
				bw.Write((ushort)10);
				bw.Write((ushort)0x0808);
				bw.Write(new byte[18]);
				bw.Write((ushort)1);
				bw.Write((ushort)0);
				bw.Write((byte)'e');
				bw.Write(0x08074b50);
				bw.Write(new byte[12]);
				bw.Write(File.ReadAllBytes(zipFile));
			}
			new ZipReader().Unzip(streamed, Path.Combine(root, "streamed"));
			files.Add("e", new byte[0]);
			AssertTree(files, Path.Combine(root, "streamed"));
		}

		[Fact]
		public void UnzipWithNoFolderExtractsIntoCurrentFolder()
		{
			Dictionary<string, byte[]> files = MakeTree();
			string zipFile = ZipTree();
			string dest = Directory.CreateDirectory(Path.Combine(root, "dest")).FullName;
			string current = Environment.CurrentDirectory;
			// The current directory is process-wide, so it is restored in finally even if Unzip
			// throws.
			Environment.CurrentDirectory = dest;
			try{
				new ZipReader().Unzip(zipFile, null);
			}finally{
				Environment.CurrentDirectory = current;
			}
			AssertTree(files, dest);
		}

		[Fact]
		public void UnzipCreatesFolderEntries()
		{
			string zipFile = Path.Combine(root, "dirs.zip");
			using(ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create)){
				// Names ending in a slash are folder entries; dir/empty/ holds no files, so only
				// its own entry can create it.
				archive.CreateEntry("dir/", CompressionLevel.NoCompression);
				archive.CreateEntry("dir/empty/", CompressionLevel.NoCompression);
				using(Stream s = archive.CreateEntry("dir/a.txt", CompressionLevel.NoCompression).Open()){
					s.Write(Encoding.UTF8.GetBytes("hello"));
				}
			}
			new ZipReader().Unzip(zipFile, Path.Combine(root, "dest"));
			Assert.True(Directory.Exists(Path.Combine(root, "dest", "dir", "empty")));
			Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "dest", "dir", "a.txt")));
		}

		private string ArchiveOf(string entryName, CompressionLevel level)
		{
			string zipFile = Path.Combine(root, level + ".zip");
			using(ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create)){
				using(Stream s = archive.CreateEntry(entryName, level).Open()){
					s.Write(Encoding.UTF8.GetBytes("hello hello hello"));
				}
			}
			return zipFile;
		}

		[Fact]
		public void UnzipRefusesBadEntries()
		{
			string dest = Path.Combine(root, "dest");
			MakeTree();
			string zipFile = ZipTree();
			byte[] bytes = File.ReadAllBytes(zipFile);
			// Flips every bit of the first byte where hello appears in the archive, corrupting the
			// contents of a.txt, which Unzip must then reject.
			bytes[bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes("hello"))] ^= 0xff;
			File.WriteAllBytes(zipFile, bytes);
			Assert.Throws<InvalidDataException>(() => new ZipReader().Unzip(zipFile, dest));

			// An entry name that climbs out of the destination with ../ must be refused.
			Assert.Throws<InvalidDataException>(() => new ZipReader().Unzip(ArchiveOf("../x", CompressionLevel.NoCompression), dest));

			// A deflated entry is expected to raise NotSupportedException, unlike corrupt data or
			// bad names.
			Assert.Throws<NotSupportedException>(() => new ZipReader().Unzip(ArchiveOf("x", CompressionLevel.Optimal), dest));
		}
	}
}
