using System;
using System.Collections;
using System.IO;
using jallaTia.Compression.Zip;

namespace jallaTia.Compression.Example
{
	/// <summary>
	/// Archives the files and folders named after the archive, lists the archive's items and
	/// extracts them into the folder named like the archive with ".extracted".
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: jallaTia.Compression.Example <archive.zip> <file or folder>...");
				return 2;
			}
			ZipArchive archive = new ZipArchive();
			for (int i = 1; i < args.Length; i++)
			{
				if (Directory.Exists(args[i]))
					archive.AddDirectory(args[i]);
				else
					archive.AddFile(args[i]);
			}
			archive.Save(args[0]);

			archive = new ZipArchive();
			archive.Load(args[0]);
			string target = args[0] + ".extracted";
			List(archive, target);
			return 0;
		}

		private static void List(ZipDirectory directory, string target)
		{
			for (int i = 0; i < directory.Count; i++)
			{
				ZipItem item = directory[i];
				Console.WriteLine("{0,10} {1,10} {2,3}% {3:yyyy-MM-dd HH:mm} {4}", item.Size, item.CompressedSize, item.CompressionRatio, item.LastModified, item.FullName);
				if (item is ZipFile)
					((ZipFile)item).ExtractTo(target, true, true);
				else
					List((ZipDirectory)item, target);
			}
		}
	}
}
