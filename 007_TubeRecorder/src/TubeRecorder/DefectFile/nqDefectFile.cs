/*
 * Reads and writes a binary defect file through Win32 file handles, and keeps a companion index
 * file (nqDefectIndexFile) in step with it entry by entry. A write-mode instance first writes a
 * 104-byte header. It then appends entries: a reference entry holding image rows whenever the
 * reference line and repeat change, and one defect entry per call holding per-lane statistics and
 * serialized blob data. Dispose rewrites the header with the final counts. A read-mode instance
 * opens the file exclusively, checks the header and every entry against the index, then serves
 * random or sequential reads into one reusable EntryData. A shared instance reads a file that its
 * writer is still appending to.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TubeInterop;
using TubeRecorder.DefectFile.Index;
using TubeSpeedAlgorithms;

namespace TubeRecorder.DefectFile
{

    /// <summary>
    /// Owns the defect-file handle, the header, the entry cursor, one reusable EntryData and the
    /// index file. Which of these it owns, and which it borrows, depends on the constructor used
    /// and is recorded in Mode.
    /// </summary>
    public class nqDefectFile: IDisposable
    {
        /// <summary>
        /// fmShared instances borrow the writer's HeaderData object, so Dispose leaves that object
        /// to the writer.
        /// </summary>
        private readonly nqDefectFileMode Mode;
        private bool disposed;
        private readonly string fileName;
        private readonly nqDefectFile.HeaderData defectFileHeader;
        private readonly nqDefectFile.EntriesData defectFileEntries;
        private readonly nqDefectFile.EntryData defectFileEntry;
        private readonly uint referenceWidthInPixels;
        private readonly uint referenceHeightInPixels;
        private readonly nqDefectIndexFile indexFile;
        /// <summary>
        /// Write mode holds only defectDataW/hFileW; read and shared modes hold only
        /// defectDataR/hFileR. The Int32 copies are what the Kernel32 wrappers take, and the
        /// SafeFileHandle keeps the handle open until Dispose.
        /// </summary>
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle defectDataW;
        private readonly Int32 hFileW;
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle defectDataR;
        private readonly Int32 hFileR;
        /// <summary>
        /// Lane and image counts passed on to SetDefectData: lanes 1 to this value minus 1 are
        /// examined, over rows 0 to MaxImagesPerLane minus 1 of the pixel-defect array. Only the
        /// write constructor sets them.
        /// </summary>
        private readonly int nqConst_MaxNoOfLanesForSIMDAlgorithms;
        private readonly int nqConst_MaxImagesPerLane;



        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag guards both the final header write and the disposing of handles, so
        /// repeated Dispose calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only a writer has a write handle and no read handle. It rewrites the header at
                // offset 0 so that the final counts, total size and maxima reach the file. The
                // header written by the constructor held zeros for all of these. This step also
                // runs on the finalizer path, before any handle object is disposed.
                if (defectDataW != null && defectDataR == null)
                    defectFileHeader.WriteAtBegin(hFileW);

                if (disposing)
                {
                    // A shared instance's header is the writer's object; unpinning it here would
                    // take away the buffer the writer still needs for its final header write.
                    if (Mode != nqDefectFileMode.fmShared)
                    {
                        defectFileHeader.Dispose();
                    }

                    if (defectDataW != null)
                    {
                        defectDataW.Dispose();
                    }

                    if (defectDataR != null)
                    {
                        defectDataR.Dispose();
                    }

                    // Shared instances receive their own index instance from
                    // CreateSharedReadOnlyInstance, so each one disposes only its own.
                    if (indexFile != null)
                    {
                        indexFile.Dispose();
                    }

                    // Releases the entry's pinned header, blob and reference buffers; the latter
                    // two are 124,800,000 bytes each.
                    if (defectFileEntry != null)
                    {
                        defectFileEntry.Dispose();
                    }
                }

                disposed = true;
            }
        }

        ~nqDefectFile()
        {
            Dispose(false);
        }

        /// <summary>
        /// These properties read header fields. In write mode they grow as WriteEntry runs. In read
        /// mode they hold the values loaded and cross-checked by the constructor. A shared instance
        /// sees the writer's live values because it holds the same header object.
        /// </summary>
        public uint NumberOfActiveLanes {
            get {
                return defectFileHeader.numberOfActiveLanes;
            }
        }

        public ulong TotalNumberOfEntries {
            get {
                return defectFileHeader.defectFileTotalNumberOfEntries;
            }
        }

        public ulong NumberOfReferenceEntries {
            get {
                return defectFileHeader.defectFileNumberOfReferenceEntries;
            }
        }

        public ulong NumberOfDefectEntries {
            get {
                return defectFileHeader.defectFileNumberOfDefectEntries;
            }
        }

        public nqDefectFile.HeaderData Header {
            get {
                return defectFileHeader;
            }
        }

        /// <summary>
        /// A single EntryData is reused for every read and write, so each GotoAndReadEntry or
        /// ReadHeadersAndNext call overwrites what a caller obtained from it earlier.
        /// </summary>
        public nqDefectFile.EntryData CurrentEntry {
            get {
                return defectFileEntry;
            }
        }

        /// <summary>
        /// Largest SizeOfStoredBlobsOrReferenceData among defect entries only. A caller can size a
        /// buffer for GotoAndReadEntry(index, IntPtr) from it.
        /// </summary>
        public uint MaxSizeOfStoredBlobsData
        {
            get {
                return defectFileHeader.maxSizeOfStoredBlobsData;
            }
        }

        /// <summary>
        /// Largest reference payload (columns in use × rows in use × bytes per pixel) among
        /// reference entries.
        /// </summary>
        public uint MaxSizeOfStoredReferenceData
        {
            get
            {
                return defectFileHeader.maxSizeOfStoredReferenceData;
            }
        }

        /// <summary>
        /// Byte length of the file as counted by the writer: the header plus every entry's headers
        /// and payload.
        /// </summary>
        public ulong TotalSize
        {
            get
            {
                return defectFileHeader.defectFileTotalSize;
            }
        }

        public string FileName
        {
            get {
                return fileName;
            }
        }

        #region IntegratedDefectCreationCode
        /// <summary>
        /// Both public constructors force this extension, so any extension given in aFileName is
        /// replaced.
        /// </summary>
        private const string defaultFileExtension = ".tdf";
        private readonly byte[] defectEntryBlobsData;
        private readonly byte[] defectEntryReferenceData;
        /// <summary>
        /// Bytes per reference pixel, used to size reference payloads. The write and read
        /// constructors replace the default of 4 with the value for the pixel format.
        /// </summary>
        private readonly uint referenceBytesPerPixel = 4;
        /// <summary>
        /// Entry index of the latest reference entry. Every defect entry written after it stores
        /// this number as its reference.
        /// </summary>
        private uint currentIndexOfReferenceEntry = 0;
        /// <summary>
        /// Processed line and repeat of the reference last written. Starting both at
        /// UInt64.MaxValue makes the first WriteEntry write a reference, unless a caller passes
        /// MaxValue for both.
        /// </summary>
        private ulong currentReferenceProcessedLine = UInt64.MaxValue;
        private ulong currentReferenceRepeatNumber = UInt64.MaxValue;
        /// <summary>
        /// Registration qualities that the test writers pass for reference and defect entries.
        /// </summary>
        private double regQualityReference = 1.0;
        private double regQualityDefect = 0.8;
        #endregion

        #region Buffer For Creating File
        /// <summary>
        /// Default per-lane values for 32 lanes each. The areas are used by the inspection test
        /// writer. The blob counts, flags (all zero) and attributes are used by both inspection
        /// writers.
        /// </summary>
        private int[] laneAreas = new int[] { 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128 };
        private uint[] laneAttributes = new uint[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 };
        private uint[] laneTotalBlobs = new uint[] { 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 10010, 10011, 10012, 10013, 10014, 10015, 10016, 10017, 10018, 10019, 10020, 10021, 10022, 10023, 10024, 10025, 10026, 10027, 10028, 10029, 10030, 10031, 10032 };
        private uint[] laneStoredBlobs = new uint[] { 2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008, 2009, 20010, 20011, 20012, 20013, 20014, 20015, 20016, 20017, 20018, 20019, 20020, 20021, 20022, 20023, 20024, 20025, 20026, 20027, 20028, 20029, 20030, 20031, 20032 };
        private nqDefectLaneFlags[] laneFlags = new nqDefectLaneFlags[32];
        #endregion

        /// <summary>
        /// Write mode: creates or truncates the .tdf file, writes the initial header and creates
        /// the index file alongside it. The file is opened for read and write with share mode Read
        /// only, so other handles (such as a shared instance's) may read it but not write it.
        /// aMaxNumberOfEntries caps what the EntriesData cursor accepts and is also passed to the
        /// index file.
        /// </summary>
        public nqDefectFile(int aNqConst_MaxNoOfLanesForSIMDAlgorithms, int aNqConst_MaxImagesPerLane, string aFilePath, string aFileName, uint aMaxNumberOfEntries, nqReferenceEntryPixelFormat aReferenceEntryPixelFormat, uint aNumberOfActiveLanes, uint aReferenceEntryWidthInPixels, uint aReferenceEntryHeightInPixels, DateTime? aUtcNow = null) { 
            nqConst_MaxNoOfLanesForSIMDAlgorithms = aNqConst_MaxNoOfLanesForSIMDAlgorithms;
            nqConst_MaxImagesPerLane = aNqConst_MaxImagesPerLane;
            Mode = nqDefectFileMode.fmWrite;
            referenceWidthInPixels = aReferenceEntryWidthInPixels;
            referenceHeightInPixels = aReferenceEntryHeightInPixels;
            referenceBytesPerPixel = nqReferenceEntryBytesPerPixels.Value(aReferenceEntryPixelFormat);

            // Example: aFileName run1 or run1.dat in aFilePath becomes run1.tdf in aFilePath.
            fileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);
            defectFileHeader = new nqDefectFile.HeaderData(aReferenceEntryPixelFormat, aNumberOfActiveLanes, aReferenceEntryWidthInPixels, aReferenceEntryHeightInPixels, null);
            defectFileEntries = new nqDefectFile.EntriesData(aMaxNumberOfEntries);
            // The entry buffer is built with the current version's 94-byte entry info size and
            // 24-byte lane info size, taken from EntriesData.
            defectFileEntry = new nqDefectFile.EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);

            // aUtcNow lets a caller fix the file time; without it the current UTC time is used.
            // Ticks are what the header stores, and the local time is derived from them.
            defectFileHeader.defectFileUtcTime = aUtcNow == null ? defectFileHeader.defectFileUtcTime = DateTime.UtcNow : aUtcNow.Value;
            defectFileHeader.defectFileUtcTimeTicks = defectFileHeader.defectFileUtcTime.Ticks;
            defectFileHeader.defectFileLocalTime = defectFileHeader.defectFileUtcTime.ToLocalTime();

            defectDataW = Kernel32.CreateFile(fileName, Kernel32.EFileAccess.GenericRead | Kernel32.EFileAccess.GenericWrite, Kernel32.EFileShare.Read, IntPtr.Zero, Kernel32.ECreationDisposition.CreateAlways, Kernel32.EFileAttributes.Normal, IntPtr.Zero);

            hFileW = defectDataW.DangerousGetHandle().ToInt32();
            // Writes 104 header bytes at offset 0 and raises defectFileTotalSize from 0 to 104, so
            // the first entry is recorded at offset 104.
            WriteHeader(hFileW);
            // The index file gets the same UTC time as the defect file header.
            indexFile = new nqDefectIndexFile(aFilePath, aFileName, aMaxNumberOfEntries, defectFileHeader.defectFileUtcTime);
        }

        /// <summary>
        /// Shared mode: opens a second, read-only handle on a file that its writer keeps open. The
        /// share mode must include Write because the writer already holds write access, and the
        /// writer in turn shares Read. The header and entry counts are the writer's objects, so
        /// entries appended later become readable through this instance.
        /// </summary>
        private nqDefectFile(nqDefectFile aReferenceInstance)
        {
            Mode = nqDefectFileMode.fmShared;
            fileName = aReferenceInstance.fileName;
            defectFileHeader = aReferenceInstance.defectFileHeader;
            defectDataR = Kernel32.CreateFile(fileName, Kernel32.EFileAccess.GenericRead, Kernel32.EFileShare.Read | Kernel32.EFileShare.Write, IntPtr.Zero, Kernel32.ECreationDisposition.OpenExisting, Kernel32.EFileAttributes.Normal, IntPtr.Zero);
            var pointer = defectDataR.DangerousGetHandle();
            hFileR = pointer.ToInt32();
            referenceBytesPerPixel = aReferenceInstance.referenceBytesPerPixel;
            // This EntriesData reads the writer's counts. Its MaxNumberOfEntriesAvailable follows
            // the writer's written total, so MoveNext stops at the last entry written.
            defectFileEntries = new nqDefectFile.EntriesData(aReferenceInstance.defectFileEntries);
            indexFile = aReferenceInstance.indexFile.CreateSharedReadOnlyInstance();
            long result;
            // Places this handle on the first entry, right after the header, so ReadHeadersAndNext
            // can start without Rewind. If the returned position differs from the header size, the
            // constructor throws.
            Kernel32.SetFilePointerEx(hFileR, (long)defectFileHeader.defectFileHeaderSize, out result, Kernel32.MoveMethod.Begin);
            if ((ulong)result != (ulong)defectFileHeader.defectFileHeaderSize)
                throw new Exception("Defect file: can't reach position after the header - file has no entries or is corrupted.");
            // Each shared instance has its own entry buffers, so its reads never overwrite the
            // writer's EntryData.
            defectFileEntry = new nqDefectFile.EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);
        }

        /// <summary>
        /// Each call opens a new read handle and allocates a new EntryData with its own pinned
        /// buffers; the caller disposes the returned instance.
        /// </summary>
        public nqDefectFile CreateSharedReadOnlyInstance()
        {
            return new nqDefectFile(this);
        }

        /// <summary>
        /// Read mode: opens an existing file with no sharing, loads the header and opens the index
        /// file. It validates both before serving any entry. The index counts must equal the
        /// header's, and a full scan of every entry must reproduce the header's counts and maxima.
        /// Any mismatch throws.
        /// </summary>
        public nqDefectFile(string aFilePath, string aFileName)
        {
            Mode = nqDefectFileMode.fmRead;
            fileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);
            // Placeholder values; Read replaces every field from the file.
            defectFileHeader = new nqDefectFile.HeaderData(nqReferenceEntryPixelFormat.refUnknown, 0, 0, 0, null);
            defectDataR = Kernel32.CreateFile(fileName, Kernel32.EFileAccess.GenericRead, Kernel32.EFileShare.None, IntPtr.Zero, Kernel32.ECreationDisposition.OpenExisting, Kernel32.EFileAttributes.Normal, IntPtr.Zero);
            var pointer = defectDataR.DangerousGetHandle();
            hFileR = pointer.ToInt32();
            // After this call the file pointer sits right after the header, where ScanEntries
            // starts reading. headerSizeRead is the header size stored in the file.
            uint headerSizeRead = ReadHeader(hFileR);
            // Bytes per pixel follow the pixel format stored in the file, not a caller argument.
            referenceBytesPerPixel = nqReferenceEntryBytesPerPixels.Value(defectFileHeader.referenceEntryPixelFormat);
            // The cursor limit is the stored entry count. The entry buffers and read sizes use the
            // entry and lane info sizes recorded in the file.
            defectFileEntries = new nqDefectFile.EntriesData((uint)defectFileHeader.defectFileTotalNumberOfEntries, defectFileHeader.defectFileEntryInfoSize, defectFileHeader.defectFileLaneInfoSize);
            indexFile = new nqDefectIndexFile(aFilePath, aFileName);
            if (indexFile.TotalNumberOfEntries != TotalNumberOfEntries)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: total number {0} of entries in index file does not mach expected number {1} in defect file.", indexFile.TotalNumberOfEntries, TotalNumberOfEntries));
            if (indexFile.NumberOfReferenceEntries != NumberOfReferenceEntries)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: number {0} of reference entries in index file does not mach expected number {1} of reference entries in defect file.", indexFile.NumberOfReferenceEntries, NumberOfReferenceEntries));
            if (indexFile.NumberOfDefectEntries != NumberOfDefectEntries)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: number {0} of defect entries in index file does not mach expected number {1} of defect entries in defect file.", indexFile.NumberOfDefectEntries, NumberOfDefectEntries));
            // Walks every entry once, comparing each with the index and recomputing the counts and
            // maxima returned through the out parameters. The checks below compare these results
            // with the header.
            defectFileEntries.ScanEntries(hFileR, headerSizeRead, indexFile, defectFileHeader.defectFileTotalNumberOfEntries, defectFileHeader.defectFileEntryInfoSize, defectFileHeader.defectFileLaneInfoSize, out uint maxSizeOfStoredBlobsData, out uint maxSizeOfStoredReferenceData, out uint referenceEntryMaxColumnsInUse, out uint referenceEntryMaxRowsInUse);
            if (defectFileEntries.TotalNumberOfEntriesAvailable != defectFileHeader.defectFileTotalNumberOfEntries)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: total number {0} of available entries does not mach expected number {1}.", defectFileEntries.TotalNumberOfEntriesAvailable, defectFileHeader.defectFileTotalNumberOfEntries));
            if (defectFileEntries.NumberOfReferenceEntriesAvailable != defectFileHeader.defectFileNumberOfReferenceEntries)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: number {0} of available reference entries does not mach expected number {1}.", defectFileEntries.NumberOfReferenceEntriesAvailable, defectFileHeader.defectFileNumberOfReferenceEntries));
            if (defectFileEntries.NumberOfDefectEntriesAvailable != defectFileHeader.defectFileNumberOfDefectEntries)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: number {0} of available defect entries does not mach expected number {1}.", defectFileEntries.NumberOfDefectEntriesAvailable, defectFileHeader.defectFileNumberOfDefectEntries));
            if (maxSizeOfStoredBlobsData != defectFileHeader.maxSizeOfStoredBlobsData)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: maximum size {0} of stored blobs data for repeat does not mach expected number {1}.", maxSizeOfStoredBlobsData, defectFileHeader.maxSizeOfStoredBlobsData));
            if (maxSizeOfStoredReferenceData != defectFileHeader.maxSizeOfStoredReferenceData)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: maximum size {0} of stored reference data for repeat does not mach expected number {1}.", maxSizeOfStoredReferenceData, defectFileHeader.maxSizeOfStoredReferenceData));
            if (referenceEntryMaxColumnsInUse != defectFileHeader.referenceEntryMaxColumnsInUse)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: maximum number of columns in use {0} of stored reference for repeat does not mach expected number {1}.", referenceEntryMaxColumnsInUse, defectFileHeader.referenceEntryMaxColumnsInUse));
            if (referenceEntryMaxRowsInUse != defectFileHeader.referenceEntryMaxRowsInUse)
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: maximum number of rows in use {0} of stored reference for repeat does not mach expected number {1}.", referenceEntryMaxRowsInUse, defectFileHeader.referenceEntryMaxRowsInUse));
            // ScanEntries leaves the file pointer at the end of the last entry; this seek moves it
            // back to the first entry for sequential reads.
            long result;
            Kernel32.SetFilePointerEx(hFileR, (long)defectFileHeader.defectFileHeaderSize, out result, Kernel32.MoveMethod.Begin);
            if ((ulong)result != (ulong)defectFileHeader.defectFileHeaderSize)
                throw new Exception("Defect file: can't reach position after the header - file has no entries or is corrupted.");
            defectFileEntry = new nqDefectFile.EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);
        }

        /// <summary>
        /// Adds the bytes written (104) to defectFileTotalSize, which was still 0 when the header
        /// was serialized.
        /// </summary>
        private void WriteHeader(int hFile)
        {
            defectFileHeader.defectFileTotalSize += defectFileHeader.Write(hFile);
        }

        /// <summary>
        /// Appends one defect entry. A reference entry is appended first when
        /// (aReferenceProcessedLine, aReferenceRepeatNumber) differs from the last pair written.
        /// Example: three calls with reference pairs (10,10), (10,10), (20,20) produce entry 0
        /// reference, 1 defect→0, 2 defect→0, 3 reference, 4 defect→3. Each entry's start offset
        /// (defectFileTotalSize before its write) goes to the index file. The header counters and
        /// maxima grow along with it.
        /// </summary>
        private void WriteEntry(int nqConst_MaxNoOfLanesForSIMDAlgorithms, int nqConst_MaxImagesPerLane, ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, nqDefectRepeatFlags aCurrentRepeatFlags, ulong aCustomRepeatAttributes, Int32[,] aLanePixelDefects, Int32[] aLaneArea, uint[] aLaneTotalBlobs, uint[] aLaneStoredBlobs, nqDefectLaneFlags[] aLaneFlags, uint[] aLaneAttributes, Int32 aRegX, Int32 aRegY, double aRegQualityReference, double aRegQualityDefect, uint aTotalNumberOfBlobs, uint aNumberOfStoredBlobs, uint aSizeOfStoredBlobsData, IntPtr aBlobsData, ulong aReferenceProcessedLine, ulong aReferenceRepeatNumber, Native.ExclusiveNativeBuffer aReference)
        {

            if (currentReferenceProcessedLine != aReferenceProcessedLine || currentReferenceRepeatNumber != aReferenceRepeatNumber)
            {
                // The reference buffer stays locked while its memory pointer is read and its rows
                // are written, and is unlocked afterwards.
                aReference.Lock();
                IntPtr mpRef = aReference.MemoryPtr;
                uint wRef = (uint)aReference.Width;
                uint hRef = (uint)aReference.Height;
                uint cRef = (uint)aReference.ColumnsInUse;
                uint rRef = (uint)aReference.RowsInUse;
                // The payload size comes from the used area, not the allocated Width×Height.
                // Example: 640 columns × 100 rows × 4 bytes = 256,000 bytes.
                uint sRef = rRef * cRef * referenceBytesPerPixel;
                // The reference entry is stamped with the current processed line and repeat. The
                // reference's own line and repeat only decide whether a new reference entry is
                // needed. Width and height travel packed into regX and regY.
                CurrentEntry.SetReferenceData(defectFileEntries.CurrentEntryIndex, nqDefectFileEntryType.dfeReference, aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes, cRef, rRef, aRegQualityReference, sRef, wRef, hRef);
                // Offset where this entry starts. With the 104-byte header, the first reference
                // lands at 104; with a 256,000-byte payload it ends at 104 + 94 + 256,000 =
                // 256,198.
                ulong indexFilePosition = defectFileHeader.defectFileTotalSize;
                // Rows are written one by one, stepping the source by Stride, so padding in the
                // source buffer is not stored.
                defectFileHeader.defectFileTotalSize += CurrentEntry.FileWrite(hFileW, mpRef, sRef, cRef, rRef, aReference.Stride, referenceBytesPerPixel);
                aReference.Unlock();

                // Records this reference's index before the cursor moves on, so the defect entries
                // that follow point back to it.
                currentIndexOfReferenceEntry = defectFileEntries.CurrentEntryIndex;
                // Throws once the cursor reaches aMaxNumberOfEntries. By then the entry's bytes
                // and defectFileTotalSize are already updated, but the counters below are not.
                defectFileEntries.MoveNext();
                defectFileEntries.IncrementAvailableTotalEntries();
                defectFileEntries.IncrementAvailableReferenceEntries();

                /* Update Header*/
                if (defectFileHeader.maxSizeOfStoredReferenceData < sRef)
                    defectFileHeader.maxSizeOfStoredReferenceData = sRef;
                // These maxima feed header fields that the read constructor re-derives and
                // compares, so they must cover every reference written.
                if (defectFileHeader.referenceEntryMaxRowsInUse < rRef)
                    defectFileHeader.referenceEntryMaxRowsInUse = rRef;
                if (defectFileHeader.referenceEntryMaxColumnsInUse < cRef)
                    defectFileHeader.referenceEntryMaxColumnsInUse = cRef;
                // Header counters must move together with the EntriesData counters; the read
                // constructor rejects a file whose header and scan disagree.
                defectFileHeader.defectFileTotalNumberOfEntries++;
                defectFileHeader.defectFileNumberOfReferenceEntries++;
                /* Update References*/
                currentReferenceProcessedLine = aReferenceProcessedLine;
                // Records the reference's line, repeat and file offset in the index file.
                currentReferenceRepeatNumber = aReferenceRepeatNumber;
                indexFile.WriteReferenceEntry(aCurrentProcessedLine, aCurrentRepeatNumber, indexFilePosition);
            }
            // Builds the defect header and lane records in the entry's header buffer. The stored
            // reference number is currentIndexOfReferenceEntry. The entry index is the cursor
            // position after any reference just written.
            CurrentEntry.SetDefectData(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, defectFileEntries.CurrentEntryIndex, nqDefectFileEntryType.dfeDefect, aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes, aLanePixelDefects, aLaneArea, aLaneTotalBlobs, aLaneStoredBlobs, aLaneFlags, aLaneAttributes, currentIndexOfReferenceEntry, aRegX, aRegY, aRegQualityDefect, aTotalNumberOfBlobs, aNumberOfStoredBlobs, aSizeOfStoredBlobsData);

            ulong indexFilePosition2 = defectFileHeader.defectFileTotalSize;
            // Blob bytes come from aBlobsData. The inspection writers pass the entry's own
            // BlobsDataPtr, which the reference write above never touches.
            defectFileHeader.defectFileTotalSize += CurrentEntry.FileWrite(hFileW, aBlobsData, aSizeOfStoredBlobsData);
            defectFileEntries.MoveNext();
            defectFileEntries.IncrementAvailableTotalEntries();
            defectFileEntries.IncrementAvailableDefectEntries();
            /* Update Header*/
            if (defectFileHeader.maxSizeOfStoredBlobsData < aSizeOfStoredBlobsData)
                defectFileHeader.maxSizeOfStoredBlobsData = aSizeOfStoredBlobsData;
            // The same counter rules apply as for references, and the blob-size maximum covers
            // defect entries only. Afterwards the index file receives the defect's line, repeat,
            // offset and defective-lane mask.
            defectFileHeader.defectFileTotalNumberOfEntries++;
            defectFileHeader.defectFileNumberOfDefectEntries++;
            /* Update References*/
            indexFile.WriteDefectEntry(aCurrentProcessedLine, aCurrentRepeatNumber, indexFilePosition2, CurrentEntry.defectiveLanes);
        }

        /// <summary>
        /// Returns the number of header bytes read, equal to the size field stored at the start of
        /// the header.
        /// </summary>
        private uint ReadHeader(int hFile)
        {
            return defectFileHeader.Read(hFile);
        }

        /// <summary>
        /// Reads one entry by index (header plus payload) without resolving its reference. The
        /// index file supplies the byte offset. aBlobData receives the blob bytes; with IntPtr.Zero
        /// the payload is skipped. A reference entry with a non-zero aBlobData throws in
        /// FileReadBlobsDataStream. The method returns true or throws.
        /// </summary>
        public bool GotoAndReadEntry(ulong aReadIndex, IntPtr aBlobData)
        {

            if (!indexFile.GotoAndRead(aReadIndex))
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.", aReadIndex));

            long newpos;
            // Seeks to the offset from the index. CheckEntryConsistency afterwards compares the
            // parsed header with that same index record.
            Kernel32.SetFilePointerEx(hFileR, (long)indexFile.CurrentEntry.DefectFilmPosition, out newpos, Kernel32.MoveMethod.Begin);
            CurrentEntry.FileReadAll(hFileR, aBlobData);
            defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, aReadIndex, indexFile.CurrentEntry.DefectFilmPosition);

            return true;
        }

        /// <summary>
        /// Reads an entry so that CurrentEntry holds both images. For a defect, the reference it
        /// points to is loaded into ReferenceDataPtr first, followed by the defect header and
        /// blobs. A reference read is skipped when the same file offset was the last one loaded,
        /// unless suppressLastUsedReferenceCheck is set.
        /// </summary>
        public bool GotoAndReadEntry(ulong aReadIndex, bool suppressLastUsedReferenceCheck = false)
        {

            if (!indexFile.GotoAndRead(aReadIndex))
                throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.", aReadIndex));

            if (indexFile.CurrentEntry.IsReference)
            {
                // When CurrentEntry last held a defect, the cache is bypassed so the header fields
                // are reloaded as a reference, not just the cached pixels. A return of 0 means the
                // read was skipped and there is no fresh header to check.
                if (CurrentEntry.FileReadAllAsReferenceEntry(hFileR, indexFile.CurrentEntry.DefectFilmPosition, suppressLastUsedReferenceCheck: suppressLastUsedReferenceCheck || !CurrentEntry.IsReference) > 0)
                    defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, aReadIndex, indexFile.CurrentEntry.DefectFilmPosition);
            }
            else
            {
                // Reference number stored in the defect's record, taken from the index entry.
                uint referenceIndex = indexFile.CurrentEntry.CurrentReferenceNumber;
                if (!indexFile.GotoAndRead(referenceIndex))
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: reference index entry {0} for current defect entry with number {1} is not available.", indexFile.CurrentEntry.CurrentReferenceNumber, aReadIndex));
                // The reference's columns, rows, width and height remain in CurrentEntry after the
                // defect is read next, because ParseMainHeader sets them only for reference
                // entries. AsReferenceImageToBuffer relies on that.
                if (CurrentEntry.FileReadAllAsReferenceEntry(hFileR, indexFile.CurrentEntry.DefectFilmPosition) > 0)
                    defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, referenceIndex, indexFile.CurrentEntry.DefectFilmPosition);

                // The index cursor now points at the reference, so the defect's index record is
                // fetched again for its offset and checks.
                if (!indexFile.GotoAndRead(aReadIndex))
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.", aReadIndex));
                CurrentEntry.FileReadAllAsDefectEntry(hFileR, indexFile.CurrentEntry.DefectFilmPosition);
                defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, aReadIndex, indexFile.CurrentEntry.DefectFilmPosition);
            }
            return true;
        }

        /// <summary>
        /// Resets the sequential cursor to entry 0 and the file pointer to just after the header,
        /// so ReadHeadersAndNext starts over. The index file cursor and CurrentEntry's
        /// last-reference offset are left unchanged.
        /// </summary>
        public void Rewind()
        {
            defectFileEntries._currentEntryIndex = 0;
            long newpos;
            Kernel32.SetFilePointerEx(hFileR, (long)defectFileHeader.defectFileHeaderSize, out newpos, Kernel32.MoveMethod.Begin);
        }

        /// <summary>
        /// Sequential read: parses the next entry's headers into CurrentEntry and seeks past its
        /// payload, so pixels and blobs are never loaded. Returns false once the cursor reaches the
        /// available entry count. In a shared instance that count grows as the writer appends.
        /// </summary>
        public bool ReadHeadersAndNext()
        {
            if (!defectFileEntries.CurrentIndexAvailable)
                return false;
            CurrentEntry.FileReadHeaders(hFileR);
            CurrentEntry.FileSkipBlobsDataStream(hFileR);
            defectFileEntries.MoveNext();
            return true;
        }

        #region TestCode
        /// <summary>
        /// Fills a new buffer with random values, marks 640×100 of it as in use, and writes the
        /// three test entries with it as the reference.
        /// </summary>
        public void DefectFileCreateTest(int aWidth, int aHeight)
        {
            Native.ExclusiveNativeBuffer data = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight, false);
            data.ColumnsInUse = 640;
            data.RowsInUse = 100;
            data.RandomInt32Fill(Int32.MinValue, Int32.MaxValue - 1);
            DefectFileCreateTestEntries(data);
        }

        /// <summary>
        /// Writes only row 0 of res. For i from 0 to max−1, the value is (i+1)×32 where i+start is
        /// a multiple of mod, and 0 otherwise. Example: start 0, max 12, mod 3 gives columns 0, 3,
        /// 6 and 9 the values 32, 128, 224 and 320. Other rows keep their values.
        /// </summary>
        private void FillResult(int[,] res, int start, int max, int mod)
        {
            for (int i = 0; i < max; i++)
            {
                if ((i + start) % mod == 0)
                {
                    res[0, i] = (i + 1) * 32;
                }
                else
                    res[0, i] = 0;
            }
        }

        /// <summary>
        /// Writes three defect entries using the same two hand-built blobs and two reference pairs,
        /// giving five entries: references 0 and 3, and defects 1, 2 and 4. The lanes flagged in
        /// each entry follow FillResult's pattern, shifted by its start value.
        /// </summary>
        public void DefectFileCreateTestEntries(Native.ExclusiveNativeBuffer refBuffer)
        {
            int[,] result = new int[8, 32];
            FillResult(result, 0, 12, 3);
            Int32[] areas = new int[] { 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128 };
            uint[] attribs = new uint[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 };
            uint[] totalBlobs = new uint[] { 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 10010, 10011, 10012, 10013, 10014, 10015, 10016, 10017, 10018, 10019, 10020, 10021, 10022, 10023, 10024, 10025, 10026, 10027, 10028, 10029, 10030, 10031, 10032 };
            uint[] storedBlobs = new uint[] { 2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008, 2009, 20010, 20011, 20012, 20013, 20014, 20015, 20016, 20017, 20018, 20019, 20020, 20021, 20022, 20023, 20024, 20025, 20026, 20027, 20028, 20029, 20030, 20031, 20032 };
            nqDefectLaneFlags[] flags = new nqDefectLaneFlags[32];

            // A blob not attached to any entry, used only to lay out headers inside testData.
            nqDefectFile.EntryData.Blob blob = new nqDefectFile.EntryData.Blob(null);
            blob.Left = 10;
            blob.Right = 20;
            blob.Top = 30;
            blob.Bottom = 40;
            blob.NumberOfDefectPixels = 10000;
            blob.NumberOfLivePixels = 10;
            blob.NumberOfRleBlocks = 4;
            byte offset = 1;
            // Two blobs back to back. With 4 RLE blocks and 10 live pixels, VisualDataLength is
            // 4×4 + 10×3 = 46, so each blob takes 22 + 46 = 68 bytes and testData is 136 bytes.
            byte[] testData = new byte[(blob.HeaderSize + blob.VisualDataLength) * 2];
            // The first blob's visual data fills offsets 22 to 67 with 1, 2, 3, … 46.
            for (byte i = 0; i < blob.VisualDataLength; i++)
                testData[blob.HeaderSize + i] = (byte)(offset + i);
            // The second blob's visual data starts at 90 (68 + 22) and holds 1, 3, 5, … (offset +
            // 2i).
            for (byte i = 0; i < blob.VisualDataLength; i++)
                testData[blob.HeaderSize * 2 + i + blob.VisualDataLength] = (byte)(offset + i * 2);
            // Pinned so that native writes can read testData through testPointer; it is released
            // after the last WriteEntry.
            GCHandle gch = GCHandle.Alloc(testData, GCHandleType.Pinned);
            IntPtr testPointer = gch.AddrOfPinnedObject();
            // The same Blob object writes both headers; only the bounding box changes between
            // them.
            blob.WriteBlobHeader(testPointer);
            blob.Left = 100;
            blob.Right = 200;
            blob.Top = 300;
            blob.Bottom = 400;
            blob.WriteBlobHeader(testPointer + blob.HeaderSize + blob.VisualDataLength);


            ulong currentProcessedLine = 0;
            ulong currentRepeatNumber = 0;

            ulong customRepeatAttributes = 0x00;
            nqDefectRepeatFlags flag = 0x00;
            int regX = -1;
            int regY = 0;

            // Every test entry declares 3 detected and 2 stored blobs in its header.
            uint totalBlobsCount = 3;    //nur für Tests extra eingestellt
            uint storeBlobs = 2;    //nur für Tests extra eingestellt

            // The pair (10,10) on the first two calls makes the second call reuse reference entry
            // 0. The pair (20,20) on the third call forces a new reference.
            ulong referenceProcessedLine = 10;
            ulong referenceRepeatNumber = 10;

            currentProcessedLine = 0;
            currentRepeatNumber = 2;
            FillResult(result, 0, 12, 3);
            // regX-- and regY++ pass −1/0, then −2/1, then −3/2 as registration values on
            // successive calls.
            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, currentProcessedLine, currentRepeatNumber, flag, customRepeatAttributes, result, areas, totalBlobs, storedBlobs, flags, attribs, regX--, regY++, regQualityReference, regQualityDefect, totalBlobsCount, storeBlobs, (uint)testData.Length, testPointer, referenceProcessedLine, referenceRepeatNumber, refBuffer);
            // Start 1 marks columns 2, 5, 8 and 11; start 2 (before the third call) marks 1, 4, 7
            // and 10.
            FillResult(result, 1, 12, 3);
            currentRepeatNumber = 5;
            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, currentProcessedLine, currentRepeatNumber, flag, customRepeatAttributes, result, areas, totalBlobs, storedBlobs, flags, attribs, regX--, regY++, regQualityReference, regQualityDefect, totalBlobsCount, storeBlobs, (uint)testData.Length, testPointer, referenceProcessedLine, referenceRepeatNumber, refBuffer);
            referenceProcessedLine = 20;
            referenceRepeatNumber = 20;
            FillResult(result, 2, 12, 3);
            currentRepeatNumber = 7;
            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, currentProcessedLine, currentRepeatNumber, flag, customRepeatAttributes, result, areas, totalBlobs, storedBlobs, flags, attribs, regX--, regY++, regQualityReference, regQualityDefect, totalBlobsCount, storeBlobs, (uint)testData.Length, testPointer, referenceProcessedLine, referenceRepeatNumber, refBuffer);

            gch.Free();
        }

        /// <summary>
        /// Writes three entries like DefectFileCreateTestEntries, but the blobs are serialized from
        /// aBlobFilter into the entry's own blob buffer. Caller-given inspection results and lane
        /// areas are used when provided. A given aInspectionResult is used unchanged for all three
        /// entries; without it, the FillResult patterns vary per entry.
        /// </summary>
        public void DefectFileCreateTestInspectionEntries(Native.ExclusiveNativeBuffer refBuffer, Native.ExclusiveNativeBuffer aLiveOriginal, Native.ExclusiveNativeBuffer aFeatureMapByte, nqBlobFilter aBlobFilter, int[,] aInspectionResult, int[] aLaneAreas)
        {

            int[,] result = aInspectionResult == null ? new int[8, 32] : aInspectionResult;
            int[] areas = aLaneAreas == null ? laneAreas : aLaneAreas;

            // Blob records are written straight into CurrentEntry's pinned 124,800,000-byte blob
            // buffer, which WriteEntry later writes out.
            IntPtr mp = defectFileEntry.BlobsDataPtr;
            nqDefectBlobFlags defectFlags = nqDefectBlobFlags.dbfHasPosition | nqDefectBlobFlags.dbfHasDefectPixels | nqDefectBlobFlags.dbfHasLivePixels;
            int blobCount = aBlobFilter.GetBlobCount();
            IntPtr mpCurr = mp;
            uint sizeBytes = 0;
            // Blob numbers in the filter run from 1 to blobCount. Each record is appended at
            // mpCurr, and the running byte total becomes the entry's blob size.
            for (int i = 1; i <= blobCount; i++)
            {
                int writtenBytes = aBlobFilter.WriteSingleDefectToMemoryStreamFromExclBuffer(mpCurr, aLiveOriginal, (ushort)defectFlags, i, Int32.MaxValue, aFeatureMapByte);
                mpCurr += writtenBytes;
                sizeBytes += (uint)writtenBytes;
            }

            ulong currentProcessedLine = 0;
            ulong currentRepeatNumber = 0;

            ulong customRepeatAttributes = 0x00;
            nqDefectRepeatFlags flag = 0x00;
            int regX = -1;
            int regY = 0;

            uint totalBlobs = (uint)blobCount;    //nur für Tests extra eingestellt
            uint storeBlobs = (uint)blobCount;    //nur für Tests extra eingestellt

            ulong referenceProcessedLine = 10;
            ulong referenceRepeatNumber = 10;


            if (aInspectionResult == null)
            {
                FillResult(result, 0, 12, 3);
            }
            currentRepeatNumber = 2;
            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, currentProcessedLine, currentRepeatNumber, flag, customRepeatAttributes, result, areas, laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes, regX--, regY++, regQualityReference, regQualityDefect, totalBlobs, storeBlobs, sizeBytes, mp, referenceProcessedLine, referenceRepeatNumber, refBuffer);
            if (aInspectionResult == null)
            {
                FillResult(result, 1, 12, 3);
            }
            currentRepeatNumber = 5;
            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, currentProcessedLine, currentRepeatNumber, flag, customRepeatAttributes, result, areas, laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes, regX--, regY++, regQualityReference, regQualityDefect, totalBlobs, storeBlobs, sizeBytes, mp, referenceProcessedLine, referenceRepeatNumber, refBuffer);
            referenceProcessedLine = 20;
            referenceRepeatNumber = 20;
            if (aInspectionResult == null)
            { FillResult(result, 2, 12, 3); }
            currentRepeatNumber = 7;
            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, currentProcessedLine, currentRepeatNumber, flag, customRepeatAttributes, result, areas, laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes, regX--, regY++, regQualityReference, regQualityDefect, totalBlobs, storeBlobs, sizeBytes, mp, referenceProcessedLine, referenceRepeatNumber, refBuffer);
        }

        /// <summary>
        /// Writes one real inspection result. Every blob of aBlobFilter is serialized into
        /// CurrentEntry's blob buffer and then appended through WriteEntry, which adds a reference
        /// entry first when the reference pair changes. Detected and stored blob counts both equal
        /// the filter's blob count. Per-lane blob counts, flags and attributes come from the fixed
        /// class arrays.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void DefectFileCreateInspectionEntry(ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, int aRegX, int aRegY, double aRegQualityReference, double aRegQualityDefect, Native.ExclusiveNativeBuffer aReferenceBuffer, ulong aReferenceProcessedLine, ulong aReferenceRepeatNumber, Native.ExclusiveNativeSnapshootBuffer aLiveOriginal, Native.ExclusiveNativeBuffer aFeatureMapByte, nqBlobFilter aBlobFilter, int[,] aInspectionResult, int[] aLaneAreas)
        {

            IntPtr mp = defectFileEntry.BlobsDataPtr;
            nqDefectBlobFlags defectFlags = nqDefectBlobFlags.dbfHasPosition | nqDefectBlobFlags.dbfHasDefectPixels | nqDefectBlobFlags.dbfHasLivePixels;
            int blobCount = aBlobFilter.GetBlobCount();
            IntPtr mpCurr = mp;
            uint sizeBytes = 0;
            for (int i = 1; i <= blobCount; i++)
            {
                // A circular live buffer goes through the ring-buffer writer, which also receives
                // the registration offsets. Any other buffer, including a null aLiveOriginal, uses
                // the exclusive-buffer writer. The literal 124800000 equals
                // EntryData.MaxSizeOfReferenceDataOrBlobsData, the size of the blob buffer.
                int writtenBytes = aLiveOriginal != null && aLiveOriginal.IsCircular ? aBlobFilter.WriteSingleDefectToMemoryStreamFromRingBuffer(mpCurr, aLiveOriginal, aRegX, aRegY, (ushort)defectFlags, i, 124800000, aFeatureMapByte) : aBlobFilter.WriteSingleDefectToMemoryStreamFromExclBuffer(mpCurr, aLiveOriginal, (ushort)defectFlags, i, 124800000, aFeatureMapByte);
                mpCurr += writtenBytes;
                sizeBytes += (uint)writtenBytes;
            }

            ulong customRepeatAttributes = 0x00;
            nqDefectRepeatFlags repeatFlags = 0x00;

            uint totalBlobs = (uint)blobCount;
            uint storeBlobs = (uint)blobCount;


            WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, aCurrentProcessedLine, aCurrentRepeatNumber, repeatFlags, customRepeatAttributes, aInspectionResult, aLaneAreas, laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes, aRegX, aRegY, aRegQualityReference, aRegQualityDefect, totalBlobs, storeBlobs, sizeBytes, mp, aReferenceProcessedLine,aReferenceRepeatNumber , aReferenceBuffer);
        }
        #endregion

        #region helper structures   
        /// <summary>
        /// Entry cursor plus counts of available entries. A writer's or reader's instance points
        /// sharedObject at itself. A shared reader's instance points it at the writer's, so it
        /// reports the writer's live counts while its own _currentEntryIndex moves independently.
        /// </summary>
        protected internal class EntriesData
        {
            private readonly uint maxNumberOfEntries;
            private readonly bool isShared;
            private readonly nqDefectFile.EntriesData sharedObject;
            protected internal uint defectFileLaneInfoSize;
            protected internal uint defectFileEntryInfoSize;
            protected internal uint _currentEntryIndex;
            private ulong _availableTotalNumberOfEntries;
            private ulong _availableNumberOfReferenceEntries;
            private ulong _availableNumberOfDefectEntries;

            /// <summary>
            /// Limit for MoveNext: the writer's written total for a shared reader, and the
            /// configured maximum otherwise.
            /// </summary>
            protected internal ulong MaxNumberOfEntriesAvailable => isShared ? sharedObject._availableTotalNumberOfEntries : sharedObject.maxNumberOfEntries;
            protected internal ulong TotalNumberOfEntriesAvailable => sharedObject._availableTotalNumberOfEntries;
            protected internal ulong NumberOfReferenceEntriesAvailable => sharedObject._availableNumberOfReferenceEntries;
            protected internal ulong NumberOfDefectEntriesAvailable => sharedObject._availableNumberOfDefectEntries;
            protected internal uint CurrentEntryIndex => _currentEntryIndex;

            /// <summary>
            /// True while the cursor is below the number of entries written (writer) or scanned
            /// (reader).
            /// </summary>
            protected internal bool CurrentIndexAvailable => _currentEntryIndex >= 0 && _currentEntryIndex < TotalNumberOfEntriesAvailable;

            protected internal EntriesData(nqDefectFile.EntriesData aSharedObject) // read through shared entries data
            {
                sharedObject = aSharedObject;
                defectFileEntryInfoSize = aSharedObject.defectFileEntryInfoSize;
                defectFileLaneInfoSize = aSharedObject.defectFileLaneInfoSize;
                isShared = true;
            }

            /// <summary>
            /// Owns its counts; sharedObject = this makes the properties above read this instance's
            /// own fields.
            /// </summary>
            protected internal EntriesData(uint aMaxNumberOfEntries, uint aDefectFileEntryInfoSize, uint aDefectFileLaneInfoSize)
            {
                maxNumberOfEntries = aMaxNumberOfEntries;
                defectFileEntryInfoSize = aDefectFileEntryInfoSize;
                defectFileLaneInfoSize = aDefectFileLaneInfoSize;
                sharedObject = this;
            }

            /// <summary>
            /// Writer's cursor, using the current version's 94-byte entry info size and 24-byte
            /// lane info size.
            /// </summary>
            protected internal EntriesData(uint aMaxNumberOfEntries) : this(aMaxNumberOfEntries, nqDefectFile.EntryData.defectFileCurrentVersionEntryInfoSize, nqDefectFile.EntryData.defectFileCurrentVersionLaneInfoSize)
            {
            }

            /// <summary>
            /// Reads every entry header in order from the current file pointer, which must be
            /// aHeaderSizeRead bytes in (right after the header), skipping payloads. Each entry is
            /// checked against the next index record and its own offset. The counts are rebuilt
            /// from zero. The maxima of blob size, reference size, columns and rows are returned
            /// for the caller to compare with the header. The cursor ends at 0.
            /// </summary>
            protected internal void ScanEntries(Int32 hFile, uint aHeaderSizeRead, nqDefectIndexFile indexFile, ulong totalNumberOfEntries, uint entryInfoSize, uint laneInfoSize, out uint maxSizeOfStoredBlobsData, out uint maxSizeOfStoredReferenceData, out uint referenceEntryMaxColumnsInUse, out uint referenceEntryMaxRowsInUse)
            {
                _availableTotalNumberOfEntries = 0;
                _availableNumberOfReferenceEntries = 0;
                _availableNumberOfDefectEntries = 0;
                maxSizeOfStoredBlobsData = maxSizeOfStoredReferenceData = referenceEntryMaxColumnsInUse = referenceEntryMaxRowsInUse = 0;
                // A temporary EntryData, so the scan leaves CurrentEntry untouched; it pins two
                // more 124,800,000-byte buffers while the scan runs.
                using (nqDefectFile.EntryData currentEntry = new nqDefectFile.EntryData(defectFileEntryInfoSize, defectFileLaneInfoSize))
                {
                    ulong positionForRead = aHeaderSizeRead;
                    MoveToFirst();
                    for (ulong idx = 0; idx < totalNumberOfEntries; idx++)
                    {
                        // Offset of the next entry: this entry's start plus its header and payload
                        // sizes. Example: start 104, a 94-byte main header, 2 defective lanes (48
                        // bytes) and 136 blob bytes put the next entry at 382.
                        ulong readSize = positionForRead;
                        readSize += currentEntry.FileReadHeaders(hFile);
                        readSize += currentEntry.FileSkipBlobsDataStream(hFile);
                        MoveNext();

                        // Advances the index file's cursor in step with the entries; a missing
                        // record throws.
                        if (!indexFile.CurrentEntry.ReadNext())
                            throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.", idx));
                        // positionForRead is the offset where this entry began, and it must equal
                        // the position recorded in the index.
                        CheckEntryConsistency(indexFile.CurrentEntry, currentEntry, idx, positionForRead);
                        /* Header relevant Entry Data*/
                        _availableTotalNumberOfEntries++;
                        if (currentEntry.IsReference)
                        {
                            _availableNumberOfReferenceEntries++;
                            if (maxSizeOfStoredReferenceData < currentEntry.SizeOfStoredBlobsOrReferenceData)
                                maxSizeOfStoredReferenceData = currentEntry.SizeOfStoredBlobsOrReferenceData;
                            if (referenceEntryMaxColumnsInUse < currentEntry.ReferenceColumnsInUse)
                                referenceEntryMaxColumnsInUse = currentEntry.ReferenceColumnsInUse;
                            if (referenceEntryMaxRowsInUse < currentEntry.ReferenceRowsInUse)
                                referenceEntryMaxRowsInUse = currentEntry.ReferenceRowsInUse;
                        }
                        else
                        {
                            _availableNumberOfDefectEntries++;
                            if (maxSizeOfStoredBlobsData < currentEntry.SizeOfStoredBlobsOrReferenceData)
                                maxSizeOfStoredBlobsData = currentEntry.SizeOfStoredBlobsOrReferenceData;
                        }

                        positionForRead = readSize;
                    }
                    MoveToFirst();
                }
            }

            /// <summary>
            /// Compares a parsed entry with its index record: entry number, type, file offset,
            /// processed line, repeat and defective-lane mask. It then compares the entry number
            /// with idx, the expected position in sequence. The first mismatch throws. readSize is
            /// the offset where the entry was read.
            /// </summary>
            protected internal void CheckEntryConsistency(nqDefectIndexFile.EntryData indexFileEntry, nqDefectFile.EntryData CurrentEntry, ulong idx, ulong readSize)
            {
                if (indexFileEntry.CurrentEntryNumber != CurrentEntry.CurrentEntryNumber)
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry has index {0} but defect entry has index {1} for entry with number {2}.", indexFileEntry.CurrentEntryNumber, CurrentEntry.CurrentEntryNumber, idx));
                if (indexFileEntry.Type != CurrentEntry.Type)
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry has type {0} but defect entry has type {1} for entry with number {2}.", indexFileEntry.Type, CurrentEntry.Type, idx));
                if (indexFileEntry.DefectFilmPosition != readSize)
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry references position {0} but defect entry has position {1} for entry with number {2}.", indexFileEntry.DefectFilmPosition, readSize, idx));
                if (indexFileEntry.currentProcessedLine != CurrentEntry.currentProcessedLine)
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry references processed line {0} but defect entry references processed line {1} for entry with number {2}.", indexFileEntry.currentProcessedLine, CurrentEntry.currentProcessedLine, idx));
                if (indexFileEntry.currentRepeatNumber != CurrentEntry.currentRepeatNumber)
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry references processed repeat {0} but defect entry references processed repeat {1} for entry with number {2}.", indexFileEntry.currentRepeatNumber, CurrentEntry.currentRepeatNumber, idx));
                if (indexFileEntry.defectiveLanes != CurrentEntry.defectiveLanes)
                    throw new Exception(String.Format("Inconsistence detected during scan of defect file: index entry has defective lanes code {0} but defect has defective lanes code {1} for entry with number {2}.", indexFileEntry.defectiveLanes, CurrentEntry.defectiveLanes, idx));
                if (CurrentEntry.CurrentEntryNumber != idx)
                    throw new Exception("Inconsistence detected during scan of defect file: entry number does not mach expected number.");
            }

            protected internal void MoveToFirst()
            {
                _currentEntryIndex = 0;
            }
            /// <summary>
            /// Throws when the cursor already stands at the limit, so the index never exceeds
            /// MaxNumberOfEntriesAvailable.
            /// </summary>
            protected internal void MoveNext()
            {
                if (_currentEntryIndex >= MaxNumberOfEntriesAvailable)
                {
                    throw new Exception("Max number of entries for defect file reached.");
                }
                _currentEntryIndex++;
            }

            /// <summary>
            /// Counts a written entry, limited by maxNumberOfEntries (the cap given to the write
            /// constructor).
            /// </summary>
            protected internal void IncrementAvailableTotalEntries()
            {
                if (_availableTotalNumberOfEntries >= maxNumberOfEntries)
                    throw new Exception("Max number of entries for defect file reached.");
                _availableTotalNumberOfEntries++;
            }
            /// <summary>
            /// Reference and defect counts share one limit: their sum must be below
            /// maxNumberOfEntries before either is incremented.
            /// </summary>
            protected internal void IncrementAvailableReferenceEntries()
            {
                if (_availableNumberOfReferenceEntries + _availableNumberOfDefectEntries >= maxNumberOfEntries)
                    throw new Exception("Max number of reference entries for defect file reached.");
                _availableNumberOfReferenceEntries++;
            }

            protected internal void IncrementAvailableDefectEntries()
            {
                if (_availableNumberOfReferenceEntries + _availableNumberOfDefectEntries >= maxNumberOfEntries)
                    throw new Exception("Max number of reference defect for defect file reached.");
                _availableNumberOfDefectEntries++;
            }
        }

        /// <summary>
        /// Holds one entry's header twice: as parsed fields and in a pinned byte buffer. It also
        /// holds pinned buffers for blob data and reference pixels. SetReferenceData and
        /// SetDefectData fill the fields and serialize them into the buffer for FileWrite.
        /// FileReadHeaders reads bytes into the buffer and parses them back. Lane, Blob and the
        /// image methods read the parsed fields and buffers.
        /// </summary>
        public class EntryData : IDisposable 
        {
            private bool disposed;
            public const int referenceIndexSelfDefinition = unchecked((int)0x80000000);
            public const uint noDefectiveLanes = 0;
            /// <summary>
            /// Size of each of the blob and reference buffers allocated per instance.
            /// </summary>
            public const uint MaxSizeOfReferenceDataOrBlobsData = 124800000;
            /// <summary>
            /// A lane record is six UInt32 values (flags, defective pixels, density, detected
            /// blobs, stored blobs, attributes), 24 bytes in total.
            /// </summary>
            protected internal const uint defectFileCurrentVersionLaneInfoSize = 24U;
            protected internal const uint defectFileCurrentVersionEntryDataSize = 86U;
            protected internal const uint defectFileCurrentVersionEntryReservedLong = 1;
            /// <summary>
            /// Main header: entry number 8 + type 2 + six UInt64 (size, line, repeat, flags,
            /// custom, reference|lanes) 48 + five Int32 20 + double 8 = 86 bytes, plus one reserved
            /// UInt64 for 94.
            /// </summary>
            protected internal const uint defectFileCurrentVersionEntryInfoSize = 94U;
            public readonly uint LaneInfoSize;
            public readonly uint EntryInfoSize;
            public readonly nqDefectFile.EntryData.Lane CurrentLane;
            public readonly nqDefectFile.EntryData.Blob CurrentBlob;
            protected internal ulong currentEntryNumber;
            protected internal ulong currentProcessedLine;
            protected internal ulong currentRepeatNumber;
            protected internal ulong customRepeatAttributes;
            protected internal ulong currentEntrySize;
            /// <summary>
            /// Bit i set means lane i has defective pixels. Bit 0 is never set by SetDefectData and
            /// never read by ParseMainHeader.
            /// </summary>
            protected internal uint defectiveLanes;
            /// <summary>
            /// Used area and allocated size of the reference. Only ParseMainHeader fills them, and
            /// only for reference entries, so they keep the last reference's values while a defect
            /// entry is current.
            /// </summary>
            protected internal uint referenceColumnsInUse;
            protected internal uint referenceRowsInUse;
            protected internal uint referenceWidth;
            protected internal uint referenceHeight;
            private readonly byte[] defectEntryReferenceData;
            private readonly GCHandle _entryReferenceDataGch;
            private readonly byte[] defectEntryBlobsData;
            private readonly GCHandle _entryBlobsDataGch;
            private readonly byte[] defectEntryHeaderData;
            private readonly GCHandle _entryHeaderDataGch;

            private nint dataPtr => _entryHeaderDataPtr;

            private nqDefectFileEntryType currentEntryType;
            private nqDefectRepeatFlags currentRepeatFlags;
            private Int32 regX;
            private Int32 regY;
            private double regQuality;
            private uint totalNumberOfBlobs;
            private uint numberOfStoredBlobs;
            private uint sizeOfStoredBlobsData;
            /// <summary>
            /// Index of the reference entry this entry uses; a reference entry stores its own index
            /// here.
            /// </summary>
            private uint referenceEntryNumber;
            private uint numberOfDefectiveLanes;
            private readonly nint _entryReferenceDataPtr = IntPtr.Zero;
            private readonly nint _entryBlobsDataPtr = IntPtr.Zero;
            private readonly nint _entryHeaderDataPtr = IntPtr.Zero;
            /// <summary>
            /// Per-lane arrays indexed by real lane number 1 to 31. indexOfDefectiveLane lists the
            /// defective lanes compactly, in ascending order, matching the order of the lane
            /// records.
            /// </summary>
            private readonly UInt32[] laneErrorDensityPercentMillions = new UInt32[32];
            private readonly UInt32[] laneNumberOfDefectivePixels = new UInt32[32];
            private readonly int[] indexOfDefectiveLane = new int[32];
            private readonly nqDefectLaneFlags[] laneFlags = new nqDefectLaneFlags[32];
            private readonly uint[] laneAttributes = new uint[32];
            private readonly uint[] laneNumberOfDetectedBlobs = new uint[32];
            private readonly uint[] laneNumberOfStoredBlobs = new uint[32];
            /// <summary>
            /// File offset of the reference entry last loaded into the reference buffer, used to
            /// skip re-reading it. UInt64.MaxValue means none has been loaded yet.
            /// </summary>
            private ulong lastReferencePointer = UInt64.MaxValue;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Frees the three pinned buffers on both the Dispose path and the finalizer path.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    _entryHeaderDataGch.Free();
                    _entryBlobsDataGch.Free();
                    _entryReferenceDataGch.Free();
                    disposed = true;
                }
            }

            ~EntryData()
            {
                Dispose(false);
            }

            /// <summary>
            /// The header buffer holds the main header plus room for 32 lane records: 94 + 32 × 24
            /// = 862 bytes with the current sizes. All three buffers stay pinned for the object's
            /// lifetime, so their pointers can go straight to WriteFile, ReadFile and the unsafe
            /// parsers.
            /// </summary>
            public EntryData(uint aDefectFileEntryInfoSize, uint aDefectFileLaneInfoSize)
            {
                CurrentLane = new nqDefectFile.EntryData.Lane(this);
                CurrentBlob = new nqDefectFile.EntryData.Blob(this);
                EntryInfoSize = aDefectFileEntryInfoSize;
                LaneInfoSize = aDefectFileLaneInfoSize;
                defectEntryHeaderData = new byte[EntryInfoSize + 32 * LaneInfoSize];
                _entryHeaderDataGch = GCHandle.Alloc(defectEntryHeaderData, GCHandleType.Pinned);
                _entryHeaderDataPtr = _entryHeaderDataGch.AddrOfPinnedObject();
                defectEntryBlobsData = new byte[MaxSizeOfReferenceDataOrBlobsData];
                _entryBlobsDataGch = GCHandle.Alloc(defectEntryBlobsData, GCHandleType.Pinned);
                _entryBlobsDataPtr = _entryBlobsDataGch.AddrOfPinnedObject();
                defectEntryReferenceData = new byte[MaxSizeOfReferenceDataOrBlobsData];
                _entryReferenceDataGch = GCHandle.Alloc(defectEntryReferenceData, GCHandleType.Pinned);
                _entryReferenceDataPtr = _entryReferenceDataGch.AddrOfPinnedObject();
            }

            #region property

            public ulong CurrentEntryNumber => currentEntryNumber;
            public ulong CurrentProcessedLine => currentProcessedLine;
            public ulong CurrentRepeatNumber => currentRepeatNumber;
            public ulong CustomRepeatAttributes => customRepeatAttributes;
            public ulong CurrentEntrySize => currentEntrySize;
            /// <summary>
            /// A reference entry points at itself and has no defective lanes; a defect entry's
            /// reference number is the index of an earlier entry.
            /// </summary>
            public bool IsReference => referenceEntryNumber == currentEntryNumber && defectiveLanes == noDefectiveLanes;
            public nqDefectFileEntryType Type => currentEntryType;
            /// <summary>
            /// One field serves both kinds of entry: blob bytes for a defect, pixel bytes for a
            /// reference.
            /// </summary>
            public uint SizeOfStoredBlobsOrReferenceData => sizeOfStoredBlobsData;
            public uint TotalNumberOfBlobs => totalNumberOfBlobs;
            public uint NumberOfStoredBlobs => numberOfStoredBlobs;
            public uint ReferenceColumnsInUse => referenceColumnsInUse;
            public uint ReferenceRowsInUse => referenceRowsInUse;
            public uint ReferenceWidth => referenceWidth;
            public uint ReferenceHeight => referenceHeight;
            /// <summary>
            /// For a defect entry these are registration offsets. For a reference entry they hold
            /// columns or rows in use in the high 16 bits and width or height in the low 16 bits.
            /// </summary>
            public Int32 RegX => regX;
            public Int32 RegY => regY;
            public double RegQuality => regQuality;
            /// <summary>
            /// Zeroes the offsets that DrawBlobs passes on when it reconstructs live pixels.
            /// </summary>
            public void ResetRegistration()
            {
                regX = regY = 0;
            }

            // main block element

            public uint NumberOfDefectiveLanes => numberOfDefectiveLanes;
            public IntPtr MainHeaderPtr => _entryHeaderDataPtr;
            /// <summary>
            /// Lane records start right after the main header in the same buffer.
            /// </summary>
            public IntPtr LanesHeaderPtr => _entryHeaderDataPtr + (int)EntryInfoSize;
            public IntPtr ReferenceDataPtr => _entryReferenceDataPtr;
            public IntPtr BlobsDataPtr => _entryBlobsDataPtr;
            public uint LanesHeaderSize => LaneInfoSize * numberOfDefectiveLanes;
            /// <summary>
            /// Bytes written or read as headers for this entry. Example: 3 defective lanes give 94
            /// + 72 = 166.
            /// </summary>
            public ulong TotalHeaderSize => EntryInfoSize + LaneInfoSize * numberOfDefectiveLanes;
            #endregion

            #region Walking Through
            // set data fields (main block) 

            internal unsafe void SetReferenceData(uint aCurrentEntryIndex, nqDefectFileEntryType aCurrentEntryType, ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, nqDefectRepeatFlags aCurrentRepeatFlags, ulong aCustomRepeatAttributes, uint aColumnsInUse, uint aRowsInUse, double aRegQuality, uint aSizeOfStoredBlobsData, uint aWidth, uint aHeight)
            {
                // Reference entries carry no lane records and count as one stored blob. The main
                // header below uses the same layout that SetDefectData writes.
                uint defectiveLanes = noDefectiveLanes;
                numberOfDefectiveLanes = 0;
                currentEntryNumber = aCurrentEntryIndex;
                currentEntryType = aCurrentEntryType;
                currentProcessedLine = aCurrentProcessedLine;
                currentRepeatNumber = aCurrentRepeatNumber;
                customRepeatAttributes = aCustomRepeatAttributes;
                this.defectiveLanes = defectiveLanes;
                currentRepeatFlags = aCurrentRepeatFlags;
                referenceEntryNumber = aCurrentEntryIndex;
                totalNumberOfBlobs = 1;
                numberOfStoredBlobs = 1;
                sizeOfStoredBlobsData = aSizeOfStoredBlobsData;
                // Packs used area and size. Example: 640 columns and width 1024 give (640 << 16) |
                // 1024 = 0x02800400, and ParseMainHeader splits it again. A width above 65535
                // keeps only its low 16 bits.
                regX = (Int32)((aColumnsInUse << 16) | (aWidth & 0xffff));
                regY = (Int32)((aRowsInUse << 16) | (aHeight & 0xffff));
                regQuality = aRegQuality;
                // Whole entry length on disk, header plus payload. Example: 94 + 0 + 256,000 =
                // 256,094.
                currentEntrySize = EntryInfoSize + LaneInfoSize * numberOfDefectiveLanes + (UInt32)aSizeOfStoredBlobsData;

                // Serializes field by field in the fixed order ParseMainHeader reads back. The
                // 8-byte number comes first, then the 2-byte type, which leaves later fields
                // unaligned. UInt64 and Int32 fields, the double and the reserved zero follow.
                UInt64* mp = (UInt64*)((void*)((IntPtr)dataPtr));
                *(mp++) = currentEntryNumber;
                UInt16* mp16 = (UInt16*)mp;
                *(mp16++) = (UInt16)aCurrentEntryType;
                mp = (UInt64*)mp16;
                *(mp++) = currentEntrySize;
                *(mp++) = currentProcessedLine;
                *(mp++) = currentRepeatNumber;
                *(mp++) = (UInt64)currentRepeatFlags;
                *(mp++) = customRepeatAttributes;
                // Reference index in the high 32 bits, defective-lane mask in the low 32.
                UInt64 temp = ((UInt64)referenceEntryNumber << 32) | (UInt64)defectiveLanes;
                *(mp++) = temp;
                int* mi = (int*)mp;
                *(mi++) = regX;
                *(mi++) = regY;
                *(mi++) = (Int32)totalNumberOfBlobs;
                *(mi++) = (Int32)numberOfStoredBlobs;
                *(mi++) = (Int32)sizeOfStoredBlobsData;
                double* md = (double*)mi;
                *(md++) = regQuality;
                mp = (UInt64*)md;
                for (int i = 0; i < nqDefectFile.EntryData.defectFileCurrentVersionEntryReservedLong; i++)
                    *(mp++) = 0;
            }

            /// <summary>
            /// Computes per-lane totals from the pixel-defect matrix and selects the lanes with
            /// defects. It then serializes the main header and one 24-byte record per defective
            /// lane into the header buffer. Rows of aLanePixelDefects are images (0 to
            /// nqConst_MaxImagesPerLane−1) and columns are lanes; only positive values count.
            /// </summary>
            public unsafe void SetDefectData(int nqConst_MaxNoOfLanesForSIMDAlgorithms, int nqConst_MaxImagesPerLane, uint aCurrentEntryIndex, nqDefectFileEntryType aCurrentEntryType, ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, nqDefectRepeatFlags aCurrentRepeatFlags, ulong aCustomRepeatAttributes,
                                                                Int32[,] aLanePixelDefects, Int32[] aLaneArea, uint[] aLaneTotalBlobs, uint[] aLaneStoredBlobs, nqDefectLaneFlags[] aLaneFlags,
                                                                uint[] aLaneAttributes,
                                                                uint aReferenceEntryNumber, Int32 aRegX, Int32 aRegY, double aRegQuality, uint aTotalNumberOfBlobs, uint aNumberOfStoredBlobs, uint aSizeOfStoredBlobsData)
            {
                Int32[,] lanePixelDefects = aLanePixelDefects;
                uint defectiveLanes = noDefectiveLanes;
                uint flag = 1;
                numberOfDefectiveLanes = 0;
                int i, j;
                // Lanes start at 1 and flag is shifted before use, so lane i maps to bit i and
                // lane 0 is not examined.
                for (i = 1; i < nqConst_MaxNoOfLanesForSIMDAlgorithms; i++)
                {
                    flag <<= 1;
                    laneNumberOfDefectivePixels[i] = 0;
                    laneErrorDensityPercentMillions[i] = 0;
                    for (j = 0; j < nqConst_MaxImagesPerLane; j++)
                    {
                        Int32 value = lanePixelDefects[j, i];
                        if (value > 0)
                        {
                            laneNumberOfDefectivePixels[i] += (UInt32)value;
                        }
                    }
                    if (laneNumberOfDefectivePixels[i] > 0)
                    {
                        defectiveLanes |= flag;
                        indexOfDefectiveLane[numberOfDefectiveLanes] = i;
                        // Defective pixels per area, scaled by 10^8. Example: 32 pixels in an area
                        // of 128 give 0.25 × 10^8 = 25,000,000.
                        double pd = (double)laneNumberOfDefectivePixels[i] * 10000.0 / (double)aLaneArea[i] * 10000.0;
                        laneErrorDensityPercentMillions[i] = (uint)pd;
                        numberOfDefectiveLanes++;
                    }
                }
                currentEntryNumber = aCurrentEntryIndex;
                currentEntryType = aCurrentEntryType;
                currentProcessedLine = aCurrentProcessedLine;
                currentRepeatNumber = aCurrentRepeatNumber;
                customRepeatAttributes = aCustomRepeatAttributes;
                this.defectiveLanes = defectiveLanes;
                currentRepeatFlags = aCurrentRepeatFlags;
                referenceEntryNumber = aReferenceEntryNumber;
                totalNumberOfBlobs = aTotalNumberOfBlobs;
                numberOfStoredBlobs = aNumberOfStoredBlobs;
                sizeOfStoredBlobsData = aSizeOfStoredBlobsData;
                regX = aRegX;
                regY = aRegY;
                regQuality = aRegQuality;
                // Example: 3 defective lanes and 136 blob bytes give 94 + 72 + 136 = 302.
                currentEntrySize = EntryInfoSize + LaneInfoSize * numberOfDefectiveLanes + (UInt32)aSizeOfStoredBlobsData;

                UInt64* mp = (UInt64*)((void*)((IntPtr)dataPtr));
                *(mp++) = currentEntryNumber;
                UInt16* mp16 = (UInt16*)mp;
                *(mp16++) = (UInt16)aCurrentEntryType;
                mp = (UInt64*)mp16;
                *(mp++) = currentEntrySize;
                *(mp++) = currentProcessedLine;
                *(mp++) = currentRepeatNumber;
                *(mp++) = (UInt64)currentRepeatFlags;
                *(mp++) = customRepeatAttributes;
                UInt64 temp = ((UInt64)referenceEntryNumber << 32) | (UInt64)defectiveLanes;
                *(mp++) = temp;
                int* mi = (int*)mp;
                *(mi++) = regX;
                *(mi++) = regY;
                *(mi++) = (Int32)totalNumberOfBlobs;
                *(mi++) = (Int32)numberOfStoredBlobs;
                *(mi++) = (Int32)sizeOfStoredBlobsData;
                double* md = (double*)mi;
                *(md++) = regQuality;
                mp = (UInt64*)md;
                for (int p = 0; p < nqDefectFile.EntryData.defectFileCurrentVersionEntryReservedLong; p++)
                    *(mp++) = 0;

                // Lane records follow at offset 94 in ascending lane order, the same order
                // ParseMainHeader rebuilds from the mask bits.
                UInt32* mui = (UInt32*)mp;
                for (int p = 0; p < numberOfDefectiveLanes; p++)
                {
                    int lane = indexOfDefectiveLane[p];
                    *(mui++) = (UInt32)aLaneFlags[lane];
                    *(mui++) = laneNumberOfDefectivePixels[lane];
                    *(mui++) = laneErrorDensityPercentMillions[lane];
                    *(mui++) = aLaneTotalBlobs[lane];
                    *(mui++) = aLaneStoredBlobs[lane];
                    *(mui++) = aLaneAttributes[lane];
                }
            }

            /// <summary>
            /// The blob index is zero-based, and each call walks from the start of the blob buffer.
            /// </summary>
            public IntPtr GotoAndReadBlobHeader(uint aIndex)
            {
                return CurrentBlob.SeekAndParseHeader(aIndex);
            }

            #endregion

            #region FileWrite
            /// <summary>
            /// Defect write: the header buffer, then the blob bytes. The returned count is added to
            /// the file's total size.
            /// </summary>
            protected internal uint FileWrite(Int32 hFile, IntPtr aMemoryData, uint aMemoryDataSize)
            {
                uint writtenEntryHeaderSize = FileWriteEntryHeader(hFile);
                uint writtenMemoryDataSize = FileWriteEntryMemory(hFile, aMemoryData, aMemoryDataSize);
                return writtenEntryHeaderSize + writtenMemoryDataSize;
            }

            /// <summary>
            /// Reference write: the header buffer, then the image rows.
            /// </summary>
            protected internal uint FileWrite(Int32 hFile, IntPtr aMemoryData, uint aMemoryDataSize, uint aNumberOfColumns, uint aNumberOfRows, Int32 aStride, uint aBytesPerPixel)
            {
                uint writtenEntryHeaderSize = FileWriteEntryHeader(hFile);
                uint writtenMemoryDataSize = FileWriteEntryImage(hFile, aMemoryData, aMemoryDataSize, aNumberOfColumns, aNumberOfRows, aStride, aBytesPerPixel);
                return writtenEntryHeaderSize + writtenMemoryDataSize;
            }

            private uint FileWriteEntryHeader(Int32 hFile)
            {
                uint bytesWritten;
                // Writes only the main header and the lane records actually in use,
                // TotalHeaderSize bytes in all.
                bool bRet = Kernel32.WriteFile(hFile, dataPtr, (uint)TotalHeaderSize, out bytesWritten, IntPtr.Zero);
                if (!bRet || bytesWritten != TotalHeaderSize)
                    throw new Exception("Write defect file entry header failed: not all data are successfully written during write of entry header!");
                return bytesWritten;
            }

            private uint FileWriteEntryMemory(Int32 hFile, IntPtr aMemoryData, uint aMemoryDataSize)
            {
                uint memoryWritten = 0;
                // An entry with no blob bytes writes only its header.
                if (aMemoryDataSize > 0)
                {
                    bool bRet = Kernel32.WriteFile(hFile, aMemoryData, aMemoryDataSize, out memoryWritten, IntPtr.Zero);
                    if (!bRet || memoryWritten != aMemoryDataSize)
                        throw new Exception("Write defect file entry memory failed: not all data are successfully written during write of entry header!");
                }
                return memoryWritten;
            }

            /// <summary>
            /// Writes aNumberOfRows rows of aNumberOfColumns × aBytesPerPixel bytes each, stepping
            /// the source by aStride, so the file holds the used area packed row after row.
            /// aMemoryDataSize must equal that product; this is checked both before and after
            /// writing.
            /// </summary>
            private uint FileWriteEntryImage(Int32 hFile, IntPtr aMemoryData, uint aMemoryDataSize, uint aNumberOfColumns, uint aNumberOfRows, Int32 aStride, uint aBytesPerPixel)
            {
                uint columnBytesToWrite = aNumberOfColumns * aBytesPerPixel;
                if (columnBytesToWrite * aNumberOfRows != aMemoryDataSize)
                    throw new Exception("Write defect file entry image failed: wrong memory data size supposed!");
                uint bytesWrittenTotal = 0;
                if (aMemoryDataSize > 0)
                {
                    IntPtr mpm = aMemoryData;
                    for (int row = 0; row < aNumberOfRows; row++)
                    {
                        uint bytesWritten = 0;
                        bool bRet = Kernel32.WriteFile(hFile, mpm, columnBytesToWrite, out bytesWritten, IntPtr.Zero);
                        if (!bRet || bytesWritten != columnBytesToWrite)
                            throw new Exception("Write defect file entry image failed: not all data are successfully written during write of entry header!");
                        bytesWrittenTotal += bytesWritten;
                        mpm += aStride;
                    }
                }
                if (bytesWrittenTotal != aMemoryDataSize)
                    throw new Exception("Write defect file entry image failed: wrong memory data size written to file!");
                return bytesWrittenTotal;
            }
            #endregion

            #region FileRead
            /// <summary>
            /// With aBlobData set to IntPtr.Zero the payload is skipped, so the file pointer still
            /// ends at the next entry.
            /// </summary>
            protected internal uint FileReadAll(Int32 hFile, IntPtr aBlobData)
            {
                uint headerSize = FileReadHeaders(hFile);

                uint streamSize = aBlobData == IntPtr.Zero ? FileSkipBlobsDataStream(hFile) : FileReadBlobsDataStream(hFile, aBlobData);
                return headerSize + streamSize;
            }

            /// <summary>
            /// Seeks to aFilePosition and loads a reference's header and pixels into the reference
            /// buffer. If that offset was the last one loaded and no suppression is requested, it
            /// returns 0 and changes nothing.
            /// </summary>
            protected internal uint FileReadAllAsReferenceEntry(Int32 hFile, ulong aFilePosition, bool suppressLastUsedReferenceCheck = false)
            {
                uint streamSize = 0;
                if (lastReferencePointer != aFilePosition || suppressLastUsedReferenceCheck)
                {
                    ulong newpos;
                    bool bRet = Kernel32.SetFilePointerEx(hFile, aFilePosition, out newpos, Kernel32.MoveMethod.Begin);
                    if (!bRet || newpos != aFilePosition)
                        throw new Exception(String.Format("Inconsistence detected during read of reference entry: file position {0} is not available.", aFilePosition));
                    uint headerSize = FileReadHeaders(hFile);
                    streamSize = FileReadReferenceDataStream(hFile, ReferenceDataPtr);
                    // Set only after a full read, so a read that threw is tried again on the next
                    // call.
                    lastReferencePointer = aFilePosition;
                    return headerSize + streamSize;
                }
                return streamSize;
            }

            protected internal uint FileReadAllAsDefectEntry(Int32 hFile, ulong aFilePosition)
            {
                ulong newpos;
                bool bRet = Kernel32.SetFilePointerEx(hFile, aFilePosition, out newpos, Kernel32.MoveMethod.Begin);
                if (!bRet || newpos != aFilePosition)
                    throw new Exception(String.Format("Inconsistence detected during read of defect entry: file position {0} is not available.", aFilePosition));
                uint headerSize = FileReadHeaders(hFile);
                uint streamSize = FileReadBlobsDataStream(hFile, BlobsDataPtr);
                return headerSize + streamSize;
            }

            /// <summary>
            /// The payload must go to a real buffer and belong to a defect entry; its size comes
            /// from the parsed header.
            /// </summary>
            protected internal uint FileReadBlobsDataStream(Int32 hFile, IntPtr aBlobData)
            {
                if (aBlobData == IntPtr.Zero || IsReference)
                    throw new Exception("FileReadBlobsDataStream failed: aBlobData must be a valid memory reference and aEntry must be not a reference image entry.");
                uint blobsReadSize;
                bool bRet = Kernel32.ReadFile(hFile, aBlobData, sizeOfStoredBlobsData, out blobsReadSize, IntPtr.Zero);
                if (!bRet || blobsReadSize != sizeOfStoredBlobsData)
                    throw new Exception("FileReadBlobsDataStream failed read blob data: not all data are successfully read!");
                return blobsReadSize;
            }

            protected internal uint FileReadReferenceDataStream(Int32 hFile, IntPtr aReferenceData)
            {
                if (aReferenceData == IntPtr.Zero || !IsReference)
                    throw new Exception("FileReadReferenceDataStream failed: aReferenceData must be a valid memory reference and aEntry must be a reference image entry.");
                uint refReadSize;
                bool bRet = Kernel32.ReadFile(hFile, aReferenceData, sizeOfStoredBlobsData, out refReadSize, IntPtr.Zero);
                if (!bRet || refReadSize != sizeOfStoredBlobsData)
                    throw new Exception("FileReadReferenceDataStream failed read reference data: not all data are successfully read!");
                return refReadSize;
            }

            /// <summary>
            /// Moves forward by the payload size from the current position, which must be right
            /// after this entry's headers.
            /// </summary>
            protected internal uint FileSkipBlobsDataStream(Int32 hFile)
            {
                long newpos;
                bool bRet = Kernel32.SetFilePointerEx(hFile, (long)sizeOfStoredBlobsData, out newpos, Kernel32.MoveMethod.Current);
                if (!bRet)
                    throw new Exception("ReadNext failed read blob data: not all data are successfully read!");
                return sizeOfStoredBlobsData;
            }

            /// <summary>
            /// Reads the fixed main header first, because its defective-lane mask decides how many
            /// lane records to read next. Returns the number of header bytes read. CheckBlobSize
            /// then confirms that entry size equals headers plus payload.
            /// </summary>
            protected internal uint FileReadHeaders(Int32 hFile)
            {
                nint aWorkingArea = MainHeaderPtr;
                uint mainHeaderReadSize;
                bool bRet = Kernel32.ReadFile(hFile, aWorkingArea, EntryInfoSize, out mainHeaderReadSize, IntPtr.Zero);
                if (!bRet || mainHeaderReadSize != EntryInfoSize)
                    throw new Exception("ReadNext failed read entry info header: not all data are successfully read!");
                ParseMainHeader();
                uint lanesHeaderReadSize;
                bRet = Kernel32.ReadFile(hFile, LanesHeaderPtr, LanesHeaderSize, out lanesHeaderReadSize, IntPtr.Zero);
                if (!bRet || lanesHeaderReadSize != LanesHeaderSize)
                    throw new Exception("ReadNext failed read lanes info header: not all data are successfully read!");
                ParseLanesHeader();
                CheckBlobSize();
                return mainHeaderReadSize + lanesHeaderReadSize;
            }

            /// <summary>
            /// Parses the current contents of the header buffer into the fields again.
            /// </summary>
            public void GetData()
            {
                ParseMainHeader();
                ParseLanesHeader();
            }

            /// <summary>
            /// Reads the main header in the layout that SetReferenceData and SetDefectData write,
            /// then rebuilds indexOfDefectiveLane from the mask.
            /// </summary>
            protected internal unsafe void ParseMainHeader()
            {
                UInt64* mp = (UInt64*)((void*)((IntPtr)_entryHeaderDataPtr));

                currentEntryNumber = *(mp++);
                UInt16* mp16 = (UInt16*)mp;
                currentEntryType = (nqDefectFileEntryType)(*(mp16++));
                mp = (UInt64*)mp16;

                currentEntrySize = *(mp++);
                currentProcessedLine = *(mp++);
                currentRepeatNumber = *(mp++);
                currentRepeatFlags = (nqDefectRepeatFlags)(*(mp++));
                customRepeatAttributes = *(mp++);
                UInt64 temp = *(mp++);
                defectiveLanes = (UInt32)(temp & 0x00000000FFFFFFFF);
                referenceEntryNumber = (UInt32)(temp >> 32);
                int* mi = (int*)mp;
                regX = *(mi++);
                regY = *(mi++);
                // IsReference already works at this point because the entry number, reference
                // number and mask have been parsed. The shifts and masks undo the packing done in
                // SetReferenceData.
                if (IsReference)
                {
                    referenceColumnsInUse = (UInt32)(regX >> 16);
                    referenceRowsInUse = (UInt32)(regY >> 16);
                    referenceWidth = (UInt32)(regX & 0x0000FFFF);
                    referenceHeight = (UInt32)(regY & 0x0000FFFF);
                }
                totalNumberOfBlobs = (UInt32)(*(mi++));
                numberOfStoredBlobs = (UInt32)(*(mi++));
                sizeOfStoredBlobsData = (UInt32)(*(mi++));
                double* md = (double*)mi;
                regQuality = *(md++);
                mp = (UInt64*)md;
                for (int i = 0; i < nqDefectFile.EntryData.defectFileCurrentVersionEntryReservedLong; i++)
                    *(mp++) = 0;

                UInt32 lanes = 0;
                UInt32 lanebits = 1;
                numberOfDefectiveLanes = 0;
                // Lane i corresponds to bit i for i = 1 to 31. Example: mask 0x248 (bits 3, 6, 9)
                // gives lanes 3, 6 and 9 and numberOfDefectiveLanes = 3. Pixel counts and
                // densities are cleared here and refilled by ParseLanesHeader.
                for (int i = 1; i < 32; i++)
                {
                    lanebits <<= 1;
                    laneNumberOfDefectivePixels[i] = 0;
                    laneErrorDensityPercentMillions[i] = 0;
                    if ((defectiveLanes & lanebits) != 0)
                    {
                        lanes |= lanebits;
                        indexOfDefectiveLane[numberOfDefectiveLanes] = i;
                        numberOfDefectiveLanes++;
                    }
                }
                // Clears the unused slots so no lane numbers from an earlier entry remain.
                for (uint i = numberOfDefectiveLanes; i < 32; i++)
                    indexOfDefectiveLane[i] = 0;
            }

            /// <summary>
            /// Fills the per-lane arrays from the records in indexOfDefectiveLane order. Lanes
            /// without a record keep their earlier flags, blob counts and attributes.
            /// </summary>
            protected internal unsafe void ParseLanesHeader()
            {

                UInt32* mp = (UInt32*)((void*)((IntPtr)_entryHeaderDataPtr + (int)EntryInfoSize));
                for (int p = 0; p < numberOfDefectiveLanes; p++)
                {
                    int lane = indexOfDefectiveLane[p];
                    laneFlags[lane] = (nqDefectLaneFlags)(*(mp++));
                    laneNumberOfDefectivePixels[lane] = *(mp++);
                    laneErrorDensityPercentMillions[lane] = *(mp++);
                    laneNumberOfDetectedBlobs[lane] = *(mp++);
                    laneNumberOfStoredBlobs[lane] = *(mp++);
                    laneAttributes[lane] = *(mp++);
                }
            }

            /// <summary>
            /// Entry size minus headers must equal the stored payload size. Example: 302 − 166 =
            /// 136.
            /// </summary>
            protected internal uint CheckBlobSize()
            {
                int blobsReadSize = (int)(currentEntrySize - TotalHeaderSize);
                if (SizeOfStoredBlobsOrReferenceData != blobsReadSize)
                    throw new Exception("CheckBlobSize: calculated size of defect blobs data is not equal to provided size of defect blobs data!");
                return (uint)blobsReadSize;
            }
            #endregion

            #region Images
            /// <summary>
            /// Value written into the buffer's Int32 pixels for masked defect pixels.
            /// </summary>
            public const int MaskColor = 0x00FF0000;

            // Reference pixels (BGRA) of the last read reference into aBuffer; sets its used size
            public unsafe void AsReferenceImageToBuffer(Native.ExclusiveNativeBuffer aBuffer)
            {
                // The copied area is the smaller of the reference's used area and the buffer.
                // Source rows are referenceColumnsInUse × 4 bytes apart, packed as
                // FileWriteEntryImage stored them.
                aBuffer.ColumnsInUse = (int)Math.Min(referenceColumnsInUse, (uint)aBuffer.Width);
                aBuffer.RowsInUse = (int)Math.Min(referenceRowsInUse, (uint)aBuffer.Height);
                aBuffer.Lock();
                for (int row = 0; row < aBuffer.RowsInUse; row++)
                    Buffer.MemoryCopy((byte*)ReferenceDataPtr + (long)row * referenceColumnsInUse * 4, (byte*)aBuffer.MemoryPtr + (long)row * aBuffer.Stride, aBuffer.Stride, aBuffer.ColumnsInUse * 4);
                aBuffer.Unlock();
            }

            // Reference with the defect pixels of all stored blobs in MaskColor
            public void AsReferenceWithMaskImageToBuffer(Native.ExclusiveNativeBuffer aBuffer)
            {
                AsReferenceImageToBuffer(aBuffer);
                DrawBlobs(aBuffer, false, MaskColor);
            }

            // Reference with the stored live pixels of the blobs (blobs without live pixels in MaskColor)
            public void AsDefectImageToBuffer(Native.ExclusiveNativeBuffer aBuffer)
            {
                AsReferenceImageToBuffer(aBuffer);
                DrawBlobs(aBuffer, true, MaskColor);
            }

            // Defect pixels opaque white on transparent black, in the size of the reference
            public void AsDefectMaskToBgraBuffer(Native.ExclusiveNativeBuffer aBuffer)
            {
                // Cleared first so that only blob pixels are set. The used area matches the
                // reference's, although no reference pixels are copied.
                aBuffer.Clear();
                aBuffer.ColumnsInUse = (int)Math.Min(referenceColumnsInUse, (uint)aBuffer.Width);
                aBuffer.RowsInUse = (int)Math.Min(referenceRowsInUse, (uint)aBuffer.Height);
                DrawBlobs(aBuffer, false, unchecked((int)0xFFFFFFFF));
            }

            /// <summary>
            /// Walks the stored blobs in the blob buffer. With aLivePixels, blobs that have live
            /// pixels are reconstructed by the buffer from their visual data and the registration
            /// offsets. Every other blob's RLE data is painted in aColor.
            /// </summary>
            private unsafe void DrawBlobs(Native.ExclusiveNativeBuffer aBuffer, bool aLivePixels, int aColor)
            {
                nqDefectFile.EntryData.Blob blob = new nqDefectFile.EntryData.Blob(this);
                IntPtr mp = BlobsDataPtr;
                // Each blob occupies its 22-byte header plus VisualDataLength bytes; the increment
                // uses the values just read for the current blob.
                for (uint i = 0; i < numberOfStoredBlobs; i++, mp += blob.HeaderSize + blob.VisualDataLength)
                {
                    blob.ReadBlobHeader(mp);
                    if (aLivePixels && blob.NumberOfLivePixels > 0)
                    {
                        aBuffer.ReconstructBgrDefectStream(blob.VisualDataStream, blob.Left, blob.Top, blob.Width, blob.Height, blob.NumberOfRleBlocks, regX, regY);
                        continue;
                    }
                    UInt16* rle = (UInt16*)blob.VisualDataStream;
                    long position = 0;
                    aBuffer.Lock();
                    int* pixels = (int*)aBuffer.MemoryPtr;
                    for (int b = 0; b < blob.NumberOfRleBlocks; b++)
                    {
                        // RLE data is pairs of UInt16: a skip count, then a run length, counted
                        // row-major within the blob's box. Example: Left 10, Top 30, width 11 and
                        // pairs (3,2),(5,1) paint (13,30) and (14,30), then (20,30).
                        position += rle[2 * b];
                        for (int n = rle[2 * b + 1]; n > 0; n--, position++)
                        {
                            long x = blob.Left + position % blob.Width, y = blob.Top + position / blob.Width;
                            // Pixels outside the buffer are dropped. Rows are addressed
                            // aBuffer.Width Int32 values apart, and this path applies no
                            // registration offset.
                            if (x < aBuffer.Width && y < aBuffer.Height)
                                pixels[y * aBuffer.Width + x] = aColor;
                        }
                    }
                    aBuffer.Unlock();
                }
            }
            #endregion

            #region sub object
            /// <summary>
            /// Parses and writes one blob record. The record is a 22-byte header (UInt16 flags;
            /// Int32 defect pixels, RLE blocks, live pixels; then UInt16 left, top, right, bottom)
            /// followed by VisualDataLength bytes of visual data.
            /// </summary>
            public class Blob
            {
                private nqDefectFile.EntryData entryData;
                private nqDefectBlobFlags defectFlags;
                private UInt16 blobLeft;
                private UInt16 blobTop;
                private UInt16 blobRight;
                private UInt16 blobBottom;
                private Int32 numberOfDefectPixels;
                private Int32 numberOfLivePixels;
                private Int32 numberOfRleBlocks;
                private IntPtr visualDataStream;
                public readonly Int32 HeaderSize = 22;

                public nqDefectBlobFlags DefectFlags
                {
                    get => defectFlags;
                    internal set => defectFlags = value;
                }

                public UInt16 Left
                {
                    get => blobLeft;
                    internal set => blobLeft = value;
                }

                public UInt16 Top
                {
                    get => blobTop;
                    internal set => blobTop = value;
                }

                public UInt16 Right
                {
                    get => blobRight;
                    internal set => blobRight = value;
                }

                public UInt16 Bottom
                {
                    get => blobBottom;
                    internal set => blobBottom = value;
                }

                /// <summary>
                /// Bounds are inclusive: Left 10 and Right 20 give Width 11.
                /// </summary>
                public Int32 Width => blobRight - blobLeft + 1;

                public Int32 Height => blobBottom - blobTop + 1;

                public Int32 NumberOfDefectPixels
                {
                    get => numberOfDefectPixels;
                    internal set => numberOfDefectPixels = value;
                }

                public Int32 NumberOfLivePixels
                {
                    get => numberOfLivePixels;
                    internal set => numberOfLivePixels = value;
                }

                public Int32 NumberOfRleBlocks
                {
                    get => numberOfRleBlocks;
                    internal set => numberOfRleBlocks = value;
                }

                public IntPtr VisualDataStream
                {
                    get => visualDataStream;
                    internal set => visualDataStream = value;
                }

                /// <summary>
                /// Four bytes per RLE block (two UInt16 values) plus three bytes per live pixel.
                /// Example: 4 blocks and 10 live pixels take 46 bytes.
                /// </summary>
                public Int32 VisualDataLength => numberOfRleBlocks * 4 + numberOfLivePixels * 3;

                public Blob(nqDefectFile.EntryData aDefectFileEntryData)
                {
                    entryData = aDefectFileEntryData;
                }

                /// <summary>
                /// Leaves VisualDataStream pointing right after the header; the caller steps to the
                /// next blob by HeaderSize + VisualDataLength.
                /// </summary>
                public unsafe void ReadBlobHeader(IntPtr aWorkingArea)
                {
                    UInt16* mp16 = (UInt16*)((void*)((IntPtr)aWorkingArea));
                    defectFlags = (nqDefectBlobFlags)(*(mp16++));
                    Int32* mip = (Int32*)mp16;
                    numberOfDefectPixels = *(mip++);
                    numberOfRleBlocks = *(mip++);
                    numberOfLivePixels = *(mip++);
                    UInt16* mp = (UInt16*)mip;
                    blobLeft = *(mp++);
                    blobTop = *(mp++);
                    blobRight = *(mp++);
                    blobBottom = *(mp++);
                    visualDataStream = (IntPtr)((void*)mp);
                }

                protected internal IntPtr SeekAndParseHeader(uint aIndex)
                {
                    return SeekAndParseHeader(entryData.BlobsDataPtr, aIndex);
                }

                /// <summary>
                /// Walks blobs 0 to aIndex, reading only the counts needed to step over each one.
                /// When the loop ends, mip still points inside blob aIndex's header, so the
                /// bounding box read afterwards belongs to that blob. Returns its visual data
                /// pointer.
                /// </summary>
                protected internal unsafe IntPtr SeekAndParseHeader(IntPtr aWorkingArea, uint aIndex)
                {
                    UInt32 i = 0;
                    Int32* mip = null;
                    while (i <= aIndex)
                    {
                        UInt16* mp16 = (UInt16*)((void*)((IntPtr)aWorkingArea));
                        defectFlags = (nqDefectBlobFlags)(*(mp16++));
                        mip = (Int32*)mp16;
                        numberOfDefectPixels = *(mip++);
                        numberOfRleBlocks = *(mip++);
                        numberOfLivePixels = *(mip++);
                        aWorkingArea += HeaderSize + VisualDataLength;
                        i++;
                    }
                    UInt16* mp = (UInt16*)mip;
                    blobLeft = *(mp++);
                    blobTop = *(mp++);
                    blobRight = *(mp++);
                    blobBottom = *(mp++);
                    VisualDataStream = (IntPtr)((void*)mp);
                    return VisualDataStream;
                }

                /// <summary>
                /// Writes fields in the same order ReadBlobHeader reads them, and returns the
                /// address where the visual data must follow.
                /// </summary>
                public unsafe IntPtr WriteBlobHeader(IntPtr aWorkingArea)
                {
                    UInt16* mp16 = (UInt16*)((void*)(aWorkingArea));
                    *(mp16++) = (UInt16)defectFlags;
                    Int32* mi = (Int32*)mp16;
                    *(mi++) = numberOfDefectPixels;
                    *(mi++) = numberOfRleBlocks;
                    *(mi++) = numberOfLivePixels;
                    UInt16* mp = (UInt16*)mi;
                    *(mp++) = blobLeft;
                    *(mp++) = blobTop;
                    *(mp++) = blobRight;
                    *(mp++) = blobBottom;
                    return (IntPtr)aWorkingArea + HeaderSize;
                }
            }

            /// <summary>
            /// A view onto EntryData's per-lane arrays for one real lane number.
            /// SelectIndexedPosition(p) picks the p-th defective lane (0-based) of the current
            /// entry. SelectRealNumber picks a lane by its own number.
            /// </summary>
            public class Lane
            {
                private nqDefectFile.EntryData entryData;
                private int realLaneNumber;
                public int RealLaneNumber => realLaneNumber;
                public nqDefectLaneFlags Flags => entryData.laneFlags[realLaneNumber];
                public uint NumberOfDefectivePixels => entryData.laneNumberOfDefectivePixels[realLaneNumber];
                public uint ErrorDensityPercentMillions => entryData.laneErrorDensityPercentMillions[realLaneNumber];
                public uint NumberOfDetectedBlobs => entryData.laneNumberOfDetectedBlobs[realLaneNumber];
                public uint NumberOfStoredBlobs => entryData.laneNumberOfStoredBlobs[realLaneNumber];
                public uint Attributes => entryData.laneAttributes[realLaneNumber];

                public Lane(nqDefectFile.EntryData aDefectFileEntryData)
                {
                    entryData = aDefectFileEntryData;
                }

                public void SelectIndexedPosition(uint aIndexedPosition)
                {
                    realLaneNumber = entryData.indexOfDefectiveLane[aIndexedPosition];
                }

                public void SelectRealNumber(uint aIndexedPosition)
                {
                    realLaneNumber = (int)aIndexedPosition;
                }
            }
            #endregion

        }

        /// <summary>
        /// File header held both as fields and as a pinned 104-byte buffer. The layout is 12 UInt32
        /// values (header size, version, entry and lane info sizes, active lanes, reference width
        /// and height, max columns, max rows, pixel format, max blob size, max reference size) = 48
        /// bytes; UTC ticks, 8 bytes; four UInt64 values (total size, total, reference and defect
        /// counts), 32 bytes; and two reserved UInt64 values, 16 bytes.
        /// </summary>
        public class HeaderData: IDisposable
        {
            private bool disposed;
            protected internal UInt32 maxSizeOfStoredBlobsData;
            protected internal UInt32 maxSizeOfStoredReferenceData;
            public DateTime defectFileLocalTime;
            public DateTime defectFileUtcTime;

            public const uint defectFileCurrentVersionCurrentVersion = 1;
            public const uint defectFileCurrentVersionHeaderDataSize = 88;
            public const uint defectFileCurrentVersionHeaderReservedLong = 2;
            public const uint defectFileCurrentVersionHeaderSize = 104;
            private byte[] defectFileHeader;
            private GCHandle _dataGch;
            protected internal UInt32 defectFileCurrentVersion = defectFileCurrentVersionCurrentVersion;
            protected internal UInt32 defectFileHeaderSize = defectFileCurrentVersionHeaderSize;
            protected internal UInt32 defectFileEntryInfoSize = nqDefectFile.EntryData.defectFileCurrentVersionEntryInfoSize;
            protected internal UInt32 defectFileLaneInfoSize = nqDefectFile.EntryData.defectFileCurrentVersionLaneInfoSize;
            protected internal Int64 defectFileUtcTimeTicks;
            protected internal UInt64 defectFileTotalSize;
            protected internal UInt64 defectFileTotalNumberOfEntries;
            protected internal UInt64 defectFileNumberOfReferenceEntries;
            protected internal UInt64 defectFileNumberOfDefectEntries;
            protected internal UInt32 numberOfActiveLanes;
            protected internal UInt32 referenceEntryWidth;
            protected internal UInt32 referenceEntryHeight;
            protected internal UInt32 referenceEntryMaxColumnsInUse;
            protected internal UInt32 referenceEntryMaxRowsInUse;
            protected internal nqReferenceEntryPixelFormat referenceEntryPixelFormat;
            private IntPtr _dataPtr = IntPtr.Zero;
            public HeaderData(nqReferenceEntryPixelFormat aReferenceEntryPixelFormat, UInt32 aNumberOfActiveLanes, UInt32 aReferenceEntryWidth, UInt32 aReferenceEntryHeight, byte[] array)
            {
                referenceEntryPixelFormat = aReferenceEntryPixelFormat;
                numberOfActiveLanes = aNumberOfActiveLanes;
                referenceEntryWidth = aReferenceEntryWidth;
                referenceEntryHeight = aReferenceEntryHeight;

                // A caller-given array becomes the buffer, and Write fills 104 bytes of it.
                if (array == null)
                    defectFileHeader = new byte[defectFileCurrentVersionHeaderSize];
                else
                    defectFileHeader = array;
                TryLock();
            }

            /// <summary>
            /// Pins the buffer only once; the pointer stays valid until TryUnlock.
            /// </summary>
            private void TryLock()
            {
                if (_dataPtr == IntPtr.Zero)
                {
                    _dataGch = GCHandle.Alloc(defectFileHeader, GCHandleType.Pinned);
                    _dataPtr = _dataGch.AddrOfPinnedObject();
                }
            }

            /// <summary>
            /// After this call Read and Write have no buffer pointer. Dispose calls it.
            /// </summary>
            public void TryUnlock()
            {
                if (_dataPtr != IntPtr.Zero)
                {
                    _dataGch.Free();
                    _dataPtr = IntPtr.Zero;
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        TryUnlock();
                    }
                    disposed = true;
                }
            }

            ~HeaderData()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Writes the current-version constants for sizes and version, not values loaded by
            /// Read, followed by the live counters. The returned 104 is added to the file size by
            /// WriteHeader.
            /// </summary>
            public unsafe UInt32 Write(Int32 hFile)
            {
                uint bytesWritten;
                UInt32* mi = (UInt32*)((void*)((IntPtr)_dataPtr));
                *(mi++) = defectFileCurrentVersionHeaderSize;
                *(mi++) = defectFileCurrentVersionCurrentVersion;
                *(mi++) = nqDefectFile.EntryData.defectFileCurrentVersionEntryInfoSize;
                *(mi++) = nqDefectFile.EntryData.defectFileCurrentVersionLaneInfoSize;
                *(mi++) = numberOfActiveLanes;
                *(mi++) = referenceEntryWidth;
                *(mi++) = referenceEntryHeight;
                *(mi++) = referenceEntryMaxColumnsInUse;
                *(mi++) = referenceEntryMaxRowsInUse;
                *(mi++) = (uint)referenceEntryPixelFormat;
                *(mi++) = maxSizeOfStoredBlobsData;
                *(mi++) = maxSizeOfStoredReferenceData;

                long* ml = (long*)(mi);
                *(ml++) = defectFileUtcTimeTicks;
                UInt64* mu = (UInt64*)(ml);
                *(mu++) = defectFileTotalSize;
                *(mu++) = defectFileTotalNumberOfEntries;
                *(mu++) = defectFileNumberOfReferenceEntries;
                *(mu++) = defectFileNumberOfDefectEntries;

                for (int i = 0; i < defectFileCurrentVersionHeaderReservedLong; i++)
                    *(mu++) = 0;
                bool bRet = Kernel32.WriteFile(hFile, _dataPtr, defectFileCurrentVersionHeaderSize, out bytesWritten, IntPtr.Zero);
                if (!bRet || bytesWritten != defectFileCurrentVersionHeaderSize)
                    throw new Exception("Write defect file header failed: not all data are successfully written!");
                return bytesWritten;
            }

            /// <summary>
            /// Rewrites the header over offset 0; the file pointer ends at 104, not at the end of
            /// the data.
            /// </summary>
            public UInt32 WriteAtBegin(Int32 hFile)
            {
                long newpos;
                Kernel32.SetFilePointerEx(hFile, (long)0, out newpos, Kernel32.MoveMethod.Begin);
                return Write(hFile);
            }

            /// <summary>
            /// Reads the 4-byte size field first, then the rest of the header as that size says,
            /// into the pinned buffer. It parses the fields in the order Write uses and returns the
            /// header size, which callers use as the offset of the first entry.
            /// </summary>
            public unsafe UInt32 Read(Int32 hFile)
            {
                uint bytesRead;
                bool bRet = Kernel32.ReadFile(hFile, _dataPtr, 4, out bytesRead, IntPtr.Zero);
                if (!bRet || bytesRead != 4)
                    throw new Exception("Read defect file header failed: can't read the size of header!");
                uint bytesReadRest;
                UInt32 restSize = *((UInt32*)(void*)(IntPtr)_dataPtr) - 4;
                bRet = Kernel32.ReadFile(hFile, (IntPtr)_dataPtr + 4, restSize, out bytesReadRest, IntPtr.Zero);
                if (!bRet || bytesReadRest != restSize)
                    throw new Exception("Read defect file header failed: can't read the header data!");
                UInt32* mi = (UInt32*)(void*)(IntPtr)_dataPtr;
                defectFileHeaderSize = *(mi++);
                defectFileCurrentVersion = *(mi++);
                defectFileEntryInfoSize = *(mi++);
                defectFileLaneInfoSize = *(mi++);
                numberOfActiveLanes = *(mi++);
                referenceEntryWidth = *(mi++);
                referenceEntryHeight = *(mi++);
                referenceEntryMaxColumnsInUse = *(mi++);
                referenceEntryMaxRowsInUse = *(mi++);
                referenceEntryPixelFormat = (nqReferenceEntryPixelFormat)(*(mi++));
                maxSizeOfStoredBlobsData = *(mi++);
                maxSizeOfStoredReferenceData = *(mi++);

                Int64* ml = (Int64*)(mi);
                defectFileUtcTimeTicks = *(ml++);
                UInt64* mu = (UInt64*)(ml);
                defectFileTotalSize = *(mu++);
                defectFileTotalNumberOfEntries = *(mu++);
                defectFileNumberOfReferenceEntries = *(mu++);
                defectFileNumberOfDefectEntries = *(mu++);
                // Converts the ticks back into the UTC time and a derived local time.
                defectFileUtcTime = new DateTime(defectFileUtcTimeTicks);
                defectFileLocalTime = defectFileUtcTime.ToLocalTime();
                if (!bRet || bytesRead + bytesReadRest != defectFileHeaderSize)
                    throw new Exception("Read defect file header failed: not all data are successfully read!");
                return bytesRead + bytesReadRest;
            }
        }

        #endregion

        /// <summary>
        /// Set by the constructors: fmWrite by the creating constructor, fmRead by the opening one,
        /// and fmShared by CreateSharedReadOnlyInstance.
        /// </summary>
        public enum nqDefectFileMode
        {
            fmRead,
            fmWrite,
            fmShared
        }
    }   
}
