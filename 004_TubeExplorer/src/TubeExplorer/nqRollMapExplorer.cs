/*
 * Lets a caller browse the entries of a defect file through a reader (`nqDefectFile`) that this
 * explorer owns. File totals and each entry attribute are read live from the reader, and nothing
 * is cached here. Moving the reader with `GotoAndReadEntry` rebuilds the entry's images into
 * native buffers held by one shared `GDMemory`. `SelectLane` and `SelectBlob` then move the
 * reader's cursor within that entry, and the lane and blob views read from it. The listing methods
 * rewind and scan the whole file, so they move the same reader that the current-entry views depend
 * on.
 */
using System;
using System.Drawing;
using AuxiliaryFunctions;
using TubeBase;
using TubeRecorder.DefectFile;

namespace TubeExplorer
{
	//nq_RollMapExplorer_Dispose
	public partial class nqRollMapExplorer: IDisposable
	{
		/// <summary>
		/// Set once cleanup has run, so a second `Dispose` does nothing.
		/// </summary>
		private bool disposed;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (this.disposed == false)
			{
				// The reader and entry view are released only on an explicit `Dispose`. From the
				// finalizer they are left alone, because they may already have been finalized
				// themselves.
				if (disposing)
				{
					// The reader is released first, then the entry view, whose `Dispose` frees the
					// shared image memory.
					Termination.SafeDispose(ref defectFileR);
					Termination.SafeDispose(ref currentEntry);
				}
				this.disposed = true;
			}
		}

