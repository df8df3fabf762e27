/*
 * Extracts stored (uncompressed) ZIP entries into a folder. Unzip opens the archive, and
 * ReadRecords scans it from the start, dispatching on each four-byte signature. Local headers are
 * parsed into LocalFileInfo records holding name, size, CRC and data position; other records are
 * skipped. Unzip then seeks back to each entry's data, checks its CRC and writes it under the
 * target folder. Names that resolve outside that folder are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Mivolix.IO
{
	public class ZipReader
	{
		/// <summary>
		/// Entries collected by ReadRecords; cleared at each Unzip so an instance can be reused.
		/// </summary>
		private List<LocalFileInfo> fileList = new List<LocalFileInfo>();
		
		public ZipReader()
		{
		}
		
		public void Unzip(string targetZipFile, string targetFolder)
		{
			Crc32 crc = new Crc32();
			// A null or empty folder means the current directory; the trailing separator stops a
			// sibling such as C:\outX from passing the prefix check for C:\out.
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(targetFolder) ? "." : targetFolder);
			if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())){
				basePath += Path.DirectorySeparatorChar;
			}
			using(BinaryReader br = new BinaryReader(File.OpenRead(targetZipFile))){
				fileList.Clear();
				ReadRecords(br);
				foreach(LocalFileInfo lfi in fileList){
					string fileName = lfi.FileName;
					fileName = fileName.Replace('/', Path.DirectorySeparatorChar);
					string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
					// GetFullPath resolves .. segments, so a name like ../x.txt lands outside
					// basePath and throws before anything is created.
					if(!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)){
						throw new InvalidDataException();
					}
					
					// Parent directories are created even for directory entries, whose names end
					// in '/', but those entries write no file.
					Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
					if(lfi.FileName.EndsWith("/")){
						continue;
					}
					using(BinaryWriter bw = new BinaryWriter(File.Create(fullPath))){
						// Seeking back is needed because ReadRecords has already moved the reader
						// past all records.
						br.BaseStream.Position = lfi.FilePosition;
						byte[] bytes = br.ReadBytes((int)lfi.FileSize);
						// On a mismatch, the exception leaves the just-created file empty.
						if(crc.ComputeChecksum(bytes) != lfi.Crc){
							throw new InvalidDataException();
						}
						bw.Write(bytes);
					}
				}
			}
		}

		//https://ja.wikipedia.org/wiki/Zip%E5%BD%A2%E5%BC%8F
		private void ReadRecords(BinaryReader br)
		{
			// The loop ends on the end-of-central-directory signature or any unknown signature;
			// running off the stream's end throws EndOfStreamException.
			while(true){
				uint signature = br.ReadUInt32();
				switch(signature){
					case 0x04034b50:
						LocalFileInfo lfi = ReadLocalFileHeader(br);
						fileList.Add(lfi);
						// Skipping the data keeps the reader on the next signature; Unzip reads
						// these bytes again later.
						br.ReadBytes((int)lfi.FileSize);
						break;
					case 0x02014b50:
						ReadCentralDirectoryRecord(br);
						break;
					case 0x08074b50:
						//Data Descriptor
						uint dataDescriptorCrc = br.ReadUInt32();
						// A data descriptor holds a CRC followed by two 4-byte sizes.
						br.ReadBytes(8); // compressed and uncompressed sizes
						break;
					case 0x06054b50:
						//End Of Central Directory
						return;
					case 0x05054b50:
						//Digital Signature
						ushort signatureSize = br.ReadUInt16();
						br.ReadBytes(signatureSize);
						break;
					case 0x06064b50:
						//Zip 64 End Of Central Directory
						ulong zip64EndOfCentralDirectorySize = br.ReadUInt64();
						br.ReadBytes((int)zip64EndOfCentralDirectorySize);
						break;
					case 0x07064b50:
						//Zip 64 End Of Central Directory Locator
						br.ReadBytes(16);
						break;
					default:
						return;
				}
			}
		}
		
		/// <summary>
		/// Consumes one central directory record after its signature (42 fixed bytes, then name,
		/// extra field and comment) so the ReadRecords loop stays aligned.
		/// </summary>
		private static void ReadCentralDirectoryRecord(BinaryReader br)
		{
			ushort versionMadeBy = br.ReadUInt16();
			ushort versionNeededToExtract = br.ReadUInt16();
			ushort generalPurposeBitFlag = br.ReadUInt16();
			ushort compressionMethod = br.ReadUInt16();
			ushort lastModFileTime = br.ReadUInt16();
			ushort lastModFileDate = br.ReadUInt16();
			uint crc32 = br.ReadUInt32();
			uint sizeOfCompressedData = br.ReadUInt32();
			uint sizeOfUncompressedData = br.ReadUInt32();
			ushort fileNameSize = br.ReadUInt16();
			ushort exFieldSize = br.ReadUInt16();
			ushort fileCommentSize = br.ReadUInt16();
			ushort diskNoStart = br.ReadUInt16();
			ushort internalFileAttributes = br.ReadUInt16();
			uint externalFileAttributes = br.ReadUInt32();
			uint offsetOfLFH = br.ReadUInt32();
			
			// Bit 11 of the flag selects UTF-8 names; otherwise Encoding.Default decodes them.
			bool isUTF8 = ((generalPurposeBitFlag >> 11) & 1) != 0;
			string fileName;
			if(isUTF8){
				fileName =  System.Text.Encoding.UTF8.GetString(br.ReadBytes(fileNameSize));
			}else{
				fileName = System.Text.Encoding.Default.GetString(br.ReadBytes(fileNameSize));
			}
			
			// Consuming the extra field and comment leaves the reader on the next record
			// signature.
			br.ReadBytes(exFieldSize);
			br.ReadBytes(fileCommentSize);
		}
		
		private static LocalFileInfo ReadLocalFileHeader(BinaryReader br)
		{
			LocalFileInfo lfi = new LocalFileInfo();
			ushort versionNeededToExtract = br.ReadUInt16();
			ushort generalPurposeBitFlag = br.ReadUInt16();
			bool isUTF8 = ((generalPurposeBitFlag >> 11) & 1) != 0;
			ushort compressionMethod = br.ReadUInt16();
			// Only stored entries are accepted, so any compression method throws before the sizes
			// are read.
			if(compressionMethod != 0){
				throw new NotSupportedException();
			}
			ushort lastModFileTime = br.ReadUInt16();
			ushort lastModFileDate = br.ReadUInt16();
			
			lfi.Crc = br.ReadUInt32();
			uint sizeOfCompressedData = br.ReadUInt32();
			uint sizeOfUncompressedData = br.ReadUInt32();
			
			// Stored data must have equal sizes; FileSize then gives the exact byte count to skip
			// now and to read in Unzip.
			if(sizeOfCompressedData != sizeOfUncompressedData){
				throw new InvalidDataException();
			}
			
			lfi.FileSize = sizeOfCompressedData;
			
			ushort fileNameSize = br.ReadUInt16();
			ushort exFieldSize = br.ReadUInt16();
			
			if(isUTF8){
				lfi.FileName =  System.Text.Encoding.UTF8.GetString(br.ReadBytes(fileNameSize));
			}else{
				lfi.FileName = System.Text.Encoding.Default.GetString(br.ReadBytes(fileNameSize));
			}
			br.ReadBytes(exFieldSize);
			
			// The entry data begins right after the variable-length name and extra field.
			lfi.FilePosition = br.BaseStream.Position;
			
			return lfi;
		}
		
		/// <summary>
		/// Per-entry result of ReadLocalFileHeader, which Unzip uses to locate and verify each
		/// entry's data.
		/// </summary>
		private class LocalFileInfo
		{
			public string FileName{
				get;
				set;
			}
			public uint FileSize{
				get;
				set;
			}
			public long FilePosition{
				get;
				set;
			}
			public uint Crc{
				get;
				set;
			}
		}
	}
}
