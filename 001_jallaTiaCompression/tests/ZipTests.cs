/*
 * Tests the ZIP archive code by writing archives with it and reading them back, both with it and
 * with System.IO.Compression as a second reader, and by loading archives that other tools made.
 * Each test instance gets its own temporary folder from the field initializer, and Dispose deletes
 * the folder with everything in it. Sample builds the usual three-item archive from in-memory
 * streams. Save and Loaded round-trip an archive through a file, and ReadWithZlib returns every
 * entry's bytes by full name. The tests cover compression levels, Zip64 and data descriptors,
 * extraction, passwords and their events, logging, split archives and recovery of damaged input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using jallaTia.Compression;
using jallaTia.Compression.Zip;
using Xunit;
using Net = System.IO.Compression;

namespace jallaTia.Compression.Tests
{
	public class ZipTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test writes into a folder of its own
		/// and never sees another test's files.
		/// </summary>
		readonly string m_folder = Directory.CreateTempSubdirectory("ziptests").FullName;
		static readonly byte[] Text = StreamTests.Repetitive(100000);
		static readonly byte[] Noise = StreamTests.Random(150000);

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		string PathOf(string name)
		{
			return Path.Combine(m_folder, name);
		}

		/// <summary>
		/// Reading with System.IO.Compression instead of the code under test means a writing error
		/// can't be masked by a matching reading error. Keys follow the central directory's order,
		/// and the order assertions depend on that.
		/// </summary>
		static Dictionary<string, byte[]> ReadWithZlib(string path)
		{
			using (Net.ZipArchive zip = Net.ZipFile.OpenRead(path))
				return zip.Entries.ToDictionary(e => e.FullName, e => { MemoryStream ms = new MemoryStream(); e.Open().CopyTo(ms); return ms.ToArray(); });
		}

		/// <summary>
		/// Loads from an in-memory copy of the file's bytes, so the archive keeps no handle on the
		/// file and the test can later overwrite or delete it.
		/// </summary>
		static ZipArchive Loaded(string path)
		{
			ZipArchive archive = new ZipArchive();
			archive.Load(new MemoryStream(File.ReadAllBytes(path)));
			return archive;
		}

		/// <summary>
		/// The zero-length third item means every round trip also covers an entry with no data.
		/// </summary>
		ZipArchive Sample(CompressionLevel level = CompressionLevel.Normal)
		{
			ZipArchive archive = new ZipArchive();
			archive.CompressionLevel = level;
			archive.AddFile(new MemoryStream(Text), "docs/text.txt");
			archive.AddFile(new MemoryStream(Noise), "noise.bin");
			archive.AddFile(new MemoryStream(new byte[0]), "empty.txt");
			return archive;
		}

		[Fact]
		public void CreateFromStreamsFilesAndFoldersThenListIt()
		{
			Directory.CreateDirectory(PathOf("in/sub"));
			File.WriteAllBytes(PathOf("in/sub/a.txt"), Text);
			File.WriteAllText(PathOf("in/b.txt"), "bee");
			ZipArchive archive = Sample();
			Assert.False(archive.IsEmpty);
			// AddDirectory stores the folder under "in/", with each directory entry placed ahead
			// of its contents. AddFile given a path then stores only "b.txt".
			archive.AddDirectory(PathOf("in"));
			archive.AddFile(PathOf("in/b.txt"));
			// Once RelativePath is false, an added file keeps its full path as its name.
			archive.RelativePath = false;
			archive.AddFile(PathOf("in/sub/a.txt"));
			archive.Save(PathOf("a.zip"));

			Dictionary<string, byte[]> entries = ReadWithZlib(PathOf("a.zip"));
			uint crc;
			using (Net.ZipArchive zip = Net.ZipFile.OpenRead(PathOf("a.zip")))
				crc = zip.GetEntry("docs/text.txt").Crc32;
			// The stored name is the absolute path with any leading '/' removed, so
			// "/tmp/x/in/sub/a.txt" becomes "tmp/x/in/sub/a.txt". A Windows path starts with its
			// drive letter, so nothing is trimmed there.
			string absolute = PathOf("in/sub/a.txt").TrimStart('/');
			Assert.Equal(new[] { "docs/text.txt", "noise.bin", "empty.txt", "in/", "in/b.txt", "in/sub/", "in/sub/a.txt", "b.txt", absolute }, entries.Keys);
			Assert.Equal(Text, entries["in/sub/a.txt"]);
			Assert.Equal(Noise, entries["noise.bin"]);

			ZipArchive loaded = Loaded(PathOf("a.zip"));
			ZipDirectory docs = (ZipDirectory)loaded["docs/"];
			ZipFile text = (ZipFile)docs["text.txt"];
			Assert.Equal("text.txt", text.Name);
			Assert.Equal("docs/text.txt", text.FullName);
			Assert.Equal("docs/", text.Path);
			Assert.Same(docs, text.Parent);
			Assert.Equal(Text.Length, text.Size);
			// CompressionRatio behaves as a percentage saved: fewer than 10000 compressed bytes
			// out of 100000 gives a ratio above 90.
			Assert.True(text.CompressedSize < Text.Length / 10 && text.CompressionRatio > 90);
			Assert.Equal(CompressionMethod.Deflated, text.CompressionMethod);
			Assert.Equal(crc, text.Crc32);
			// A stream has no file time, so the item is stamped with about the time it was added.
			Assert.True((DateTime.Now - text.LastModified).TotalMinutes < 5);
			// A file added by path keeps its last write time. Comparing only to the minute absorbs
			// the two-second steps of the DOS time format.
			Assert.Equal(File.GetLastWriteTime(PathOf("in/b.txt")).ToString("yyyyMMddHHmm"), loaded["b.txt"].LastModified.ToString("yyyyMMddHHmm"));
			Assert.Equal(Text, text.GetContent());
			Assert.True(new ZipArchive().IsEmpty);

			// A zero time and date in the central header roll back from 1980-01-01.
			byte[] bytes = File.ReadAllBytes(PathOf("a.zip"));
			// Latin1 maps each byte to one char, so string indexes are byte offsets. LastIndexOf
			// finds the name's copy in the central directory, at the archive's end. A central
			// header has 46 fixed bytes before the name, with time and date at offsets 12 and 14,
			// so clearing four bytes zeroes both.
			Array.Clear(bytes, Encoding.Latin1.GetString(bytes).LastIndexOf("noise.bin") - 46 + 12, 4);
			// Loading again into the same ZipArchive replaces its earlier items with those read
			// from the patched bytes.
			loaded.Load(new MemoryStream(bytes));
			// DOS year 0 is 1980. Month 0 steps back to December 1979, and day 0 steps back one
			// more day to 30 November.
			Assert.Equal(new DateTime(1979, 11, 30), loaded["noise.bin"].LastModified);
		}

		[Theory]
		[InlineData(CompressionLevel.Superfast, 6)]
		[InlineData(CompressionLevel.Fast, 4)]
		[InlineData(CompressionLevel.Normal, 0)]
		[InlineData(CompressionLevel.Maximum, 2)]
		public void TheLevelReachesTheDeflaterAndTheHeader(CompressionLevel level, int bits)
		{
			byte[] bytes = Sample(level).GetOutputBytes();
			// Byte 6 of the first local header holds the low general-purpose flags. For deflate,
			// bits 1 and 2 record the level option: 6 superfast, 4 fast, 2 maximum, 0 normal.
			Assert.Equal(bits, bytes[6] & 6);
			File.WriteAllBytes(PathOf("l.zip"), bytes);
			// The second reader must still inflate the text at every level.
			Assert.Equal(Text, ReadWithZlib(PathOf("l.zip"))["docs/text.txt"]);
		}

		[Fact]
		public void NoCompressionStoresAndDifferentLevelsGiveDifferentData()
		{
			ZipArchive stored = Loaded(Save(Sample(CompressionLevel.NoCompression), "s.zip"));
			Assert.Equal(CompressionMethod.Stored, stored["noise.bin"].CompressionMethod);
			// Stored, unencrypted data takes exactly its own size, so CompressedSize equals
			// Noise.Length.
			Assert.Equal(Noise.Length, stored["noise.bin"].CompressedSize);
			Assert.Equal(Noise, ((ZipFile)stored["noise.bin"]).GetContent());
			// Superfast and Maximum must give different compressed sizes for the text, which shows
			// the level changes the deflater's output and not only the header flag.
			Assert.NotEqual(((ZipDirectory)Loaded(Save(Sample(CompressionLevel.Superfast), "f.zip"))["docs/"])["text.txt"].CompressedSize,
				((ZipDirectory)Loaded(Save(Sample(CompressionLevel.Maximum), "m.zip"))["docs/"])["text.txt"].CompressedSize);
		}

		/// <summary>
		/// Returns the path so the call can nest inside Loaded.
		/// </summary>
		string Save(ZipArchive archive, string name)
		{
			archive.Save(PathOf(name));
			return PathOf(name);
		}

		// Made by `zip -fz` (Zip64 fields) and by `printf 'secret text\n' | zip -P pw` (a data descriptor).
		const string Zip64 = "UEsDBC0AAAAIACe7jV156hTr//////////8FADAAei50eHRVVAkAA1kpH2tZKR9rdXgLAAEEAAAAAAQAAAAAAQAQABYAAAAAAAAAEAAAAAAAAACryiwwM1FISSxJVKiCM7kAUEsBAh4DLQAAAAgAJ7uNXXnqFOsQAAAA/////wUAJAAAAAAAAQAAAKSBAAAAAHoudHh0VVQFAANZKR9rdXgLAAEEAAAAAAQAAAAAAQAIABYAAAAAAAAAUEsGBiwAAAAAAAAAHgMtAAAAAAAAAAAAAQAAAAAAAAABAAAAAAAAAFcAAAAAAAAAYwAAAAAAAABQSwYHAAAAALoAAAAAAAAAAQAAAFBLBQYAAAAAAQABAFcAAAD/////AAA=";
		// zip -rX - d | cat: d/, d/b.txt and d/a.txt, the files' sizes left to data descriptors; the central directory cut off.
		const string PipedWithoutCentralDirectory = "UEsDBAoAAAAAANIBjl0AAAAAAAAAAAAAAAACAAAAZC9QSwMEFAAIAAgA0gGOXQAAAAAAAAAABQAAAAcAAABkL2IudHh0S0otSeQCAFBLBwh1p+PmBwAAAAUAAABQSwMEFAAIAAgA0gGOXQAAAAAAAAAALAEAAAcAAABkL2EudHh0S8wpyEjkShwliSABUEsHCJmVg7EMAAAALAEAAA==";
		const string ZipWithPassword = "UEsDBC0ACQAAACe7jV3aiUmb//////////8BABQALQEAEAAMAAAAAAAAABgAAAAAAAAANFk1EBfuaG/sd0wCeU7hwKH468QNNAUbUEsHCNqJSZsYAAAAAAAAAAwAAAAAAAAAUEsBAh4DLQAJAAAAJ7uNXdqJSZsYAAAADAAAAAEAAAAAAAAAAQAAAIARAAAAAC1QSwYGLAAAAAAAAAAeAy0AAAAAAAAAAAABAAAAAAAAAAEAAAAAAAAALwAAAAAAAABjAAAAAAAAAFBLBgcAAAAAkgAAAAAAAAABAAAAUEsFBgAAAAABAAEALwAAAGMAAAAAAA==";

		[Fact]
		public void ArchivesMadeByZipAreListedAndExtracted()
		{
			ZipArchive archive = new ZipArchive();
			archive.Load(new MemoryStream(Convert.FromBase64String(Zip64)));
			Assert.Equal("z.txt", archive[0].Name);
			// The size 22 is read through the Zip64 fields that zip -fz wrote.
			Assert.Equal(22, archive[0].Size);
			Assert.Equal("zip64 data zip64 data\n", Encoding.ASCII.GetString(((ZipFile)archive[0]).GetContent()));

			archive = new ZipArchive();
			archive.Password = "pw";
			// Only the archive password is offered here, since no handler is attached.
			archive.Load(new MemoryStream(Convert.FromBase64String(ZipWithPassword)));
			Assert.Equal(EncryptionType.StandardEncryption, ((ZipFile)archive["-"]).Encryption);
			Assert.Equal("secret text\n", Encoding.ASCII.GetString(((ZipFile)archive["-"]).GetContent()));
			// 12 is the length of "secret text\n". The item reports this size, which zip left to a
			// data descriptor.
			Assert.Equal(12, archive["-"].Size);
			MemoryStream saved = new MemoryStream();
			// Saving the loaded encrypted item and loading it back must leave it readable with the
			// same archive password.
			archive.Save(saved);
			archive.Load(new MemoryStream(saved.ToArray()));
			Assert.Equal("secret text\n", Encoding.ASCII.GetString(((ZipFile)archive["-"]).GetContent()));
		}

		[Fact]
		public void ExtractToStreamsFilesAndFolders()
		{
			ZipArchive archive = Loaded(Save(Sample(), "e.zip"));
			ZipFile text = (ZipFile)((ZipDirectory)archive["docs/"])["text.txt"];
			string output = PathOf("out");
			// The second argument allows overwriting and the third keeps the item's path. With the
			// path kept, the file lands in out/docs/text.txt; without it, in out/text.txt.
			Assert.True(text.ExtractTo(output, false, true));
			Assert.Equal(Text, File.ReadAllBytes(Path.Combine(output, "docs", "text.txt")));
			Assert.True(text.ExtractTo(output, false, false));
			Assert.Equal(Text, File.ReadAllBytes(Path.Combine(output, "text.txt")));

			File.WriteAllText(Path.Combine(output, "text.txt"), "old");
			// With overwriting off, an existing file keeps its contents.
			text.ExtractTo(output, false, false);
			Assert.Equal("old", File.ReadAllText(Path.Combine(output, "text.txt")));
			text.ExtractTo(output, true, false);
			Assert.Equal(Text, File.ReadAllBytes(Path.Combine(output, "text.txt")));

			// A longer file already there keeps none of its tail.
			string single = PathOf("single.txt");
			File.WriteAllBytes(single, new byte[Text.Length + 1000]);
			// The file-path overload must truncate: a 101000-byte file ends up holding exactly
			// Text's 100000 bytes.
			Assert.True(text.ExtractTo(single));
			Assert.Equal(Text, File.ReadAllBytes(single));

			// A source that hands out its data in small reads.
			archive.AddFile(new Trickle(Noise), "trickle.bin");
			Assert.Equal(Noise, ((ZipFile)archive["trickle.bin"]).GetContent());
		}

		/// <summary>
		/// Returns at most 7 bytes per Read. A reader that took one short read as the end of the
		/// data would store a truncated item.
		/// </summary>
		sealed class Trickle : MemoryStream
		{
			public Trickle(byte[] data) : base(data) { }

			public override int Read(byte[] buffer, int offset, int count)
			{
				return base.Read(buffer, offset, Math.Min(count, 7));
			}
		}

		[Fact]
		public void ExtractionRefusesAPathOutsideTheFolderAndChecksTheCrc()
		{
			// System.IO.Compression writes the name "../evil.txt" as given and stores the data
			// without compression.
			using (Net.ZipArchive zip = Net.ZipFile.Open(PathOf("evil.zip"), Net.ZipArchiveMode.Create))
			{
				using (Stream entry = zip.CreateEntry("../evil.txt", Net.CompressionLevel.NoCompression).Open())
					entry.Write(Text, 0, 1000);
			}
			byte[] bytes = File.ReadAllBytes(PathOf("evil.zip"));
			ZipArchive archive = Loaded(PathOf("evil.zip"));
			// The loader files the item under a "../" directory item.
			ZipFile evil = (ZipFile)((ZipDirectory)archive["../"])["evil.txt"];
			// Extracting into out would resolve to out/../evil.txt, the temp folder itself. The
			// call must throw and leave no evil.txt beside out.
			Assert.Throws<ZipException>(() => evil.ExtractTo(PathOf("out"), true, true));
			Assert.False(File.Exists(PathOf("evil.txt")));

			// Past the 30-byte local header and the 11-byte name, byte 60 lies inside the stored
			// data, so only the CRC can reveal the flipped bit.
			bytes[60] ^= 1;
			archive = new ZipArchive();
			archive.Load(new MemoryStream(bytes));
			ZipException crc = Assert.Throws<ZipException>(() => ((ZipFile)((ZipDirectory)archive["../"])["evil.txt"]).GetContent());
			Assert.Contains("CRC", crc.Message);
		}

		[Fact]
		public void NonAsciiNamesAndCommentsAreCountedInBytes()
		{
			ZipArchive archive = new ZipArchive();
			archive.AddFile(new MemoryStream(new byte[] { 65, 66 }), "\u00e9.txt");
			archive.AddFile(new MemoryStream(Text), "\u65e5\u672c.txt").Comment = "\u00e7a va";
			archive.AddFile(new MemoryStream(new byte[] { 67 }), "b.txt");
			File.WriteAllBytes(PathOf("names.zip"), archive.GetOutputBytes());
			Assert.Equal(Text, ReadWithZlib(PathOf("names.zip"))["\u65e5\u672c.txt"]);
			ZipArchive loaded = Loaded(PathOf("names.zip"));
			Assert.Equal(new byte[] { 65, 66 }, ((ZipFile)loaded["\u00e9.txt"]).GetContent());
			Assert.Equal("\u00e7a va", loaded["\u65e5\u672c.txt"].Comment);
		}

		[Fact]
		public void DataThatEndsBeforeItsDeflateStreamIsAnError()
		{
			ZipArchive archive = new ZipArchive();
			archive.AddFile(new MemoryStream(Text), "docs/text.txt");
			archive.AddFile(new MemoryStream(new byte[600]), "second.txt");
			byte[] bytes = archive.GetOutputBytes();
			// A local header has 30 fixed bytes, then the name (length at offset 26) and the extra
			// field (length at 28), then the compressed data (size at offset 18). The index is the
			// last byte of the text's deflate stream, so the flip spoils its ending.
			bytes[30 + BitConverter.ToUInt16(bytes, 26) + BitConverter.ToUInt16(bytes, 28) + BitConverter.ToInt32(bytes, 18) - 1] ^= 1;
			archive = new ZipArchive();
			archive.Load(new MemoryStream(bytes));
			ZipException error = Assert.Throws<ZipException>(() => ((ZipFile)((ZipDirectory)archive["docs/"])["text.txt"]).GetContent());
			// The error names the item by its full name.
			Assert.Contains("docs/text.txt", error.Message);
		}

		[Fact]
		public void RemoveRenameAndReplaceThenSaveBackKeepTheRest()
		{
			string path = Save(Sample(), "c.zip");
			ZipArchive archive = new ZipArchive();
			// The file is opened for reading and writing with sharing, so Save() with no target
			// can write the changes back into the file the archive reads from.
			archive.Load(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
			archive.WorkWithTempFile = true;
			archive.TempFilePath = m_folder;
			// Renaming onto a name already in the same folder throws, and the item keeps its old
			// name.
			Assert.Throws<InvalidOperationException>(() => archive["noise.bin"].Name = "empty.txt");
			archive["noise.bin"].Name = "renamed.bin";
			archive["empty.txt"].Remove();
			((ZipFile)((ZipDirectory)archive["docs/"])["text.txt"]).SetContent(Encoding.ASCII.GetBytes("new"));
			archive.Save();
			// c.zip is the only file left in the folder, so no temp file remains after the save.
			Assert.Single(Directory.GetFiles(m_folder));
			// After saving, the archive reads the renamed item from the rewritten file.
			Assert.Equal(Noise, ((ZipFile)archive["renamed.bin"]).GetContent());

			Dictionary<string, byte[]> entries = ReadWithZlib(path);
			Assert.Equal(new[] { "docs/text.txt", "renamed.bin" }, entries.Keys.OrderBy(k => k));
			Assert.Equal(Noise, entries["renamed.bin"]);
			Assert.Equal("new", Encoding.ASCII.GetString(entries["docs/text.txt"]));

			// A second save into a stream must produce an archive that loads and reads on its own.
			MemoryStream copy = new MemoryStream();
			archive.Save(copy);
			ZipArchive other = new ZipArchive();
			other.Load(new MemoryStream(copy.ToArray()));
			Assert.Equal(Noise, ((ZipFile)other["renamed.bin"]).GetContent());
		}

		[Fact]
		public void EncryptedItemsTakeTheirPasswordFromEachSourceInTurn()
		{
			ZipArchive archive = Sample();
			// AES256Winzip is refused with a ZipException, while StandardEncryption is accepted.
			Assert.Throws<ZipException>(() => archive.Encryption = EncryptionType.AES256Winzip);
			archive.Encryption = EncryptionType.StandardEncryption;
			archive.Password = "right";
			archive.AddFile(new MemoryStream(Text), "secret.txt");
			archive.AddFile(new MemoryStream(new byte[0]), "nothing.txt");
			string path = Save(archive, "p.zip");

			archive = Loaded(path);
			Assert.Equal(EncryptionType.StandardEncryption, ((ZipFile)archive["secret.txt"]).Encryption);
			MemoryStream target = new MemoryStream();
			// ExtractTo with a stream and a password returns true once that password opens the
			// item.
			Assert.True(((ZipFile)archive["secret.txt"]).ExtractTo(target, "right"));
			Assert.Equal(Text, target.ToArray());
			// The password that worked last is used next.
			Assert.Equal(new byte[0], ((ZipFile)archive["nothing.txt"]).GetContent());

			// With no password to try, the read is cancelled and GetContent says so. The archive
			// password then works, read in small pieces too.
			archive = new ZipArchive();
			// Trickle makes the encryption header and the data arrive in reads of at most 7 bytes.
			archive.Load(new Trickle(File.ReadAllBytes(path)));
			Assert.Throws<ZipException>(() => ((ZipFile)archive["secret.txt"]).GetContent());
			archive.Password = "right";
			Assert.Equal(Text, ((ZipFile)archive["secret.txt"]).GetContent());

			archive = Secret();
			List<string> asked = new List<string>();
			// The handler is asked only after the item password and the archive password have
			// failed. It gets the item's name, and setting Cancel to false with a new password
			// retries.
			archive.OnPasswordRequired += (s, e) => { asked.Add(e.Itemname); e.Password = "right"; e.Cancel = false; };
			archive.Password = "wrong";
			Assert.True(((ZipFile)archive["secret.txt"]).ExtractTo(new MemoryStream(), "also wrong"));
			// The handler is asked just once, because "right" succeeds on its first try.
			Assert.Equal(new[] { "secret.txt" }, asked);
			// LastError still holds the failure from the earlier wrong passwords.
			Assert.Contains("Invalid password", archive.LastError);
		}

		[Fact]
		public async System.Threading.Tasks.Task AWrongPasswordEndsInAnError()
		{
			// Runs on the thread pool with a 30-second limit, so a retry loop that never ends
			// fails the test instead of hanging it. Awaiting run then surfaces its assertion
			// failures.
			System.Threading.Tasks.Task run = System.Threading.Tasks.Task.Run(WrongPasswords);
			Assert.Same(run, await System.Threading.Tasks.Task.WhenAny(run, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30))));
			await run;
		}

		// "secret.txt" encrypted with the password "right". Its encryption header is fixed, as one
		// of random bytes lets a wrong password through the check byte once in 256 times.
		const string SecretArchive = "UEsDBBQAAQAIAGENjl2PUKAyIgAAABEAAAAKAAAAc2VjcmV0LnR4dNbLOZJiwbJWVpmRsEGVdyib83Zb/oghoG2J3Qdt+c3n/jBQSwECFAAUAAEACABhDY5dj1CgMiIAAAARAAAACgAAAAAAAAAAAAAAAAAAAAAAc2VjcmV0LnR4dFBLBQYAAAAAAQABADgAAABKAAAAAAA=";

		/// <summary>
		/// Each call returns a fresh archive built from the same fixed bytes.
		/// </summary>
		static ZipArchive Secret()
		{
			ZipArchive archive = new ZipArchive();
			archive.Load(new MemoryStream(Convert.FromBase64String(SecretArchive)));
			return archive;
		}

		/// <summary>
		/// With no handler, the item password and then the archive password each fail and raise one
		/// OnError, and ExtractTo returns false.
		/// </summary>
		void WrongPasswords()
		{
			ZipArchive archive = Secret();
			List<string> errors = new List<string>();
			archive.OnError += (s, e) => errors.Add(e.Message);
			archive.Password = "wrong";
			Assert.False(((ZipFile)archive["secret.txt"]).ExtractTo(new MemoryStream(), "wrong too"));
			Assert.Equal(new[] { "'secret.txt': Invalid password.", "'secret.txt': Invalid password." }, errors);

			// The handler keeps answering wrongly and never cancels, yet the folder overload must
			// still end by throwing ZipException.
			archive.OnPasswordRequired += (s, e) => { e.Password = "still wrong"; e.Cancel = false; };
			Assert.Throws<ZipException>(() => ((ZipFile)archive["secret.txt"]).ExtractTo(PathOf("x"), true, true, ""));
		}

		[Fact]
		public void ArchivesEncryptedAndReadOnTwoThreadsAtOnceComeBackWhole()
		{
			// The barrier starts both tasks together. Each task uses its own password, "p0" or
			// "p1", so any encryption state shared between archives would show up as content that
			// decrypts wrongly.
			System.Threading.Barrier start = new System.Threading.Barrier(2);
			System.Threading.Tasks.Task.WaitAll(Enumerable.Range(0, 2).Select(i => System.Threading.Tasks.Task.Run(() =>
			{
				start.SignalAndWait();
				ZipArchive archive = new ZipArchive();
				archive.Encryption = EncryptionType.StandardEncryption;
				archive.Password = "p" + i;
				archive.AddFile(new MemoryStream(Noise), "noise.bin");
				// The archive loads its own output, and its items are then the ones read back.
				archive.Load(new MemoryStream(archive.GetOutputBytes()));
				Assert.Equal(Noise, ((ZipFile)archive["noise.bin"]).GetContent());
			})).ToArray());
		}

		[Fact]
		public void ProgressErrorsAndTheLogTellWhatHappened()
		{
			ZipArchive archive = Sample();
			List<string> progress = new List<string>();
			// Only the event at the end of each step is kept, when Position has reached Length.
			archive.OnProgress += (s, e) => { if (e.Position == e.Length) progress.Add(e.Message); };
			string path = Save(archive, "r.zip");
			// Items are counted from 1 in the order they were added, so noise.bin is item 2 of 3.
			Assert.Contains("Adding item 2 of 3 ('noise.bin')", progress);
			Assert.Contains("Item 'noise.bin' is added to the archive.", archive.GetLog());
			Assert.Contains("Changes in the archive are committed.", archive.GetLog());

			ZipArchive broken = new ZipArchive();
			// With memory logging off and a log file set, the log lives in the file, and GetLog
			// returns that file's text.
			broken.MemoryLogging = false;
			broken.LogFile = PathOf("log.txt");
			string error = null;
			broken.OnError += (s, e) => error = e.Message;
			File.WriteAllText(PathOf("broken.zip"), "not a zip archive at all, not even close to one");
			// Text with no end-of-central-directory record fails in Load. OnError, LastError and
			// LastException all report the failure.
			Assert.Throws<ZipException>(() => broken.Load(PathOf("broken.zip")));
			Assert.Contains("end of the central directory", error);
			Assert.Equal(error, broken.LastError);
			Assert.IsType<ZipException>(broken.LastException);
			Assert.Contains("end of the central directory", File.ReadAllText(PathOf("log.txt")));
			Assert.Equal(File.ReadAllText(PathOf("log.txt")), broken.GetLog());
		}

		[Fact]
		public void SplitWritesPartsThatLoadBackWhole()
		{
			ZipArchive archive = Sample();
			archive.AddFile(new MemoryStream(StreamTests.Random(100000, 7)), "more.bin");
			// About 250000 bytes of random data, plus the text and the headers, need four parts of
			// at most 65536 bytes: split.z01 to split.z03, with split.zip last.
			archive.Split(PathOf("split.zip"), 65536);
			string[] parts = Directory.GetFiles(m_folder).OrderBy(p => p).ToArray();
			Assert.Equal(new[] { "split.z01", "split.z02", "split.z03", "split.zip" }, parts.Select(Path.GetFileName));
			Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= 65536));

			List<int> disks = new List<int>();
			ZipArchive loaded = new ZipArchive();
			// Loading from split.zip asks for disks 0, 1 and 2, which are the three .z0N parts.
			loaded.OnDiskRequired += (s, e) => disks.Add(e.DiskNumber);
			loaded.Load(PathOf("split.zip"));
			Assert.Equal(new[] { 0, 1, 2 }, disks);
			Assert.True(loaded.Spanned);
			Assert.Equal(Noise, ((ZipFile)loaded["noise.bin"]).GetContent());
			Assert.Equal(StreamTests.Random(100000, 7), ((ZipFile)loaded["more.bin"]).GetContent());
			// A spanned archive can't be changed: removing, saving and adding each throw
			// ZipException.
			Assert.Throws<ZipException>(() => loaded["more.bin"].Remove());
			Assert.Throws<ZipException>(() => loaded.Remove("more.bin"));
			Assert.Throws<ZipException>(() => loaded.Save(new MemoryStream()));
			Assert.Throws<ZipException>(() => loaded.AddFile(new MemoryStream(), "x"));
		}

		[Fact]
		public void ALocalHeaderThatDoesNotFitStartsTheNextPart()
		{
			ZipArchive archive = new ZipArchive();
			// a.bin's 65470 bytes leave too little room in the first part for b.bin's local
			// header. The header starts the next part whole, so split.zip opens with the local
			// header signature 0x04034b50.
			archive.AddFile(new MemoryStream(StreamTests.Random(65470)), "a.bin");
			archive.AddFile(new MemoryStream(StreamTests.Random(1000)), "b.bin");
			archive.Split(PathOf("split.zip"), 65536);
			Assert.Equal(0x04034b50u, BitConverter.ToUInt32(File.ReadAllBytes(PathOf("split.zip")), 0));
			ZipArchive loaded = new ZipArchive();
			loaded.Load(PathOf("split.zip"));
			Assert.Equal(StreamTests.Random(1000), ((ZipFile)loaded["b.bin"]).GetContent());
		}

		[Fact]
		public void APartRenamedByTheHandlerIsReadAndCancellingLeavesNothing()
		{
			Sample().Split(PathOf("split.zip"), 65536);
			ZipArchive cancelled = new ZipArchive();
			// Cancelling the request for disk 1 makes Load throw ZipException and leaves the
			// archive empty.
			cancelled.OnDiskRequired += (s, e) => e.Cancel = e.DiskNumber == 1;
			Assert.Throws<ZipException>(() => cancelled.Load(PathOf("split.zip")));
			Assert.True(cancelled.IsEmpty);

			// Disk 1 is split.z02. After it is moved, the handler supplies its new name and
			// loading succeeds.
			File.Move(PathOf("split.z02"), PathOf("moved.part"));
			ZipArchive loaded = new ZipArchive();
			loaded.OnDiskRequired += (s, e) => { if (e.DiskNumber == 1) e.FileName = PathOf("moved.part"); };
			loaded.Load(PathOf("split.zip"));
			Assert.Equal(Noise, ((ZipFile)loaded["noise.bin"]).GetContent());
		}

		[Fact]
		public void RecoverFindsTheSizesThatADataDescriptorHolds()
		{
			ZipArchive archive = new ZipArchive();
			List<string> errors = new List<string>();
			archive.OnError += (s, e) => errors.Add(e.Message);
			// With no central directory, Recover takes each file's sizes from the data descriptor
			// that follows its data.
			archive.Recover(new MemoryStream(Convert.FromBase64String(PipedWithoutCentralDirectory)));
			Assert.Empty(errors);
			archive.Save(PathOf("recovered.zip"));
			Dictionary<string, byte[]> entries = ReadWithZlib(PathOf("recovered.zip"));
			Assert.Equal("beta\n", Encoding.ASCII.GetString(entries["d/b.txt"]));
			Assert.Equal(string.Concat(Enumerable.Repeat("alpha\n", 50)), Encoding.ASCII.GetString(entries["d/a.txt"]));
		}

		[Fact]
		public void RecoverKeepsTheSoundEntriesOfADamagedArchive()
		{
			byte[] bytes = Sample().GetOutputBytes();
			// Finds the last central header and cuts the archive 10 bytes into it, so no end
			// record remains.
			int central = Encoding.Latin1.GetString(bytes).LastIndexOf("PK\u0001\u0002");
			// Cut inside the central directory, and spoil the text entry's data.
			byte[] damaged = bytes.Take(central + 10).ToArray();
			damaged[Encoding.Latin1.GetString(bytes).IndexOf("docs/text.txt") + 40] ^= 0x55;
			File.WriteAllBytes(PathOf("damaged.zip"), damaged);

			ZipArchive archive = new ZipArchive();
			List<string> errors = new List<string>();
			archive.OnError += (s, e) => errors.Add(e.Message);
			archive.Recover(PathOf("damaged.zip"));
			// Exactly one error, for the spoiled text entry, which is left out. empty.txt and
			// noise.bin survive.
			Assert.Single(errors);
			Assert.Contains("docs/text.txt", errors[0]);
			archive.Save(PathOf("recovered.zip"));
			Dictionary<string, byte[]> entries = ReadWithZlib(PathOf("recovered.zip"));
			Assert.Equal(new[] { "empty.txt", "noise.bin" }, entries.Keys.OrderBy(k => k));
			Assert.Equal(Noise, entries["noise.bin"]);
			// The recovered archive still holds its file, saves back into it and reads from it.
			archive.Save();
			Assert.Equal(Noise, ((ZipFile)archive["noise.bin"]).GetContent());
		}
	}
}
