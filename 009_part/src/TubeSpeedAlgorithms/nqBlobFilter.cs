using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Native;

namespace TubeSpeedAlgorithms
{
    public partial class nqBlobFilter:IDisposable
    {
        /// <summary>
        /// Native filter that holds every blob parameter and result. It is null after disposal, and
        /// every member below passes it to native code unchanged.
        /// </summary>
        protected unsafe BlobsFiltering *filter;

        bool disposed = false;

        protected bool mBlobFilterEnabled;
        protected bool mAreaSubFilterEnabled;

		/// <summary>
		/// Only this path sets disposed. When Dispose(false) frees the filter directly, the flag
		/// stays false, and a later Destroy just finds the filter already null.
		/// </summary>
		void Destroy()
		{
			if (!disposed)
			{
			   FreeFilter();

			   // Object has been disposed of .
			   disposed = true;
			}
		}
			
		unsafe void FreeFilter()
		{
			BlobsFiltering *local_filter;
			 // Copy to a local, delete, then clear the field. A second call sees null and does
			 // nothing, so the native filter is deleted at most once on either dispose path.
			 local_filter = filter;
			if (local_filter != null)
			{
				deleteBlobFilter(local_filter); 
				filter = null;
			}
		}
	
        /// <summary>
        /// Applies the filter to the whole image data. <br />
        /// Does not filter border pixels!
        /// </summary>
        /// <returns>Number of found defect regions (blobs)</returns> 
        public int ApplyInPlace(ExclusiveNativeBuffer src, ExclusiveNativeBuffer featureMap) 
        {
            unsafe { 
                src.Lock();
                if (featureMap != null)
                    featureMap.Lock();
                // Both buffers stay locked while the native filter holds their raw pointers, and
                // they are unlocked in the reverse order they were locked. A null featureMap goes
                // to the native side as a null pointer.
                int result = AliasBlobFilter(filter, src.ColumnsInUse, src.RowsInUse, src.Stride, src.MemoryPtr.ToPointer(), featureMap == null ? null : featureMap.MemoryPtr.ToPointer());
                if (featureMap != null)
                    featureMap.Unlock();
                src.Unlock();
                return result;
                
            }
        }

        public int ApplyInPlace(ExclusiveNativeBuffer src)
        {
            // Same as the two-argument call, without a feature map.
            return ApplyInPlace(src, null);
        }

		/// <summary>
		/// Checks values of filter dimension parameters like
		/// MinBlobWidth, MinBlobWidth, etc.
		/// Following conditions have to apply:
		/// aWidth > MinBlobWidth
		/// aHeight > MinBlobHeight
		/// Furthermore it has to aply:
		/// aWidth * aHeight / 100 * MinAreaDensityInPercent > MinAreaHotPixels
		/// If one of these conditions isn't gratified,
		/// values of the parameters are set to adapt.
		/// </summary>
        public unsafe void CheckDimensions(int aWidth, int aHeight)
        {
            // The native side may overwrite the blob and area parameters to satisfy these
            // conditions, so read them back after this call. Example: for 64 by 64 at 12 percent,
            // 4096 / 100 * 12 is about 490, and MinAreaHotPixels must stay below that.
            AliasCheckDimensions(filter, aWidth, aHeight);
        }

        #region Parameters
        /// <summary>
        /// Read-only. The limit comes from the native filter and cannot be set here.
        /// </summary>
        public unsafe int MaxImageWidth
        {
            get { return AliasReadMaxImageWidth(filter); }
        }

        public unsafe int MaxImageHeight
        {
            get { return AliasReadMaxImageHeight(filter); }
        }

