/*
 * Builds an uncompressed (stored) ZIP archive from a directory tree. ZipDirectory records the base
 * directory and recursively collects file paths. Save then writes a local header and the raw bytes
 * for each file, in that order, followed by a central directory and an end record. While writing
 * the local headers, it records their stream offsets in offsetMap and caches CRCs in crcCache. The
 * central directory pass reads both back, so the headers must be written first. Entry names are
 * paths relative to the base directory with '/' separators.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Mivolix.IO
{
	public class ZipHelper
	{
		/// <summary>
		/// Full paths in write order; AddEntry appends without checking, so a path listed twice
		/// makes offsetMap.Add throw during Save.
		/// </summary>
		private List<string> fileEntries = new List<string>();
		/// <summary>
		/// Local header stream offset per path, filled by WriteLocalFileHeader and read by
		/// GetRelativeOffset.
		/// </summary>
		private Dictionary<string, uint> offsetMap = new Dictionary<string, uint>();
		/// <summary>
		/// Per-path CRC, so each file is checksummed once per Save even though it is written in two
		/// headers.
		/// </summary>
		private Dictionary<string, uint> crcCache = new Dictionary<string, uint>();
		private Crc32 crcCalc = new Crc32();
		private string baseDir = string.Empty;
	
		public ZipHelper()
		{
		}
		
		private void AddEntry(string fileName)
		{
			fileEntries.Add(fileName);
		}
		
		private string GetEntryName(string fileName)
		{
			// Paths outside baseDir are returned unchanged, separators included; with base
			// C:\data\ the path C:\data\a\b.txt becomes a/b.txt.
			if(fileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)){
				fileName = fileName.Substring(baseDir.Length, fileName.Length - baseDir.Length);
				fileName = fileName.Replace(System.IO.Path.DirectorySeparatorChar, '/');
			}
			return fileName;
		}

		public void Save(string targetZipFile)
		{
			// Clearing per-save state lets Save run again on the same list; otherwise
			// offsetMap.Add would throw on the second call.
			offsetMap.Clear();
			crcCache.Clear();
			// File.OpenWrite does not truncate, so deleting first keeps a longer old archive from
			// leaving trailing bytes.
			if(File.Exists(targetZipFile)){
				File.Delete(targetZipFile);
			}
			using(BinaryWriter bw = new BinaryWriter(File.OpenWrite(targetZipFile))){
				foreach(string file in fileEntries){
					WriteLocalFileHeader(bw, file);
					WriteFileData(bw, file);
				}
				// The central directory must follow all file data because it needs every local
				// header offset.
				WriteCentralDirectory(bw);
				WriteEndOfCentralDirectoryRecord(bw);
			}
		}
		
		private void AddDirectory(string directory)
		{
			// A directory's own files are added before its subdirectories are visited; empty
			// directories produce no entry.
			string[] filePaths = Directory.GetFiles(directory, "*.*");
			foreach (string filePath in filePaths){
				AddEntry(filePath);
			}
			string[] dirs = System.IO.Directory.GetDirectories(directory, "*.*");
			foreach(string dir in dirs){
				AddDirectory(dir);
			}
		}
		
		public void ZipDirectory(string directory)
		{
			// The trailing separator makes the prefix strip in GetEntryName leave no leading
			// separator, so C:\data becomes C:\data\.
			baseDir = System.IO.Path.EndsInDirectorySeparator(directory) ? directory : directory + System.IO.Path.DirectorySeparatorChar;
			AddDirectory(directory);
		}
		
		private void WriteEndOfCentralDirectoryRecord(BinaryWriter bw)
		{
			uint endOfCentralDirectoryRecord = 0x06054b50;
			bw.Write(endOfCentralDirectoryRecord);
			bw.Write((ushort)0); // NumberOfThisDisk
			bw.Write((ushort)0); // NumberOfTheDiskWithEOCD
			bw.Write((ushort)fileEntries.Count); // TotalNumberOfRecordInCD
			bw.Write((ushort)fileEntries.Count); // TotalNumberOfRecordInCDOnThisDisk
			// Both values are set by WriteCentralDirectory, which must run before this method.
			bw.Write(sizeOfCentralDir); // SizeOfCD
			bw.Write(offsetOfCentralDir); // OffsetOfCD
			bw.Write((ushort)0); // ZipFileCommentLength
		}
		
		private uint GetCheckSum(string fileName)
		{
			if(!crcCache.ContainsKey(fileName)){
				crcCache[fileName] = crcCalc.ComputeChecksum(File.ReadAllBytes(fileName));
			}
			return crcCache[fileName];
		}
		
		private uint offsetOfCentralDir;
		private uint sizeOfCentralDir;

		private void WriteCentralDirectory(BinaryWriter bw)
		{
			// The position before writing is both the directory offset and the start for the size;
			// starting at 1000 and ending at 1150 gives a size of 150.
			sizeOfCentralDir = (uint)bw.BaseStream.Position;
			offsetOfCentralDir = (uint)bw.BaseStream.Position;
			
			foreach(string file in fileEntries){
				uint centralFileHeaderSignature = 0x02014b50;
				ushort versionMadeBy = 0; // MS-DOS
				ushort versionNeededToExtract = 0;
				ushort generalPurposeBitFlag = 0x0800; //UTF-8
				ushort compressionMethod = 0;
				bw.Write(centralFileHeaderSignature); // 4
				bw.Write(versionMadeBy); //2
				bw.Write(versionNeededToExtract); //2
				bw.Write(generalPurposeBitFlag); //2
				bw.Write(compressionMethod); //2
				DateTime now = DateTime.Now;
				bw.Write(DateTimeFormatter.GetMsDosTime(now));//2
				bw.Write(DateTimeFormatter.GetMsDosDate(now));//2
				// The CRC comes from the cache filled while writing the local header, so the file
				// is not read again here.
				bw.Write(GetCheckSum(file)); //4
				
				FileInfo fi = new FileInfo(file);
				// Entries are stored (method 0), so both sizes are the file length.
				bw.Write((uint)fi.Length);//compressedSize 4
				bw.Write((uint)fi.Length);//uncompressedSize 4
				byte[] fileNameBytes = System.Text.Encoding.UTF8.GetBytes(GetEntryName(file));
				bw.Write((ushort)fileNameBytes.Length);//fileNameLength 2
				bw.Write((ushort)0);//Len of extra field
				bw.Write((ushort)0);//Len of file comment
				bw.Write((ushort)0);//Disk No
				bw.Write((ushort)0);//Internal file attr
				bw.Write((uint)0); // External file attr
				// This is the offset recorded by WriteLocalFileHeader; the dictionary indexer
				// throws KeyNotFoundException if that header was not written.
				bw.Write(GetRelativeOffset(file)); // offset of local header
				bw.Write(fileNameBytes);
			}
			
			sizeOfCentralDir = (uint)bw.BaseStream.Position - sizeOfCentralDir;
		}
		
		private uint GetRelativeOffset(string file)
		{
			return offsetMap[file];
		}
		
		private static void WriteFileData(BinaryWriter bw, string file)
		{
			bw.Write(File.ReadAllBytes(file));
		}
		
		private void WriteLocalFileHeader(BinaryWriter bw, string file)
		{
			// Recording the position before any header bytes gives the offset the central
			// directory points back to.
			offsetMap.Add(file, (uint)bw.BaseStream.Position);
			uint localFileHeaderSignature = 0x04034b50;
			ushort versionNeededToExtract = 20;
			// Bit 11 marks the name as UTF-8, matching how fileNameBytes is encoded.
			ushort generalPurposeBitFlag = 0x0800;
			ushort compressionMethod = 0;

			bw.Write(localFileHeaderSignature);
			bw.Write(versionNeededToExtract);
			bw.Write(generalPurposeBitFlag);
			bw.Write(compressionMethod);

			// Timestamps use the moment of writing, not the file's own times.
			DateTime now = DateTime.Now;
			bw.Write(DateTimeFormatter.GetMsDosTime(now));
			bw.Write(DateTimeFormatter.GetMsDosDate(now));
			bw.Write(GetCheckSum(file));

			FileInfo fi = new FileInfo(file);
			bw.Write((uint)fi.Length);
			bw.Write((uint)fi.Length);

			byte[] fileNameBytes = System.Text.Encoding.UTF8.GetBytes(GetEntryName(file));
			bw.Write((ushort)fileNameBytes.Length);
			bw.Write((ushort)0);
			bw.Write(fileNameBytes);
		}
	}
}
