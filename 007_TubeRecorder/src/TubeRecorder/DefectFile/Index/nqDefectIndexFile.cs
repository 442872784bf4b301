/*
 * Writes and reads a binary index of reference and defect entries: a 68-byte header followed by
 * 50-byte entries, each held in a pinned in-memory buffer as well as in the file. In write mode
 * the constructor creates the file and writes a provisional header. WriteReferenceEntry and
 * WriteDefectEntry then fill the buffer slot at the cursor kept in EntriesData and append that
 * slot to the file. Dispose seeks back and rewrites the header with the final counts and size. In
 * read mode the constructor loads the header, sizes the buffer from its entry count and entry
 * size, reads all entries and rescans them, throwing if the counts disagree with the header.
 * Shared instances reuse the owner's header and entry buffers with their own EntryData, so the
 * owner must stay undisposed while they are used.
 */
using System;
using System.Linq;
using System.IO;
using TubeInterop;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace TubeRecorder.DefectFile.Index
{
	/// Index file
	/// Binary file for faster lens lost detection during playback
	/// Created at the same time (with same file name) as the ref, defect and odt file
	/// 
	/// Index file contains:
	/// - header data, to check that this index file belongs to video file when playback video 
	/// - entry for reference line
	///		- flag: entry type (reference = dfeReference)
	///		- Number of processed lines when reference is created
	///		- Repeat number at this point
	///		- Defect film position of reference line
	///	- entry for a defective line 
	///		- flag: entry type (defect = dfeDefect)
	///		- Number of processed lines of defect position
	///		- Repeat number at this defect position
	///		- Defect film position of defect
	///		- Defective lanes 
	public class nqDefectIndexFile : IDisposable
	{
		#region Constants

		/// <summary>
		/// Path.ChangeExtension replaces any extension on the given file name with this one, so the
		/// index sits beside the other files of the same base name.
		/// </summary>
		private const string defaultFileExtension = ".tdi";
		
		#endregion

		#region Instances, Properties

		/// <summary>
		/// Records how an instance was built; Dispose uses it to decide whether this instance owns
		/// the header and entry buffers.
		/// </summary>
		public enum nqDefectIndexFileMode
		{
			ifmRead,
			ifmWrite,
			/// <summary>
			/// Set only by the private copy constructor; the instance borrows the buffers of
			/// another instance.
			/// </summary>
			ifmShared,
		}

		private nqDefectIndexFileMode Mode;
		private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The header is rewritten first because the write uses the header's pinned buffer, which
        /// is released just after; closing the handle comes last so the rewrite still has an open
        /// file.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
				// Update header data before close
				if(defectDataW != null)
				{
					// Only write instances have defectDataW set, so read and shared instances
					// never touch a file here. The rewrite stores the final entry counts and total
					// size over the provisional header written by the constructor.
					this.indexFileHeader.WriteAtBegin(hFile);
				}

                if (disposing)
                {
                    // Dispose managed resources.
					if (Mode != nqDefectIndexFileMode.ifmShared)
					{
						indexFileEntries.Dispose();
						indexFileHeader.Dispose();
					}

					if (defectDataW != null)
					{
						defectDataW.Dispose();
						defectDataW = null;
					}
                }
            
                // Note disposing has been done.
                disposed = true;
            }
        }

        ~nqDefectIndexFile()
        {
			Dispose(false);
        }

		/// <summary>
		/// In write mode these counts grow with each written entry; in read mode they are the
		/// values read from the file header.
		/// </summary>
		public ulong TotalNumberOfEntries { get { return this.indexFileHeader.indexFileTotalNumberOfEntries; } }
		public ulong NumberOfReferenceEntries { get { return this.indexFileHeader.indexFileNumberOfReferenceEntries; } }
		public ulong NumberOfDefectEntries { get { return this.indexFileHeader.indexFileNumberOfDefectEntries; } }

		private HeaderData indexFileHeader;
		public HeaderData Header { get { return this.indexFileHeader; } }

		private EntriesData indexFileEntries;

		private EntryData indexFileEntry;
		public EntryData CurrentEntry {	get { return this.indexFileEntry;}}

		public readonly string indexFileName;
		/// <summary>
		/// Non-null only in write mode, where it stays open until Dispose; the read constructor
		/// closes its own handle before returning.
		/// </summary>
		private SafeFileHandle defectDataW = null;
		/// <summary>
		/// Raw handle value passed to the Kernel32 read/write wrappers; it is taken from
		/// defectDataW in the write constructor and stays zero otherwise.
		/// </summary>
		private int hFile;
		/// <summary>
		/// Index of the most recent reference entry; each following defect entry stores it to link
		/// back. It starts at 0, so a reference should be written before the first defect.
		/// </summary>
		private uint currentIndexOfReferenceEntry;
		#endregion

		#region Write constructor
		// Write
		public nqDefectIndexFile(string aFilePath, string aFileName, uint aMaxNumberOfEntries, DateTime? aUtcNow=null)
		{
			// Prepare file name
			this.Mode = nqDefectIndexFileMode.ifmWrite;
            // Same naming rule as the read constructor, so a file written with a given path and
            // name is found again by the same arguments.
            this.indexFileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), nqDefectIndexFile.defaultFileExtension);
			this.indexFileHeader = new HeaderData(null);
			// The buffer holds aMaxNumberOfEntries entries of 50 bytes; for example, 1000 entries
			// reserve 50,000 bytes. Writing beyond that count throws.
			this.indexFileEntries = new EntriesData(aMaxNumberOfEntries);
			this.indexFileEntry = new EntryData(this.indexFileEntries);

			// Write header data + header data size
			this.indexFileHeader.indexFileUtcTime = (aUtcNow==null) ? this.indexFileHeader.indexFileUtcTime = DateTime.UtcNow : (DateTime)aUtcNow;
			// Only the ticks go into the file; the local time is kept in memory and recomputed
			// from the ticks on read.
			this.indexFileHeader.indexFileUtcTimeTicks = this.indexFileHeader.indexFileUtcTime.Ticks;
			this.indexFileHeader.indexFileLocalTime = this.indexFileHeader.indexFileUtcTime.ToLocalTime();

			// Open output file
            this.defectDataW = Kernel32.CreateFile(	this.indexFileName,
				Kernel32.EFileAccess.GenericWrite, 
				0, 
				IntPtr.Zero,
				Kernel32.ECreationDisposition.CreateAlways,
				Kernel32.EFileAttributes.Normal, 
				IntPtr.Zero);

			this.hFile = this.defectDataW.DangerousGetHandle().ToInt32();

			// The header is written with zero counts and adds its 68 bytes to indexFileTotalSize;
			// Dispose later overwrites it at offset 0 without adding to the size.
			this.WriteHeader();
		}

		#endregion

		#region Read constructor

		// Read
        public nqDefectIndexFile(string aFilePath, string aFileName)
		{
            // Prepare file name  
			this.Mode = nqDefectIndexFileMode.ifmRead;
            this.indexFileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), nqDefectIndexFile.defaultFileExtension);
			// A null array makes HeaderData allocate its own 68-byte buffer, which is enough for
			// headers whose stated size is at most 68.
			this.indexFileHeader = new HeaderData(null);

			// Read header data
			using(SafeFileHandle readFile = Kernel32.CreateFile(this.indexFileName,
				Kernel32.EFileAccess.GenericRead, 
				0, 
				IntPtr.Zero,
				Kernel32.ECreationDisposition.OpenExisting,
				Kernel32.EFileAttributes.Normal, 
				IntPtr.Zero))
			{
				int readFileIntPtr = readFile.DangerousGetHandle().ToInt32();

				// The header must be read first because the entry count and entry size it holds
				// decide how large the entries buffer is.
				this.ReadHeader(readFileIntPtr);
				// The buffer is sized to the exact stored count, so EntriesData's capacity checks
				// also stop any later attempt to add entries to a read instance.
				this.indexFileEntries = new EntriesData((uint)this.indexFileHeader.indexFileTotalNumberOfEntries, this.indexFileHeader.indexFileEntrySize);
				this.indexFileEntry = new EntryData(this.indexFileEntries);

				// Read entries
				this.ReadEntries(readFileIntPtr, this.indexFileHeader.indexFileTotalNumberOfEntries, this.indexFileHeader.indexFileEntrySize);

				// Check read data
				if(this.indexFileEntries.TotalNumberOfEntriesAvailable != this.indexFileHeader.indexFileTotalNumberOfEntries)
					throw new Exception("Inconsistence detected during scan of index file: total number " + this.indexFileEntries.TotalNumberOfEntriesAvailable + " of available entries does not mach expected number " + this.indexFileHeader.indexFileTotalNumberOfEntries + "."); 
				// Scan counts references and defects from the entry contents, so these checks
				// catch a header whose counts do not match its entries.
				if(this.indexFileEntries.NumberOfReferenceEntriesAvailable != this.indexFileHeader.indexFileNumberOfReferenceEntries)
					throw new Exception("Inconsistence detected during scan of index file: number " + this.indexFileEntries.NumberOfReferenceEntriesAvailable + " of available reference entries does not mach expected number " + this.indexFileHeader.indexFileNumberOfReferenceEntries + "."); 
				if(this.indexFileEntries.NumberOfDefectEntriesAvailable != this.indexFileHeader.indexFileNumberOfDefectEntries)
					throw new Exception("Inconsistence detected during scan of index file: number " + this.indexFileEntries.NumberOfDefectEntriesAvailable + " of available defect entries does not mach expected number " + this.indexFileHeader.indexFileNumberOfDefectEntries + "."); 
			}
		}

		#endregion

		#region Constructor used for shared read only

		/// <summary>
		/// Shares the header and entries objects by reference but creates a separate EntryData, so
		/// its field values do not overwrite those of the owner's CurrentEntry.
		/// </summary>
		private nqDefectIndexFile(nqDefectIndexFile aReferenceInstance)
		{
			Mode = nqDefectIndexFileMode.ifmShared;
			indexFileName = string.Empty;
			this.indexFileHeader = aReferenceInstance.indexFileHeader;
			this.indexFileEntries = aReferenceInstance.indexFileEntries;
			indexFileEntry = new EntryData(this.indexFileEntries);
		}

		/// <summary>
		/// Shared instances read through GotoAndRead, which uses an explicit index; ReadNext would
		/// move the cursor that is also shared with the owner.
		/// </summary>
		public nqDefectIndexFile CreateSharedReadOnlyInstance()
		{
			return new nqDefectIndexFile(this);
		}
		#endregion

		#region Write and Read methods

		private void WriteHeader()
		{
			// The returned byte count, 68, becomes the starting total size before any entry is
			// added.
			this.indexFileHeader.indexFileTotalSize += this.indexFileHeader.Write(this.hFile);
		}

		// Called after initial read/write and end of video write
		protected internal void WriteReferenceEntry(ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, ulong aDefectFilmIndex)
		{
			// Raising the total count first makes a full buffer throw before the slot is filled or
			// written to the file.
			this.indexFileEntries.IncrementAvailableTotalEntries();
			// Passing the current slot index as the reference number makes the stored reference
			// number equal the entry number with zero lanes, which is how IsReference recognises
			// the entry when it is read back.
			this.CurrentEntry.SetData(nqDefectFileEntryType.dfeReference, aCurrentProcessedLine, aCurrentRepeatNumber, aDefectFilmIndex,
				EntryData.noDefectiveLanes, (uint)indexFileEntries.CurrentEntryIndex);
			// Write sends the slot at the current cursor, so it must come after SetData and before
			// MoveNext; swapping the order would write the next, still empty slot.
			this.indexFileHeader.indexFileTotalSize += this.CurrentEntry.Write(hFile);
			// Remembered so that the defects written after this reference store its index.
			this.currentIndexOfReferenceEntry = (uint)this.indexFileEntries.CurrentEntryIndex;

			this.indexFileEntries.MoveNext();
			this.indexFileEntries.IncrementAvailableReferenceEntries();
			// The header counters move in step with the EntriesData counters; Dispose later writes
			// them into the file header.
			this.indexFileHeader.indexFileTotalNumberOfEntries += 1;
			this.indexFileHeader.indexFileNumberOfReferenceEntries += 1;
		}

		protected internal void WriteDefectEntry(ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, ulong aDefectFilmIndex, uint aDefectiveLanes)
		{
			this.indexFileEntries.IncrementAvailableTotalEntries();
			// The defect stores the index of the last reference written, linking it to that
			// reference during playback lookups.
			this.CurrentEntry.SetData(nqDefectFileEntryType.dfeDefect, aCurrentProcessedLine, aCurrentRepeatNumber, aDefectFilmIndex, 
				aDefectiveLanes, this.currentIndexOfReferenceEntry);
			this.indexFileHeader.indexFileTotalSize += this.CurrentEntry.Write(hFile);

			this.indexFileEntries.MoveNext();
			this.indexFileEntries.IncrementAvailableDefectEntries();
			this.indexFileHeader.indexFileTotalNumberOfEntries += 1;
			this.indexFileHeader.indexFileNumberOfDefectEntries += 1;
		}

		private uint ReadHeader(int hFile)
		{
			return this.indexFileHeader.Read(hFile);
		}

		private uint ReadEntries(int hFile, ulong numberOfEntries, uint entrySize)
		{
			return this.indexFileEntries.Read(hFile, numberOfEntries, entrySize);
		}
		#endregion

		#region Methods used by other classes
		/// <summary>
		/// Writes a fixed sample sequence that needs room for 8 entries. Indexes come out as
		/// reference 0, defects 1 to 3 linked to 0, reference 4, then defects 5 to 7 linked to 4.
		/// </summary>
		public void IndexFileCreate(string writeFileName)
		{
			this.WriteReferenceEntry(1, 2, 3);
			this.WriteDefectEntry(10, 20, 30, 40);
			this.WriteDefectEntry(100, 200, 300, 400);
			this.WriteDefectEntry(1000, 2000, 3000, 4000);
			this.WriteReferenceEntry(11, 22, 33);
			this.WriteDefectEntry(110, 220, 330, 440);
			this.WriteDefectEntry(1100, 2200, 3300, 4400);
			this.WriteDefectEntry(11000, 22000, 33000, 44000);
		}

		/// <summary>
		/// Reads into CurrentEntry by explicit index without moving the shared cursor; it returns
		/// false for indexes at or beyond the available count.
		/// </summary>
		public bool GotoAndRead(ulong readIndex)
		{
            return this.CurrentEntry.GotoAndRead(readIndex);
		}

		#endregion

		#region Header Data

		/// <summary>
		/// Keeps the header fields and a pinned 68-byte buffer. Write and Read copy the fields to
		/// and from that buffer in a fixed byte layout.
		/// </summary>
		public class HeaderData : IDisposable
		{
			private bool disposed;

			// Constants
			// Current version supports following format:
			// header data size current version = 52 bytes = binary data
			// + reserved data = 2 x ulong = 16 bytes
			// = total header size = 68
		public const uint indexFileCurrentVersionCurrentVersion = 1;
		// header data size + header data size = 16 +36 = 52
		public const uint indexFileCurrentVersionHeaderDataSize = 16 + 36;
		// header data + 2 x ulong
		public const uint indexFileCurrentVersionHeaderReservedLong = 2;
		// header data + 2 x ulong + header data size
		public const uint indexFileCurrentVersionHeaderSize = indexFileCurrentVersionHeaderDataSize + 8 * indexFileCurrentVersionHeaderReservedLong;

			// Public header data
			public DateTime indexFileLocalTime;
            public DateTime indexFileUtcTime;
			public long indexFileUtcTimeTicks;
            public ulong indexFileTotalSize;
            public ulong indexFileTotalNumberOfEntries;
            public ulong indexFileNumberOfReferenceEntries;
            public ulong indexFileNumberOfDefectEntries;

			// Private header data
			public uint indexFileCurrentVersion = indexFileCurrentVersionCurrentVersion;
			/// <summary>
			/// Overwritten by Read with the size stored in the file; Write always emits the
			/// current-version constants instead of these two fields.
			/// </summary>
			public uint indexFileHeaderSize = indexFileCurrentVersionHeaderSize;

			private byte[] indexHeader;
			/// <summary>
			/// The buffer stays pinned from construction until Dispose, so _dataPtr can be handed
			/// to the Kernel32 calls without the array moving.
			/// </summary>
			private GCHandle _dataGch;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        // Dispose managed resources.
                        TryUnlock();
                    }

                    // Note disposing has been done.
                    disposed = true;
                }
            }

            ~HeaderData()
            {
                Dispose(false);
            }

			/// <summary>
			/// The layout is header size, version and entry size as three uints (12 bytes), ticks
			/// as a long at offset 12, four ulong counters at offsets 20 to 52, then two zero
			/// ulongs, for 68 bytes in total. A short or failed write throws, so the caller's size
			/// total only counts complete headers.
			/// </summary>
			protected internal unsafe uint Write(int hFile)
			{
				uint bytesWritten;
				
				// Get pointer
				uint* pData = (uint*)_dataPtr;

				// Copy data from field to allocated memory
				*pData++ = indexFileCurrentVersionHeaderSize;
				*pData++ = indexFileCurrentVersionCurrentVersion;
				*pData++ = EntryData.indexFileCurrentVersionEntrySize;
                long* pDataLong = (long*)pData;
                *pDataLong++ = indexFileUtcTimeTicks;
                ulong* pDataU64 = (ulong*)pDataLong;
                *pDataU64++ = indexFileTotalSize;
                *pDataU64++ = indexFileTotalNumberOfEntries;
                *pDataU64++ = indexFileNumberOfReferenceEntries;
                *pDataU64++ = indexFileNumberOfDefectEntries;
				for(int i=0; i<indexFileCurrentVersionHeaderReservedLong;++i)
				{
					*pDataU64++ = 0;
				}

				if( !Kernel32.WriteFile( hFile , _dataPtr, indexFileCurrentVersionHeaderSize, out bytesWritten, IntPtr.Zero) || bytesWritten != indexFileCurrentVersionHeaderSize )
				{
					throw new Exception("Write index file header failed: not all data are successfully written!"); 
				}
				return bytesWritten;
			}

			// Update header data at beginning of file
			protected internal uint WriteAtBegin(int hFile)
			{
				long position;
				// After this the file pointer sits at 68, right after the header, not at the end
				// of the entries.
				Kernel32.SetFilePointerEx(hFile, 0, out position, Kernel32.MoveMethod.Begin);
				return this.Write(hFile);
			}

			/// <summary>
			/// Reads the stored size first so that headers shorter than 68 bytes can be read. For
			/// example, a stored size of 68 reads 64 more bytes, and the final check requires 64 +
			/// 4 = 68.
			/// </summary>
			protected internal unsafe uint Read(int hFile)
			{
				uint bytesRead;
				bool success;
				
				{
					success = Kernel32.ReadFile( hFile, _dataPtr, 4, out bytesRead, IntPtr.Zero); // 4 = sizeExtat
					uint headerSizeRead = *((uint*)(_dataPtr));
					// Sizes below 4 would make the second read length underflow, and sizes above
					// the buffer length would overrun the pinned buffer, so both are rejected
					// before the second read.
					if( !success || bytesRead != 4 || headerSizeRead < 4 || headerSizeRead > this.indexHeader.Length )
					{
						throw new Exception("Read index file header failed: not all data are successfully read!"); 
					}
					success = Kernel32.ReadFile( hFile, (IntPtr)_dataPtr+4, headerSizeRead - 4, out bytesRead, IntPtr.Zero);

					// Copy data from allocated memory into field
					uint* pData = (uint*)_dataPtr;
					// Parses the same layout that Write produces; the two reserved ulongs are read
					// into the buffer but ignored.
					this.indexFileHeaderSize = *pData++;
					this.indexFileCurrentVersion = *pData++;
					this.indexFileEntrySize = *pData++;
                    long* pDataLong = (long*)pData;
                    this.indexFileUtcTimeTicks = *pDataLong++;
                    ulong* pDataU64 = (ulong*)pDataLong;
                    this.indexFileTotalSize = *pDataU64++;
                    this.indexFileTotalNumberOfEntries = *pDataU64++;
                    this.indexFileNumberOfReferenceEntries = *pDataU64++;
                    this.indexFileNumberOfDefectEntries = *pDataU64++;

					indexFileUtcTime = new DateTime(indexFileUtcTimeTicks);
					indexFileLocalTime = indexFileUtcTime.ToLocalTime();
				}

				// The second read's success flag and byte count are checked only here, after
				// parsing, so parsed fields may already hold partial data when this throws.
				if( !success || bytesRead+4 != indexFileHeaderSize )
				{
					throw new Exception("Read index file header failed: not all data are successfully read!"); 
				}
				return bytesRead;
			}

			/// <summary>
			/// Replaced by the value from the file on Read; the read constructor uses it as the
			/// entry stride.
			/// </summary>
			public uint indexFileEntrySize = 50;
			private IntPtr _dataPtr = IntPtr.Zero;

			public HeaderData(byte[] array)
			{
                if (array == null)
                {
                    this.indexHeader = new byte[indexFileCurrentVersionHeaderSize];
                }
                else
                {
                    this.indexHeader = array;
                }
				// Pins the buffer immediately so Write and Read can use _dataPtr at any time until
				// Dispose.
				TryLock();
			}

			private void TryLock()
			{
				// Pins at most once, so repeated calls do not leak GCHandles.
				if (_dataPtr == IntPtr.Zero)
				{
					_dataGch = GCHandle.Alloc(this.indexHeader, GCHandleType.Pinned);
					_dataPtr = _dataGch.AddrOfPinnedObject();
				}
			}

			private void TryUnlock()
			{
				// Guards against freeing the handle twice when Dispose runs more than once.
				if (_dataPtr != IntPtr.Zero)
				{
					_dataGch.Free();
					_dataPtr = IntPtr.Zero;
				}
			}
		}
		#endregion

		#region Entries Data

		/// <summary>
		/// Owns the pinned byte buffer of all entries plus a cursor and counters. The cursor is
		/// shared by the writer, by Scan and by every EntryData built on the same instance.
		/// </summary>
		public class EntriesData : IDisposable
		{
			private bool disposed;

			/// <summary>
			/// Capacity in entries; MoveNext and the increment methods throw once it is reached.
			/// </summary>
			private readonly uint maxNumberOfEntries;
			public readonly uint indexFileEntrySize;

			/// <summary>
			/// Slot index used by EntryData for SetData, Write and ReadNext; it may equal
			/// maxNumberOfEntries, one past the last slot.
			/// </summary>
			private uint _currentEntryIndex;
			/// <summary>
			/// Total count versus reference and defect counts: in write mode they rise with each
			/// written entry, in read mode they come from Read and Scan.
			/// </summary>
			private ulong _availableTotalNumberOfEntries, _availableNumberOfReferenceEntries, _availableNumberOfDefectEntries;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        // Dispose managed resources.
                        TryUnlock();
                    }

                    // Note disposing has been done.
                    disposed = true;
                }
            }

            ~EntriesData()
            {
                Dispose(false);
            }
			#region Properties

			public ulong TotalNumberOfEntriesAvailable { get { return this._availableTotalNumberOfEntries; } }
			public ulong NumberOfReferenceEntriesAvailable { get { return this._availableNumberOfReferenceEntries; } }
			public ulong NumberOfDefectEntriesAvailable { get { return this._availableNumberOfDefectEntries; } }

			public uint CurrentEntryIndex { get { return this._currentEntryIndex; } }
			public bool CurrentIndexAvailable { get { return (this._currentEntryIndex >= 0 && this._currentEntryIndex < this._availableTotalNumberOfEntries); } }
			/// <summary>
			/// Compares only against the available count, not the buffer capacity, so slots
			/// reserved but not yet filled are reported as unavailable.
			/// </summary>
			public bool IndexAvailable(uint index) { return (index >= 0 && index < this._availableTotalNumberOfEntries); } 

			#endregion

			#region Data 

			private byte[] indexEntries;
			private GCHandle _dataGch;
			private IntPtr _dataPtr = IntPtr.Zero;
			/// <summary>
			/// Base address of the pinned buffer; EntryData adds index times entry size to it.
			/// </summary>
			public IntPtr DataPtr { get { return this._dataPtr; } }
			#endregion


			/// <summary>
			/// Capacity and entry size stay zero with this constructor.
			/// </summary>
			public EntriesData(byte[] array)
			{
				this.indexEntries = array;
				this.TryLock();
			}

			public EntriesData(uint aMaxNumberOfEntries)
			{
				this.maxNumberOfEntries = aMaxNumberOfEntries;
				this.indexFileEntrySize = EntryData.indexFileCurrentVersionEntrySize;
				// Uses the current-version size of 50 bytes per entry for writing.
				this.indexEntries = new byte[this.maxNumberOfEntries * this.indexFileEntrySize];
				this.TryLock();
			}

			public EntriesData(uint aMaxNumberOfEntries, uint aIndexFileEntrySize)
			{
				this.maxNumberOfEntries = aMaxNumberOfEntries;
				// The read path passes the entry size from the file header, so the stride follows
				// the file rather than the current-version constant.
				this.indexFileEntrySize = aIndexFileEntrySize;
				this.indexEntries = new byte[this.maxNumberOfEntries * this.indexFileEntrySize];
				this.TryLock();
			}

			/// <summary>
			/// Reads all entries in one call into the pinned buffer, sets the total count, then
			/// rebuilds the reference and defect counts by scanning. For example, 8 entries of 50
			/// bytes need 400 bytes.
			/// </summary>
			protected internal uint Read(int hFile, ulong totalNumberOfEntries, uint entrySize)
			{
				// Check max allocated memory before reading
				uint sizeToRead = (uint)(totalNumberOfEntries * entrySize);
				// An empty file returns here, leaving all counts at zero, which matches a header
				// with zero entries.
				if(sizeToRead == 0)
					return 0;
				if(this.indexEntries.Length < sizeToRead)
					throw new Exception("Not enough memory reserved to read " + totalNumberOfEntries + " entries of size " + entrySize + ". Need " + sizeToRead + " bytes but available only " + this.indexEntries.Length + " bytes.");
				this._currentEntryIndex = 0;
				uint bytesRead;
				if( !Kernel32.ReadFile( hFile , this._dataPtr, sizeToRead, out bytesRead, IntPtr.Zero) || bytesRead != totalNumberOfEntries * entrySize )
				{
					throw new Exception("Read index file entries failed: not all data are successfully read!"); 
				}

				// The total must be set before Scan because ReadNext stops at this count.
				this._availableTotalNumberOfEntries = totalNumberOfEntries;

				// Scan to count reference and defect entries
				this.Scan();

				return bytesRead;
			}

			/// <summary>
			/// Walks every entry through a temporary EntryData and checks that each stored entry
			/// number equals its position. It counts the entries IsReference accepts as references
			/// and all others as defects, then resets the cursor to 0.
			/// </summary>
			private void Scan()
			{
			// Initial values:
				this._availableNumberOfReferenceEntries = 0;
				this._availableNumberOfDefectEntries = 0;
			// Scan
				this.MoveToFirst();
				EntryData entryData = new EntryData(this);
				UInt64 currentEntryNumber = 0;
				// ReadNext advances the shared cursor; with 8 entries it succeeds 8 times, and the
				// ninth call sees index 8 as unavailable and ends the loop.
				while(entryData.ReadNext())
				{
					if(entryData.CurrentEntryNumber != (ulong)currentEntryNumber)
						throw new Exception("Inconsistence detected during scan of index file: entry number does not mach expected number.");
					if(entryData.IsReference)
						this._availableNumberOfReferenceEntries++;
					else
						this._availableNumberOfDefectEntries++;
					++currentEntryNumber;
				}
			// Set current entry to first entry
				this.MoveToFirst();
			}

			protected internal void MoveToFirst()
			{
				this._currentEntryIndex = 0;
			}

			/// <summary>
			/// The check lets the cursor reach maxNumberOfEntries, one past the last slot, so the
			/// final entry can still be followed by a MoveNext; only moving beyond that throws.
			/// </summary>
			protected internal void MoveNext()
			{
				if(this._currentEntryIndex >= this.maxNumberOfEntries)
					throw new Exception("Max number of entries for index file reached."); 
				++this._currentEntryIndex;
			}

			protected internal void IncrementAvailableTotalEntries()
			{
				// Write capacity is enforced here on the total count, before any slot is filled.
				if(this._availableTotalNumberOfEntries >= this.maxNumberOfEntries)
					throw new Exception("Max number of entries for index file reached."); 
				++this._availableTotalNumberOfEntries;
			}

			protected internal void IncrementAvailableReferenceEntries()
			{
				// Checks the sum of both kinds, since references and defects share the same
				// capacity.
				if(this._availableNumberOfReferenceEntries + this._availableNumberOfDefectEntries >= this.maxNumberOfEntries)
					throw new Exception("Max number of reference entries for index file reached."); 
				++this._availableNumberOfReferenceEntries;
			}

			protected internal void IncrementAvailableDefectEntries()
			{
				if(this._availableNumberOfReferenceEntries + this._availableNumberOfDefectEntries >= this.maxNumberOfEntries)
					throw new Exception("Max number of reference defect for index file reached."); 
				++this._availableNumberOfDefectEntries;
			}

			private void TryLock()
			{
				if (this._dataPtr == IntPtr.Zero)
				{
					this._dataGch = GCHandle.Alloc(this.indexEntries, GCHandleType.Pinned);
                    this._dataPtr = this._dataGch.AddrOfPinnedObject();
				}
			}

			private void TryUnlock()
			{
				if (this._dataPtr != IntPtr.Zero)
				{
					this._dataGch.Free();
					this._dataPtr = IntPtr.Zero;
				}
			}
		}
		#endregion

		#region Entry Data

		/// <summary>
		/// Views one entry of an EntriesData buffer through plain fields. SetData packs the fields
		/// into the slot at the cursor, and GetData unpacks a slot back into the fields.
		/// </summary>
		public class EntryData
		{
			// Constants
			public const uint noDefectiveLanes = 0;
			/// <summary>
			/// The 42 bytes are entry number (8), type (2), processed line (8), repeat number (8),
			/// film position (8) and reference number with defective lanes packed into one ulong
			/// (8); one reserved ulong brings an entry to 50 bytes.
			/// </summary>
			public const int indexFileCurrentVersionEntryDataSize = 42; // version data
			public const int indexFileCurrentVersionEntryReservedLong = 1; // reserved data 
			public const int indexFileCurrentVersionEntrySize = indexFileCurrentVersionEntryDataSize + 8*indexFileCurrentVersionEntryReservedLong;

			// Instances
			private readonly EntriesData dataEntries;
			/// <summary>
			/// Replaced by the EntriesData stride in the constructor, so reading follows the entry
			/// size of the loaded file.
			/// </summary>
			public readonly uint indexFileEntrySize = indexFileCurrentVersionEntrySize;

			// Properties
			private nqDefectFileEntryType currentEntryType;
			protected internal UInt64 currentEntryNumber;							// dfeEntryIndex = 0,
			protected internal UInt64 currentProcessedLine;							// dfeProcessedLine
			protected internal UInt64 currentRepeatNumber;							// dfeRepeatNumber 
			protected internal UInt64 defectFilmPosition;							// dfeDefectFilmPosition; - image number on film
			protected internal UInt32 defectiveLanes;								// dfeDefectiveLanes;  - mask for defective lanes
			// Only valid for defective lanes
			private UInt32 referenceEntryNumber;									// dfeReferenceEntryNumber; - reference entry is this is a defect
			/// <summary>
			/// Address of the slot at the shared cursor; for example, cursor 3 with 50-byte entries
			/// gives base + 150.
			/// </summary>
			private IntPtr dataPtr { get { return (IntPtr)this.dataEntries.DataPtr + (int)(this.dataEntries.CurrentEntryIndex * this.indexFileEntrySize); } }
			public ulong CurrentEntryNumber { get { return this.currentEntryNumber; } }
			public uint CurrentReferenceNumber { get { return this.referenceEntryNumber; } }
			/// <summary>
			/// Decided by the reference number and lanes, not by the stored type field: a reference
			/// stores its own index and no lanes.
			/// </summary>
			public bool IsReference { get { return (this.referenceEntryNumber==this.currentEntryNumber) && (this.defectiveLanes==noDefectiveLanes); } }
			public nqDefectFileEntryType Type { get { return this.currentEntryType; } }
			public ulong DefectFilmPosition { get { return this.defectFilmPosition; } }

			public EntryData(EntriesData aEntries) { this.dataEntries = aEntries; this.indexFileEntrySize = aEntries.indexFileEntrySize; }

			// Write index file
			protected internal unsafe void SetData(nqDefectFileEntryType aCurrentEntryType, ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, ulong aDefectFilmIndex, uint aDefectiveLanes, uint aReferenceEntryNumber)
			{
				// The entry number is the slot index; Scan later checks this equality when the
				// file is read back.
				this.currentEntryNumber = (UInt64)this.dataEntries.CurrentEntryIndex;
				this.currentEntryType = aCurrentEntryType;
				this.currentProcessedLine = aCurrentProcessedLine;
				this.currentRepeatNumber = aCurrentRepeatNumber;
				this.defectiveLanes = aDefectiveLanes;
				this.defectFilmPosition = aDefectFilmIndex;
				this.referenceEntryNumber = aReferenceEntryNumber;
				
				// Get pointer
				UInt64* pData = (UInt64*)dataPtr;
				// Copy data from field to allocated memory version by version
				*pData++ = this.currentEntryNumber;
				// The 2-byte type shifts every following ulong to an offset of 10 plus a multiple
				// of 8; GetData must step through the same sizes in the same order.
				UInt16* pDataU16 = (UInt16*)pData;
				*pDataU16++ = (UInt16)aCurrentEntryType;
				pData = (UInt64*)pDataU16;
				*pData++ = (UInt64)this.currentProcessedLine;
				*pData++ = (UInt64)this.currentRepeatNumber;
				*pData++ = (UInt64)this.defectFilmPosition;
				// Puts the reference number in the high 32 bits and the lanes in the low 32 bits.
				// For example, reference 4 with lanes 440 (0x1B8) gives 0x00000004000001B8.
				UInt64 test = (UInt64)(((UInt64)this.referenceEntryNumber<<32) | (this.defectiveLanes));
				*pData++ = test;

				for(int i=0; i<indexFileCurrentVersionEntryReservedLong; ++i)
				{
					*pData++ = 0;
				}
			}
			
			/// <summary>
			/// Writes the 50-byte slot at the cursor as it is now, so it must run after SetData and
			/// before the cursor moves; short writes throw.
			/// </summary>
			protected internal uint Write(int hFile)
			{
				uint bytesWritten;
				if( !Kernel32.WriteFile( hFile, this.dataPtr, indexFileCurrentVersionEntrySize, out bytesWritten, IntPtr.Zero) 
					|| bytesWritten != indexFileCurrentVersionEntrySize )
					throw new Exception("Write index file entry failed: not all data are successfully written!"); 
				return bytesWritten;
			}

			// Read index file
			public bool ReadNext()
			{
				// Stops at the available count, not at capacity, so reads never go past the loaded
				// entries.
				if(!this.dataEntries.CurrentIndexAvailable)
					return false;
				this.GetData(this.dataPtr);
				this.dataEntries.MoveNext();
				return true;
			}

			// Read entry at given index
			public bool GotoAndRead(ulong readIndex)
			{
				// On false the fields keep the values of the previous read.
				if(!this.dataEntries.IndexAvailable((uint)readIndex))
					return false;
				// Computes the address from the given index instead of the cursor, so shared
				// readers do not disturb one another or the owner.
				IntPtr dataPtrToRead = (IntPtr)this.dataEntries.DataPtr + (int)readIndex * (int)indexFileEntrySize;
				this.GetData(dataPtrToRead);
				return true;
			}

			private unsafe void GetData(IntPtr dataPtr)
			{
				// Get pointer
				UInt64* pData = (UInt64*)dataPtr;
				// Copy data from allocated memory to fields version by version
				this.currentEntryNumber = *pData++;
				UInt16* pDataU16 = (UInt16*)pData;
				// The type is taken as stored and is not checked against the enum values.
				this.currentEntryType = (nqDefectFileEntryType)(*pDataU16++);
				pData = (UInt64*)pDataU16;
				this.currentProcessedLine = *pData++;
				this.currentRepeatNumber = *pData++;
				this.defectFilmPosition = *pData++;
				UInt64 test = *pData++;
				// Reverses the packing in SetData: the low 32 bits give the lanes and the high 32
				// bits give the reference number.
				this.defectiveLanes = (UInt32)(test & 0xffffffff);
				this.referenceEntryNumber = (UInt32)(test >> 32);
			}
		}
		#endregion
	}
}