        public unsafe bool CoupledSizeFiltering
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return AliasReadCoupledSizeFiltering(filter); }
            [param: MarshalAs(UnmanagedType.U1)]
            set { AliasWriteCoupledSizeFiltering(filter, value); }
        }

		/// <summary>
		/// Kept only in the managed field. Unlike the other switches, it is never written to the
		/// native filter.
		/// </summary>
		public bool BlobFilterEnabled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return mBlobFilterEnabled; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { mBlobFilterEnabled = value; }
		}
	
        public unsafe int MinBlobWidth
        {
            get{ return AliasReadMinBlobWidth(filter); }
            set{ AliasWriteMinBlobWidth(filter, value); }
        }

        public unsafe int MinBlobHeight
        {
            get { return AliasReadMinBlobHeight(filter); }
            set{ AliasWriteMinBlobHeight(filter, value); }
        }

        public unsafe int MinBlobExclusionWidth
        {
            get{ return AliasReadMinBlobExclusionWidth(filter); }
            set{ AliasWriteMinBlobExclusionWidth(filter, value); }
        }
        
        public unsafe int MinBlobExclusionHeight
        {
            get{ return AliaseReadMinBlobExclusionHeight(filter); }
            set{ AliasWriteMinBlobExclusionHeight(filter, value); }
        }

        public unsafe int MinBlobSplashWidth
        {
            get { return AliasReadMinBlobSplashWidth(filter); }
            set { AliasWriteMinBlobSplashWidth(filter, value); }
        }
        
        public unsafe int MinBlobSplashHeight
        {
            get { return AliasReadMinBlobSplashHeight(filter); }
            set { AliasWriteMinBlobSplashHeight(filter, value); }
        }

        public unsafe int MaxBlobWidth
        {
            get{ return AliasReadMaxBlobWidth(filter); }
            set{ AliasWriteMaxBlobWidth(filter, value); }
        }
        
        public unsafe int MaxBlobHeight
        {
            get { return AliasReadMaxBlobHeight(filter); }
            set{ AliasWriteMaxBlobHeight(filter, value); }
        }

        /// <summary>
        /// This switch lives in the native filter. It does not go through a managed field.
        /// </summary>
        public unsafe bool AreaSubFilterEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return AliasReadAreaSubFilterEnabled(filter); }
            [param: MarshalAs(UnmanagedType.U1)]
            set { AliasWriteAreaSubFilterEnabled(filter, value); }
        }
        
        public unsafe int MinAreaWidth
        {
            get { return AliasReadMinAreaWidth(filter); }
            set{ AliasWriteMinAreaWidth(filter, value); }
        }
        
        public unsafe int MinAreaHeight
        {
            get { return AliasReadMinAreaHeight(filter); }
            set{ AliasWriteMinAreaHeight(filter, value); }
        }
        
        public unsafe int MinAreaHotPixels
        {
            get { return AliasReadMinAreaHotPixels(filter); }
            set{ AliasWriteMinAreaHotPixels(filter, value); }
        }

        public unsafe int MinAreaDensityInPercent
        {
            get { return AliasReadMinAreaDensityInPercent(filter); }
            set { AliasWriteMinAreaDensityInPercent(filter, value); }
        }

        /// <summary>
        /// Maximum number of hot pixels inside a reduced rectangle.
        /// <br/>
        /// Example: Live map with Filter area settings like: ImgWidth = 64, ImgHeight = 64, MaxAreaHotPixels = 30, MaxAreaDensityInPercent = 12. 
        /// The resulting dimensions of the subfilter will be therefore: 64/30 = 2, 64/64*12/100 = 8 (not 12%!). 
        /// So the resulting subfilter width and height are 2 by 8 pixels.
        /// </summary>
        public unsafe int MaxAreaHotPixels
        {
            get { return AliasReadMaxAreaHotPixels(filter); }
            set{ AliasWriteMaxAreaHotPixels(filter, value); }
        }
        	    
	    public unsafe int MaxAreaDensityInPercent
 	    {
            get { return AliasReadMaxAreaDensityInPercent(filter); }
            set{ AliasWriteMaxAreaDensityInPercent(filter, value); }
        }
       
        #endregion Parameters

        /// <summary>
        /// Returns blobCount 
        /// </summary>
        /// <returns>0 if blobs not in use!</returns>
        public unsafe int GetBlobCount()
        {
            return AliasGetBlobCount(filter);
        }
        /// <summary>
        /// Don't care about coupled size filtering!
        /// </summary>
        /// <returns>
        /// false if given blobNumber is greater than filtered blob count
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool GetBlobsBounds(int blobNumber,
										int*blobLeft, 
										int *blobTop, 
										int *blobRight, 
										int *blobBottom)
        {
            // The four pointers must point to writable ints. Their values mean something only when
            // the call returns true.
            return AliasGetBlobsBounds(filter,
                                 blobNumber,
                                 blobLeft,
                                 blobTop,
                                 blobRight,
                                 blobBottom);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool GetBlobsDimension(int blobNumber,
										int*blobWidth, 
										int *blobHeight)
        {
            // The two pointers must point to writable ints. Like the bounds call, their values
            // mean something only when the call returns true.
            return AliasGetBlobsDimension(filter,
                                 blobNumber,
                                 blobWidth,
                                 blobHeight);
        }

        ///<summary>
        ///Writes a part of srcLive to binary file stream!
        ///Internal checks might lead to different ROI values.
        ///<returns>
        ///Returns the number of bytes written to the binary file stream.
        ///Throws an exception if no bytes were written.
        ///</returns>
        ///</summary>

        public unsafe int WriteSingleDefectToFileStream(IntPtr fileStream,
                                                    ExclusiveNativeBuffer srcLive,
                                                    UInt16 defectFlags,
                                                    int blobNumber,
                                                    [Optional, In, DefaultValue(0)] Int32 maxLivePixelsToStore,
                                                    [Optional, In, DefaultValue(0)] ExclusiveNativeBuffer featureMap)
        {
            srcLive.Lock();
            if (featureMap != null)
                featureMap.Lock();
            // The handle is narrowed with IntPtr.ToInt32, which throws OverflowException in a
            // 64-bit process when the value does not fit in 32 bits. So the file stream handle has
            // to fit in an int.
            int result = AliasWriteSingleBlobToFileStream(filter,
                                                fileStream.ToInt32(),
                                                srcLive.MemoryPtr.ToPointer(),
                                                srcLive.Stride,
                                                defectFlags,
                                                blobNumber,
                                                maxLivePixelsToStore,
                                                featureMap == null ? null : featureMap.MemoryPtr.ToPointer());
            if (featureMap != null)
                featureMap.Unlock();
            srcLive.Unlock();
            // The check comes after both buffers are unlocked, so a zero or negative byte count
            // throws without leaving either buffer locked.
            if (result <= 0)
                throw new System.Exception(string.Format("Blob with number {0} has no written bytes!", blobNumber));
            return result;
        }

        public unsafe int WriteSingleDefectToMemoryStreamFromExclBuffer(IntPtr memoryStream,
                                                    ExclusiveNativeBuffer srcLive,
                                                    UInt16 defectFlags,
                                                    int blobNumber,
                                                    [Optional, In, DefaultValue(0)] Int32 maxLivePixelsToStore,
                                                    [Optional, In, DefaultValue(0)] ExclusiveNativeBuffer featureMap)
        {
            srcLive.Lock();
            if (featureMap != null)
                featureMap.Lock();
            // The memory stream is handed over as a bare address, so the native writer works
            // directly on the memory behind it.
            int result = AliasWriteSingleBlobToMemoryStreamFromExclBuffer(filter,
                                                memoryStream.ToPointer(),
                                                srcLive.MemoryPtr.ToPointer(),
                                                srcLive.Stride,
                                                defectFlags,
                                                blobNumber,
                                                maxLivePixelsToStore,
                                                featureMap == null ? null : featureMap.MemoryPtr.ToPointer());
            if (featureMap != null)
                featureMap.Unlock();
            srcLive.Unlock();
            // Same rule as the file variant: zero or fewer written bytes throws, and only after
            // both buffers are unlocked.
            if (result <= 0)
                throw new System.Exception(string.Format("Blob with number {0} has no written bytes!", blobNumber));
            return result;
        }
    
		#region IDisposable Members
			
			/// <summary>
			/// Implement this method to explicitly release unmanaged resources. 
			/// </summary>
            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				   // Both branches release the native filter. Only the disposing branch also
				   // records the object as disposed.
				   if (disposing)
				   {
					   // If disposing equals true, dispose all managed 
					   // and unmanaged resources.
					   Destroy();
				   }
				   else
				   {
					   // Release unmanaged resources. 
					   FreeFilter();
				   }
			}
			
			/// <summary>
			/// Dispose()
			/// </summary>
			public void Dispose() 
		    {
                // Call dispose() directly informing it that the object is not
                // going to be finalized by the garbage collector
                Dispose(true);

                 // Take yourself off the Finalization queue 
                 // to prevent finalization code for this object
                 // from executing a second time.
                GC.SuppressFinalize(this);  		    
		    }
        #endregion
    }
}
