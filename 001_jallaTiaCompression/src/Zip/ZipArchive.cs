/*
 * Represents a whole archive as the root directory of its items and owns the ZipStream that reads,
 * writes and splits it; the constructor creates that stream with a back-reference to the archive.
 * Load and Recover hand a file or a caller's stream to it, and each public Save overload funnels
 * into one internal Save that refuses spanned archives. Internal DoOn methods raise the public
 * events under a lock on the archive and copy the handler's answers back through ref parameters.
 * TraceError records the last error, writes it to a log that is created on first use, in memory or
 * in a file, and raises OnError.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace jallaTia.Compression.Zip
{
	/// <summary>
	/// Container for everything in the archive.
	/// </summary>
	public class ZipArchive : ZipDirectory
	{
		public event ZipDiskEventHandler OnDiskRequired;
		public event ZipErrorEventHandler OnError;
		public event ZipProgressEventHandler OnProgress;
		public event ZipEncryptionEventHandler OnPasswordRequired;

		internal bool m_relativePath = true;
		internal bool m_allowSpanning = false;
		/// <summary>
		/// Save reads this flag through the stream's archive and throws a ZipException while it is
		/// set.
		/// </summary>
		internal bool m_spanned = false;
		internal int m_splitSize = 0;

		internal CompressionLevel m_compressionLevel = CompressionLevel.Normal;
		internal CompressionMethod m_compressionMethod = CompressionMethod.Deflated;
		internal EncryptionType m_encryption = EncryptionType.NoEncryption;
		/// <summary>
		/// IsEncrypted counts only a non-empty password together with an encryption type other than
		/// NoEncryption.
		/// </summary>
		internal string m_password = "";
		internal string m_lastSuccesfulPassword = "";

        private string m_logFile = null;
        /// <summary>
        /// Read only when CreateLogger runs, to choose between an in-memory StringWriter and a
        /// StreamWriter on m_logFile. Changing it after the logger exists has no effect until
        /// CreateLogger is called again.
        /// </summary>
        private bool m_memoryLogging = true;
        private bool m_enableLogging = true;
        private bool m_enableTracing = false;
        private bool m_appendLog = true;
        /// <summary>
        /// Created by the first WriteToLog or WriteLineToLog call made while logging is enabled, or
        /// by a direct CreateLogger call.
        /// </summary>
        private TextWriter m_logger=null;
            
        private Exception m_lastException = null;
        private string m_lastError = null;

		public ZipArchive() : base()
		{
            TestLicense();
            m_archiveStream = new ZipStream(this);
		}

		/// <summary>
		/// With no handler attached, fileName and cancel stay as the caller passed them. Otherwise
		/// the handler may change both through the event arguments, and both are copied back.
		/// </summary>
		internal void DoOnDiskRequired(int diskNumber, DiskRequirementReason reason, ref string fileName, ref bool cancel)
		{
			lock(this)
			{
				if(OnDiskRequired!=null)
				{
					ZipDiskEventArgs e = new ZipDiskEventArgs(diskNumber, reason, fileName);
					OnDiskRequired(this, e);
					fileName = e.FileName;
					cancel = e.Cancel;
				}
			}
		}

		internal void DoOnError(Exception e)
		{
			lock(this)
			{
				if(OnError!=null)
					OnError(this, new ZipErrorEventArgs(e.Message));
			}
		}

		internal void DoOnProgress(long position, long length, string message)
		{
			lock(this)
			{
				if(OnProgress!=null)
					OnProgress(this, new ZipProgressEventArgs(position, length, message));
			}
		}

		/// <summary>
		/// The handler receives the current password and cancel flag, and whatever it leaves in the
		/// event arguments replaces the caller's password and cancel values.
		/// </summary>
		internal void DoOnPasswordRequired(ref string password, string itemname, ref bool cancel)
		{
			lock(this)
			{
				if(OnPasswordRequired!=null)
				{
					ZipEncryptionEventArgs e = new ZipEncryptionEventArgs(password, itemname, cancel);
					OnPasswordRequired(this, e);

					password = e.Password;
					cancel = e.Cancel;
					itemname = e.Itemname;
				}
			}
		}

		#region Load,Save and Split functions.
		/// <summary>
		/// Opens the file read-write and loads it for reading and updating. If either step throws,
		/// it reopens the file read-only and loads it for reading alone, so an archive that can't
		/// be written can still be read. The first failure is logged only as a warning.
		/// </summary>
		public void Load(string path)
		{
			m_name = path;
			FileStream fileStream = null;
			try
			{
				// OpenOrCreate means a path that does not exist becomes a new empty file instead
				// of an error.
				fileStream = System.IO.File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
				// True is passed here and in Recover, where the archive opened the stream itself;
				// Load(Stream) passes false for a caller's stream.
				m_archiveStream.LoadStream(fileStream, ZipOperation.Read|ZipOperation.Update, true);
			}
			catch(Exception e0)
			{
				TraceError(e0, MessageType.Warning);
				try
				{
					fileStream = System.IO.File.Open(path, FileMode.OpenOrCreate, FileAccess.Read);
					m_archiveStream.LoadStream(fileStream, ZipOperation.Read, true);
				}
				catch(Exception e1)
				{
                    TraceError(e0, MessageType.Error); 
					throw e1;
				}
			}
		}

		public void Load(System.IO.Stream baseStream)
		{
			try
			{
                // A FileStream supplies its file name as the archive name; any other stream leaves
                // the name empty.
                m_name = (baseStream is System.IO.FileStream) ? (baseStream as System.IO.FileStream).Name : "";
                m_archiveStream.LoadStream(baseStream, ZipOperation.Read|ZipOperation.Update, false);
			}
			catch(Exception e)
			{
                TraceError(e, MessageType.Error); 
				throw e;
			}
		}

		/// <summary>
		/// Saves into a fresh MemoryStream and returns its bytes. ToArray still works after a
		/// MemoryStream is closed, so handing it over with ownership set does not lose the data.
		/// </summary>
		public byte[] GetOutputBytes()
		{
			MemoryStream ms = new MemoryStream();
			m_archiveStream.SaveToStream(ms, true);
			return ms.ToArray();
		}

		/// <summary>
		/// On success a commit line is logged. On failure the error is recorded as the last error,
		/// logged, raised through OnError and thrown again.
		/// </summary>
		internal void Save(System.IO.Stream targetStream, bool ownStream)
		{
			if(m_archiveStream.m_archive.m_spanned)
				throw new ZipException("You can't add to or remove from a spanned zip archive.");
			else
			{
				try
				{
					m_archiveStream.SaveToStream(targetStream, ownStream);
                    WriteLineToLog("Changes in the archive are committed.");
				}
				catch(Exception e)
				{
                    TraceError(e, MessageType.Error); 
					throw e;
				}
			}
		}

		public void Save()
		{
			// A null target goes straight to SaveToStream with ownership set.
			Save(null, true);
		}

		public void Save(System.IO.Stream targetStream)
		{
			Save(targetStream, false);
		}

		public void Save(string targetArchiveName)
		{
			// An existing file is opened in place rather than recreated, and a missing one is
			// created. The stream is handed over with ownership and is also closed in the finally
			// block.
			FileStream st = System.IO.File.Open(targetArchiveName, (System.IO.File.Exists(targetArchiveName)?FileMode.Open:FileMode.Create), FileAccess.ReadWrite);
			try{ Save(st, true); } finally{ st.Close(); }
		}

		public void Split(string targetFilename, int splitSize)
		{
			m_archiveStream.SplitStream(targetFilename, splitSize);
		}

		#endregion



		#region Archive Properties
		public bool IsEmpty
		{
			get
			{
				return m_items.Count==0;
			}
		}

		/// <summary>
		/// For example, StandardEncryption with password "abc" counts as encrypted, but
		/// StandardEncryption with an empty or null password does not.
		/// </summary>
		internal bool IsEncrypted
		{
			get
			{
				return m_encryption!=EncryptionType.NoEncryption && m_password!=null && m_password.Length>0;
			}
		}

		public CompressionLevel CompressionLevel
		{
			get{ return m_compressionLevel; }
			set{ m_compressionLevel = value; }
		}

		public bool RelativePath
		{
			get{ return m_relativePath; }
			set{ m_relativePath = value; }
		}

		public bool WorkWithTempFile
		{
			get
			{
				return m_archiveStream.m_workWithTempFile;
			}
			set
			{
				m_archiveStream.m_workWithTempFile = value;
			}
		}

		public string TempFilePath
		{
			get
			{
				return m_archiveStream.m_tempFilePath;
			}
			set
			{
				m_archiveStream.m_tempFilePath = value;
			}
		}

		public EncryptionType Encryption
		{
			get
			{
				return m_encryption;
			}
			// Any type other than NoEncryption or StandardEncryption throws a ZipException and
			// leaves the current setting unchanged.
			set
			{
				if(value!=EncryptionType.NoEncryption&&
					value!=EncryptionType.StandardEncryption)
					throw new ZipException("Only StandardEncryption is supported at this time.");
				else
					m_encryption = value;
			}
		}

		public string Password
		{
			get
			{
				return m_password;
			}
			set
			{
				m_password = value;
			}
		}

		public Exception LastException
		{
			get
			{
				return m_lastException;
			}
			set
			{
				m_lastException = value;
			}
		}

		public string LastError
		{
			get
			{
				return m_lastError;
			}
			set
			{
				m_lastError = value;
			}
		}

		public string LogFile
		{
			get 
			{
				return m_logFile;
			}
			set 
			{
				m_logFile = value;
			}
		}

        public bool MemoryLogging
        {
            get 
            {
                return m_memoryLogging;
            }
            set 
            {
                m_memoryLogging = value;
            }
        }

        public bool EnableLogging
        {
            get
            {
                return m_enableLogging;
            }
            set
            {
                m_enableLogging = value;
            }
        }

        public bool EnableTracing
        {
            get
            {
                return m_enableTracing;
            }
            set
            {
                m_enableTracing = value;
            }
        }

        public bool AppendLog
        {
            get 
            {
                return m_appendLog;
            }
            set 
            {
                m_appendLog = value;
            }
        }

		public bool AllowSpanning
		{
			get
			{
				return m_allowSpanning;
			}
			set
			{
				m_allowSpanning = value;
			}
		}

		public bool Spanned
		{
			get{ return m_spanned; }
		}

		public int SplitSize
		{
			get{ return m_splitSize; }
		}
		#endregion


		#region Some stream procedures...
		/// <summary>
		/// Decides whether two streams refer to the same storage. It checks reference equality
		/// first, then a shared buffer for memory streams, then the full path for file streams. Any
		/// other pair of streams counts as different.
		/// </summary>
		internal static bool IsSameSource(System.IO.Stream source, Stream dest)
		{
			if(source==dest)
				return true;
			
			if(source is System.IO.MemoryStream)
			{
				// Two memory streams match only when they share one buffer object, not when their
				// contents are equal.
				// A stream made over a caller's array does not expose its buffer, and shares none.
				ArraySegment<byte> sourceBuffer, destBuffer;
				if(dest is System.IO.MemoryStream && (source as System.IO.MemoryStream).TryGetBuffer(out sourceBuffer) && (dest as System.IO.MemoryStream).TryGetBuffer(out destBuffer) && sourceBuffer.Array == destBuffer.Array)
					return true;
			}
			else if(source is System.IO.FileStream && dest is System.IO.FileStream)
			{
				string n1 = System.IO.Path.GetFullPath((source as System.IO.FileStream).Name);
				string n2 = System.IO.Path.GetFullPath((dest as System.IO.FileStream).Name);
				// The ignoreCase argument makes "C:\Data\a.zip" and "c:\data\A.ZIP" count as one
				// file.
				if(String.Compare(n1, n2, true)==0)
					return true;
			}

			return false;
		}
		#endregion



        #region Trace Error and Logging...
        /// <summary>
        /// Wraps the message in a new Exception so that LastException is set on this path too. The
        /// log line is the time, a tab, the upper-cased type, " :", a tab and the message, for
        /// example "...\tERROR :\tdisk full".
        /// </summary>
        internal void TraceError(string errorMessage, MessageType type)
        {
            m_lastError = errorMessage;
            m_lastException = new Exception(errorMessage);
            WriteLineToLog("{0}\t{2} :\t{1}", DateTime.Now, errorMessage, type.ToString().ToUpper(CultureInfo.InvariantCulture));
            DoOnError(m_lastException);
        }

        internal void TraceError(Exception e, MessageType type)
        {
            m_lastError = e.Message;
            m_lastException = e;
            WriteLineToLog("{0}\t{2} :\t{1}", DateTime.Now, m_lastError, type.ToString().ToUpper(CultureInfo.InvariantCulture));
            DoOnError(m_lastException);
        }

        /// <summary>
        /// m_logger is assigned before the header line is written, so the WriteLineToLog call below
        /// finds it set and does not call back into CreateLogger.
        /// </summary>
        public void CreateLogger()
        {
            if (m_memoryLogging)
                m_logger = new StringWriter();
            else
            {
                // m_appendLog decides whether an existing log file is extended or overwritten.
                // AutoFlush keeps every line on disk, so GetLog can read the file back while the
                // writer is still open.
                m_logger = new StreamWriter(m_logFile, m_appendLog);
                (m_logger as StreamWriter).AutoFlush = true;
            }

            WriteLineToLog(
                String.Format("devCompress.Net ({0}-{1})",
                Assembly.GetExecutingAssembly().GetName().Version.ToString(), 1));
        }

        /// <summary>
        /// Logging and tracing are independent, so a message can go to the logger, to Trace, to
        /// both or to neither.
        /// </summary>
        public void WriteToLog(string value)
        {
            if (m_enableLogging)
            {
                if (m_logger == null)
                    CreateLogger();

                m_logger.Write(value);
            }

            if (m_enableTracing)
                Trace.Write(value);
        }

        public void WriteToLog(string format, params Object[] args)
        {
            if (m_enableLogging)
            {
                if (m_logger == null)
                    CreateLogger();

                m_logger.Write(format, args);
            }

            if (m_enableTracing)
                Trace.Write(String.Format(format, args));
        }

        public void WriteLineToLog(string value)
        {
            if (m_enableLogging)
            {
                if (m_logger == null)
                    CreateLogger();

                m_logger.WriteLine(value);
            }

            if (m_enableTracing)
                Trace.WriteLine(value);
        }

        public void WriteLineToLog(string format, params Object[] args)
        {
            if (m_enableLogging)
            {
                if (m_logger == null)
                    CreateLogger();

                m_logger.WriteLine(format, args);
            }

            if (m_enableTracing)
                Trace.WriteLine(String.Format(format, args));
        }

        /// <summary>
        /// Returns an empty string until a logger exists. A file log is read through a separate
        /// FileStream with FileShare.ReadWrite, so it can be opened while the StreamWriter still
        /// holds the file.
        /// </summary>
        public string GetLog()
        {
            if (m_logger != null)
            {
                if (m_logger is StringWriter)
                    return (m_logger as StringWriter).GetStringBuilder().ToString();


                using (StreamReader reader = new StreamReader(new FileStream(m_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }

            return "";
        }

        #endregion

        public void Recover(string path)
        {
            FileStream fileStream = null;
            try
            {
                fileStream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                Recover(fileStream);
            }
            catch
            {
                // On success the archive owns the stream, so it is closed only on failure.
                if (fileStream != null)
                    fileStream.Close();
                throw;
            }
        }

        /// <summary>
        /// Loads the stream with the Streaming operation rather than Read|Update, and hands it over
        /// with ownership. Failures are traced and thrown again, as Load does.
        /// </summary>
        public void Recover(Stream baseStream)
        {
            try
            {
                m_archiveStream.LoadStream(baseStream, ZipOperation.Streaming, true);
            }
            catch (Exception e)
            {
                TraceError(e, MessageType.Error);
                throw e;
            }
        }

		#region Licensing...
        internal void TestLicense()
		{
		}
		#endregion
	}
}
