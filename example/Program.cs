/*
 * Command-line entry point: "zip DIR ZIPFILE" archives a folder into a file, "unzip ZIPFILE
 * [FOLDER]" extracts one, and any other arguments print usage.
 */
using System;

namespace Mivolix.IO.Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if(args.Length == 3 && args[0] == "zip"){
				ZipHelper zip = new ZipHelper();
				zip.ZipDirectory(args[1]);
				zip.Save(args[2]);
			}else if((args.Length == 2 || args.Length == 3) && args[0] == "unzip"){
				new ZipReader().Unzip(args[1], args.Length == 3 ? args[2] : null);
			}else{
				Console.WriteLine("usage: zip DIR ZIPFILE | unzip ZIPFILE [FOLDER]");
			}
		}
	}
}