		~nqRollMapExplorer()
		{
		    this.Dispose(false);
		}
	}
	//nq_RollMapExplorer_Dispose


	public partial class nqRollMapExplorer
	{
		//nq_RollMapExplorer_GroupSpecial
		private nqDefectFile defectFileR;

		/// <summary>
		/// Backed by `ushort` with values 1 and 2. The two entry kinds of `nqDefectFileEntryType`
		/// are mapped onto it.
		/// </summary>
		public enum EntryType : ushort
		{
			Reference = 1,
			Defect    = 2
		}
		/// <summary>
		/// This and the following totals are forwarded to the reader on every access. They need the
		/// reader, so they are not usable after `Dispose`.
		/// </summary>
		public uint       NumberOfActiveLanes           { get { return defectFileR.NumberOfActiveLanes; } }
		public ulong      TotalNumberOfEntries          { get { return defectFileR.TotalNumberOfEntries; } }
		public ulong      NumberOfReferenceEntries      { get { return defectFileR.NumberOfReferenceEntries; } }
		public ulong      NumberOfDefectEntries         { get { return defectFileR.NumberOfDefectEntries; } }
		public uint       MaxSizeOfStoredBlobsData      { get { return defectFileR.MaxSizeOfStoredBlobsData; } }
		public uint       MaxSizeOfStoredReferenceData  { get { return defectFileR.MaxSizeOfStoredReferenceData; } }
		public ulong      TotalSize                     { get { return defectFileR.TotalSize; } }
		public string     FileName                      { get { return defectFileR.FileName; } }

		/// <summary>
		/// Created once per explorer and reused for every entry. Its values change whenever the
		/// reader moves.
		/// </summary>
		private rmeCurrentEntry currentEntry;
		public rmeCurrentEntry CurrentEntry { get { return currentEntry; } }

		/// <summary>
		/// Opens the reader before creating the entry view, because the view reads from the reader.
		/// Creating the view also allocates the five image buffers of `GDMemory`.
		/// </summary>
		public nqRollMapExplorer( string aFilePath, string aFileName )
		{
			this.defectFileR = new nqDefectFile(aFilePath, aFileName);
			this.currentEntry = new rmeCurrentEntry(this);
		}
		//nq_RollMapExplorer_GroupSpecial
	}


	public partial class nqRollMapExplorer

	{
		//nq_RollMapExplorer_GroupMethods
		public EntryType[] GetEntries()
		{
			// Sized from the header count. If the scan returns more entries than
			// `TotalNumberOfEntries`, the write past the end throws `IndexOutOfRangeException`. If
			// it returns fewer, the trailing slots keep the default value 0.
			EntryType[] result = new EntryType[TotalNumberOfEntries];

			int i = 0;
			// Rewinding makes the scan start at the first entry, whatever entry was read before.
			// Afterwards the reader stays wherever the scan stopped, so call `GotoAndReadEntry`
			// again before trusting `CurrentEntry`.
			defectFileR.Rewind();
			// Only headers are read here and `PrepareImages` is not called, so the entry bitmaps
			// still show the last entry opened with `GotoAndReadEntry`.
			while (defectFileR.ReadHeadersAndNext())
			{
				// Every type other than `dfeReference` is reported as `Defect`.
				result[i++] = (defectFileR.CurrentEntry.Type == nqDefectFileEntryType.dfeReference) ? EntryType.Reference : EntryType.Defect;
			}

			return result;
		}

		public ulong[] GetReferenceEntries()
		{
			ulong[] result = new ulong[NumberOfReferenceEntries];

			int i = 0;
			defectFileR.Rewind();
			while (defectFileR.ReadHeadersAndNext())
			{
				if (defectFileR.CurrentEntry.Type == nqDefectFileEntryType.dfeReference)
				{
					// `EntryNumber` reads the reader's current entry, which is the entry just read
					// by `ReadHeadersAndNext`. For entries reference, defect, reference, the
					// result holds the numbers of the first and third.
					result[i]  = this.CurrentEntry.EntryNumber;
				    i++;
				}
			}

			return result;
		}

		public ulong[] GetDefectiveEntries()
		{
			// Matches `dfeDefect` exactly, unlike `GetEntries`, which counts every non-reference
			// entry as a defect.
			ulong[] result = new ulong[NumberOfDefectEntries];

			int i = 0;
			defectFileR.Rewind();
			while (defectFileR.ReadHeadersAndNext())
			{
				if (defectFileR.CurrentEntry.Type == nqDefectFileEntryType.dfeDefect)
				{
					result[i] = this.CurrentEntry.EntryNumber;
					i++;
				}
			}

			return result;
		}

		public bool GotoAndReadEntry(ulong aReadIndex, bool suppressLastUsedReferenceCheck = false)
		{
			// The flag is passed through to the reader unchanged.
			bool result = defectFileR.GotoAndReadEntry(aReadIndex, suppressLastUsedReferenceCheck);
			// Images are rebuilt whatever the reader returned, so they reflect whatever entry the
			// reader now holds.
			CurrentEntry.PrepareImages();
			return result;
		}

		//nq_RollMapExplorer_GroupMethods

		//nq_RollMapExplorerEntry_GroupSpecial
		public class rmeCurrentEntry: IDisposable
		{
			private bool disposed;
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			protected virtual void Dispose(bool disposing)
			{
				if (this.disposed == false)
				{
					// Only an explicit `Dispose` frees the buffers and bitmaps. The finalizer path
					// just sets the flag.
					if (disposing && Memory !=null)
					{
						Memory.Dispose();
					}
					this.disposed = true;
				}
			}

			~rmeCurrentEntry()
			{
			    this.Dispose(false);
			}
			/// <summary>
			/// Gives five native buffers, each 3200 wide and 6500+102 = 6602 rows tall, shared by
			/// the entry and blob images.
			/// </summary>
			private readonly GDMemory Memory = new GDMemory(3200, 6500);

			private nqRollMapExplorer rollMapExplorer;

			/// <summary>
			/// Blocks creating an entry view without an explorer to read from.
			/// </summary>
			private rmeCurrentEntry() {}
			protected internal rmeCurrentEntry(nqRollMapExplorer aRollMapExplorer)
			{
				this.rollMapExplorer = aRollMapExplorer;
				// The lane and blob views are made once and keep a reference back to this entry,
				// so they always follow the reader's current entry.
				this.CurrentLane     = new rmeCurrentLane(this);
				this.CurrentBlob     = new rmeCurrentBlob(this);
			}

			protected internal void PrepareImages()
			{
			    // A reference entry fills only the reference buffer and bitmap. The other three
			    // bitmaps keep whatever an earlier defect entry left, or null if none was read
			    // yet.
			    if (IsReference)
			    {
			        this.AsReferenceImageToBuffer(this.Memory.mRollMapDefectReferenceBuffer);
                    Memory.mDefectBitmapReference = Memory.mRollMapDefectReferenceBuffer.ToBitmap();

                    return;
                }
			    // Each buffer is filled from the reader before any bitmap is built from it.
			    this.AsReferenceImageToBuffer(this.Memory.mRollMapDefectReferenceBuffer);
			    this.AsReferenceWithMaskImageToBuffer(this.Memory.mRollMapDefectReferenceWithMaskBuffer);
			    this.AsDefectImageToBuffer(this.Memory.mRollMapDefectImageBuffer);
			    this.AsDefectMaskToBgraBuffer(this.Memory.mRollMapDefectMaskBuffer);

			    Memory.mDefectBitmapReference = Memory.mRollMapDefectReferenceBuffer.ToBitmap();
			    Memory.mDefectBitmapReferenceWithMask = Memory.mRollMapDefectReferenceWithMaskBuffer.ToBitmap();
			    Memory.mDefectBitmapImage = Memory.mRollMapDefectImageBuffer.ToBitmap();
                Memory.mDefectBitmapMask = Memory.mRollMapDefectMaskBuffer.ToBitmap();
			}

            //Attributes
			public ulong     EntryNumber              { get { return rollMapExplorer.defectFileR.CurrentEntry.CurrentEntryNumber; } }
			public ulong     ProcessedLine            { get { return rollMapExplorer.defectFileR.CurrentEntry.CurrentProcessedLine; } }
			public ulong     RepeatNumber             { get { return rollMapExplorer.defectFileR.CurrentEntry.CurrentRepeatNumber; } }
			public ulong     CustomRepeatAttributes   { get { return rollMapExplorer.defectFileR.CurrentEntry.CustomRepeatAttributes; } }
			public ulong     EntrySize                { get { return rollMapExplorer.defectFileR.CurrentEntry.CurrentEntrySize; } }
			public bool      IsReference              { get { return rollMapExplorer.defectFileR.CurrentEntry.IsReference; } }
			/// <summary>
			/// Maps `dfeDefect` to `Defect` and every other type to `Reference`, the opposite
			/// default to `GetEntries`.
			/// </summary>
			public EntryType Type                     { get { return rollMapExplorer.defectFileR.CurrentEntry.Type == nqDefectFileEntryType.dfeDefect ? EntryType.Defect : EntryType.Reference; } }
			public uint      SizeOfStoredBlobsOrReferenceData { get { return rollMapExplorer.defectFileR.CurrentEntry.SizeOfStoredBlobsOrReferenceData; } }
			public uint      TotalNumberOfBlobs       { get { return rollMapExplorer.defectFileR.CurrentEntry.TotalNumberOfBlobs; } }
			public uint      NumberOfStoredBlobs      { get { return rollMapExplorer.defectFileR.CurrentEntry.NumberOfStoredBlobs; } }
			public uint      ReferenceColumnsInUse    { get { return rollMapExplorer.defectFileR.CurrentEntry.ReferenceColumnsInUse; } }
			public uint      ReferenceRowsInUse       { get { return rollMapExplorer.defectFileR.CurrentEntry.ReferenceRowsInUse; } }
			public uint      ReferenceWidth           { get { return rollMapExplorer.defectFileR.CurrentEntry.ReferenceWidth; } }
			public uint      ReferenceHeight          { get { return rollMapExplorer.defectFileR.CurrentEntry.ReferenceHeight; } }
			public int       RegX                     { get { return rollMapExplorer.defectFileR.CurrentEntry.RegX; } }
			public int       RegY                     { get { return rollMapExplorer.defectFileR.CurrentEntry.RegY; } }
			public double    RegQuality               { get { return rollMapExplorer.defectFileR.CurrentEntry.RegQuality; } }
			public uint      NumberOfDefectiveLanes   { get { return rollMapExplorer.defectFileR.CurrentEntry.NumberOfDefectiveLanes; } }
			/// <summary>
			/// These bitmaps hold what the last `PrepareImages` built. They stay null until the
			/// first `GotoAndReadEntry`, because `GDMemory` does not create bitmaps.
			/// </summary>
			public Bitmap DefectBitmapReference               { get { return this.Memory.mDefectBitmapReference; } }
			public Bitmap DefectBitmapReferenceWithMask       { get { return this.Memory.mDefectBitmapReferenceWithMask; } }
			public Bitmap DefectBitmapImage                   { get { return this.Memory.mDefectBitmapImage; } }
			public Bitmap DefectBitmapMask                    { get { return this.Memory.mDefectBitmapMask; } }

			/// <summary>
			/// Fixed view objects. Their values follow whichever lane or blob is selected on the
			/// reader.
			/// </summary>
			public readonly rmeCurrentLane CurrentLane;
			public readonly rmeCurrentBlob CurrentBlob;

			//nq_RollMapExplorerEntry_GroupMethods
			protected nqDefectFile.EntryData.Lane baseCurrentLane { get { return rollMapExplorer.defectFileR.CurrentEntry.CurrentLane;} }
			/// <summary>
			/// Together with `baseCurrentLane`, this gives the nested views access to the reader's
			/// lane and blob cursors.
			/// </summary>
			protected nqDefectFile.EntryData.Blob baseCurrentBlob { get { return rollMapExplorer.defectFileR.CurrentEntry.CurrentBlob;} }

			public int[] GetDefectiveLanes()
			{
				// The count is read once, so the loop bound does not change while lanes are
				// selected.
				uint          numberOfDefectiveLanes         = this.NumberOfDefectiveLanes;
				int[]         result                         = new int[numberOfDefectiveLanes];
				nqDefectFile.EntryData currentDefectEntry = this.rollMapExplorer.defectFileR.CurrentEntry;
				for (uint i=0; i<numberOfDefectiveLanes; i++)
				{
					// Moves the reader's lane cursor, so the last defective lane stays selected
					// afterwards. With 3 lanes, indexes 0, 1 and 2 are selected in turn and lane 2
					// remains selected. With 0 lanes the result is empty and the selection is
					// unchanged.
					currentDefectEntry.CurrentLane.SelectIndexedPosition(i);
					result[i] = currentDefectEntry.CurrentLane.RealLaneNumber;
				}

				return result;
			}

			public void SelectLane(uint aLaneIndex)
			{
				// Only moves the cursor and builds no image. `CurrentLane` reads the newly
				// selected lane.
				rollMapExplorer.defectFileR.CurrentEntry.CurrentLane.SelectIndexedPosition(aLaneIndex);
			}
			public void SelectBlob(uint aBlobIndex)
			{
				// Reads the blob header before rebuilding the live defect bitmap from it. This
				// needs an entry already read with `GotoAndReadEntry`.
				rollMapExplorer.defectFileR.CurrentEntry.GotoAndReadBlobHeader(aBlobIndex);
				this.CurrentBlob.PrepareImages();
			}

			//Image prepare methods
			private void AsReferenceImageToBuffer(Native.ExclusiveNativeBuffer aBuffer)
			{
			    // This and the three methods below forward to the reader's current entry, which
			    // writes into the given buffer.
			    rollMapExplorer.defectFileR.CurrentEntry.AsReferenceImageToBuffer(aBuffer);
			}
			private void AsReferenceWithMaskImageToBuffer(Native.ExclusiveNativeBuffer aBuffer)
			{
			    rollMapExplorer.defectFileR.CurrentEntry.AsReferenceWithMaskImageToBuffer(aBuffer);
	        }
			private void AsDefectImageToBuffer(Native.ExclusiveNativeBuffer aBuffer)
			{
			    rollMapExplorer.defectFileR.CurrentEntry.AsDefectImageToBuffer(aBuffer);
	        }
			private void AsDefectMaskToBgraBuffer(Native.ExclusiveNativeBuffer aBuffer)
			{
			    rollMapExplorer.defectFileR.CurrentEntry.AsDefectMaskToBgraBuffer(aBuffer);
	        }
			//nq_RollMapExplorerEntry_GroupMethods

			//nq_RollMapExplorerLane_GroupSpecial
			public class rmeCurrentLane
			{
				/// <summary>
				/// The owning entry view, which gives access to the reader's lane cursor.
				/// </summary>
				private rmeCurrentEntry currentEntry;

				private rmeCurrentLane() {}
				protected internal rmeCurrentLane(rmeCurrentEntry aCurrentEntry)
				{
					this.currentEntry = aCurrentEntry;
				}

				//Attributes
				public int     RealLaneNumber            { get { return currentEntry.baseCurrentLane.RealLaneNumber; } }
				/// <summary>
				/// Values come from the lane last picked by `SelectLane` or left selected by
				/// `GetDefectiveLanes`.
				/// </summary>
				public uint    NumberOfDefectivePixels   { get { return currentEntry.baseCurrentLane.NumberOfDefectivePixels; } }
				public uint    ErrorDensityPercentMillions { get { return currentEntry.baseCurrentLane.ErrorDensityPercentMillions; } }
				public uint    NumberOfDetectedBlobs     { get { return currentEntry.baseCurrentLane.NumberOfDetectedBlobs; } }
				public uint    NumberOfStoredBlobs       { get { return currentEntry.baseCurrentLane.NumberOfStoredBlobs; } }
				public uint    Attributes                { get { return currentEntry.baseCurrentLane.Attributes; } }
			}
			//nq_RollMapExplorerLane_GroupSpecial


			//nq_RollMapExplorerBlob_GroupSpecial
			public class rmeCurrentBlob
			{
				/// <summary>
				/// The owning entry view, which gives access to the reader's blob cursor and the
				/// shared memory.
				/// </summary>
				private rmeCurrentEntry currentEntry;

				private rmeCurrentBlob() {}
				protected internal rmeCurrentBlob(rmeCurrentEntry aCurrentEntry)
				{
					this.currentEntry = aCurrentEntry;
				}

				//Attributes
				public ushort Left                 { get { return currentEntry.baseCurrentBlob.Left; } }
				/// <summary>
				/// Values come from the blob whose header `SelectBlob` last read.
				/// </summary>
				public ushort Top                  { get { return currentEntry.baseCurrentBlob.Top; } }
				public ushort Right                { get { return currentEntry.baseCurrentBlob.Right; } }
				public ushort Bottom               { get { return currentEntry.baseCurrentBlob.Bottom; } }
				public int    Width                { get { return currentEntry.baseCurrentBlob.Width; } }
				public int    Height               { get { return currentEntry.baseCurrentBlob.Height; } }
				public int    NumberOfDefectPixels { get { return currentEntry.baseCurrentBlob.NumberOfDefectPixels; } }
				public int    NumberOfLivePixels   { get { return currentEntry.baseCurrentBlob.NumberOfLivePixels; } }
				public int    NumberOfRleBlocks    { get { return currentEntry.baseCurrentBlob.NumberOfRleBlocks; } }
				/// <summary>
				/// Raw pointer from the reader. Along with `Width`, `Height` and
				/// `NumberOfRleBlocks`, it feeds `ReconstructBgrDefectStream`.
				/// </summary>
				public IntPtr VisualDataStream     { get { return currentEntry.baseCurrentBlob.VisualDataStream; } }
				public int    VisualDataLength     { get { return currentEntry.baseCurrentBlob.VisualDataLength; } }
				/// <summary>
				/// Null until the first `SelectBlob` builds it.
				/// </summary>
				public Bitmap LiveDefectBitmap     { get { return currentEntry.Memory.mLiveDefectBitmap; } }

				//Image methods
				private void ReconstructBgrDefectStream(Native.ExclusiveNativeBuffer buffer)
				{
					nqDefectFile.EntryData.Blob blob = currentEntry.baseCurrentBlob;

					// Decodes the blob's RLE stream into the buffer at offset 0,0, using the
					// blob's size and block count plus the entry's registration offsets `RegX` and
					// `RegY`.
					buffer.ReconstructBgrDefectStream(blob.VisualDataStream, 0, 0, blob.Width, blob.Height, blob.NumberOfRleBlocks, currentEntry.RegX, currentEntry.RegY);
				}

				protected internal void PrepareImages()
				{
					Native.ExclusiveNativeBuffer liveDefect = currentEntry.Memory.mLiveDefect;
					// Clearing first stops pixels from a previous, larger blob showing in the new
					// image.
					liveDefect.Clear();
					ReconstructBgrDefectStream(liveDefect);
					// The in-use area is set to the blob's size after decoding and before
					// `ToBitmap`.
					liveDefect.ColumnsInUse = Width;
					liveDefect.RowsInUse    = Height;
					currentEntry.Memory.mLiveDefectBitmap = currentEntry.Memory.mLiveDefect.ToBitmap();
				}
			}
			//nq_RollMapExplorerBlob_GroupSpecial
		}
		//nq_RollMapExplorerEntry_GroupSpecial
	}

	public partial class nqRollMapExplorer
	{
		//nq_RollMapExplorerMemory_GroupSpecial
		protected internal class GDMemory: IDisposable
		{
			/// <summary>
			/// All five buffers share the same size, set by `InternalCreateBuffers`.
			/// </summary>
			protected internal Native.ExclusiveNativeBuffer mRollMapDefectReferenceBuffer;
			protected internal Native.ExclusiveNativeBuffer mRollMapDefectReferenceWithMaskBuffer;
			protected internal Native.ExclusiveNativeBuffer mRollMapDefectImageBuffer;
			protected internal Native.ExclusiveNativeBuffer mRollMapDefectMaskBuffer;
			protected internal Native.ExclusiveNativeBuffer mLiveDefect;

			protected internal Bitmap mDefectBitmapReference;

			protected internal Bitmap mDefectBitmapReferenceWithMask;

			protected internal Bitmap mDefectBitmapImage;

			protected internal Bitmap mDefectBitmapMask;

			protected internal Bitmap mDefectPreparedBitmap;

			protected internal Bitmap mDefectResultBitmap;

			protected internal Bitmap mLiveDefectBitmap;

			/// <summary>
			/// Releases buffers and then bitmaps. It runs before every reallocation and on
			/// `Dispose`. On the first call from the constructor all fields are still null.
			/// </summary>
			protected virtual void DestroyBuffers()
			{
				Termination.SafeDispose(ref mRollMapDefectReferenceBuffer);
				Termination.SafeDispose(ref mRollMapDefectReferenceWithMaskBuffer);
				Termination.SafeDispose(ref mRollMapDefectImageBuffer);
				Termination.SafeDispose(ref mRollMapDefectMaskBuffer);
				Termination.SafeDispose(ref mLiveDefect);

	            Termination.SafeDispose(ref mDefectBitmapReference);
	            Termination.SafeDispose(ref mDefectBitmapReferenceWithMask);
	            Termination.SafeDispose(ref mDefectBitmapImage);
	            Termination.SafeDispose(ref mDefectBitmapMask);
	            Termination.SafeDispose(ref mDefectPreparedBitmap);
	            Termination.SafeDispose(ref mDefectResultBitmap);
	            Termination.SafeDispose(ref mLiveDefectBitmap);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// There is no flag here. Only an explicit `Dispose` releases resources, and the
			/// finalizer path does nothing.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					DestroyBuffers();
				}
			}

			~GDMemory()
			{
			    this.Dispose(false);
			}

			public GDMemory(int aWidth, int aHeight)
			{
	            CreateBuffers(aWidth, aHeight);
			}


			/// <summary>
			/// Both start at 0 and only ever grow, so buffers never shrink.
			/// </summary>
			private int currentWidth;
			private int currentHeight;

			protected void CreateBuffers(int aWidth, int aHeight)
			{
				DestroyBuffers();

				// Keeps the larger of the current and requested size. For example, 3200x6500
				// followed by 2000x7000 gives 3200x7000.
				currentWidth    = currentWidth  < aWidth  ? aWidth  : currentWidth;
				currentHeight   = currentHeight < aHeight ? aHeight : currentHeight;

	            InternalCreateBuffers(currentWidth, currentHeight);
			}

	        /// <summary>
	        /// Virtual so a subclass can change how buffers are made. Each buffer is `aWidth` wide
	        /// and `aHeight`+102 rows tall, so 3200x6500 becomes 3200x6602.
	        /// </summary>
	        protected virtual void InternalCreateBuffers(int aWidth, int aHeight)
	        {
	            this.mRollMapDefectReferenceBuffer           = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight+102, false);
	            this.mRollMapDefectReferenceWithMaskBuffer   = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight+102, false);
	            this.mRollMapDefectImageBuffer               = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight+102, false);
	            this.mRollMapDefectMaskBuffer                = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight+102, false);
	            this.mLiveDefect                             = new Native.ExclusiveNativeBuffer(0, aWidth, aHeight+102, false);
	        }
		}
		//nq_RollMapExplorerMemory_GroupSpecial
	}
}
