// Stand-in for the Windows kernel's file API (kernel32.dll: CreateFile, ReadFile, WriteFile, SetFilePointerEx,
// OpenFile, GetFileSizeEx, CloseHandle), which Mono on Linux does not have. It does the real file work with
// .NET FileStreams; the int handles the callers pass are the numbers of the streams' handles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TubeInterop
{
    public static class Kernel32
    {
        [Flags]
        public enum EFileAccess : uint { GenericRead = 0x80000000, GenericWrite = 0x40000000 }

        [Flags]
        public enum EFileShare : uint { None = 0, Read = 1, Write = 2 }

        public enum ECreationDisposition : uint { CreateAlways = 2, OpenExisting = 3 }

        [Flags]
        public enum EFileAttributes : uint { Normal = 0x80 }

        /// <summary>
        /// Windows also has FILE_END (2); Seek here treats any value other than Begin as Current.
        /// </summary>
        public enum MoveMethod : uint { Begin = 0, Current = 1 }

        public enum OpenFileStyle : uint { Read = 0 }

        [StructLayout(LayoutKind.Sequential)]
        public struct OFSTRUCT
        {
            public byte cBytes;
            public string szPathName;
        }

        static readonly Dictionary<int, FileStream> sStreams = new Dictionary<int, FileStream>();

        static int Register(FileStream aStream)
        {
            GC.SuppressFinalize(aStream); // the handle is closed through its SafeFileHandle or CloseHandle
            int handle = aStream.SafeFileHandle.DangerousGetHandle().ToInt32();
            lock (sStreams)
            {
                sStreams[handle] = aStream;
            }
            return handle;
        }

        static FileStream Stream(int hFile)
        {
            lock (sStreams)
            {
                FileStream stream;
                return sStreams.TryGetValue(hFile, out stream) && !stream.SafeFileHandle.IsClosed ? stream : null;
            }
        }

        static FileStream Stream(SafeFileHandle hFile)
        {
            FileStream stream = Stream(hFile.DangerousGetHandle().ToInt32());
            if (stream == null || stream.SafeFileHandle != hFile)
            {
                stream = new FileStream(hFile, FileAccess.Read);
                Register(stream);
            }
            return stream;
        }

        /// <summary>
        /// dwShareMode, the security attributes, the flags and the template handle are ignored
        /// here, while Windows CreateFile applies them.
        /// </summary>
        public static SafeFileHandle CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode, IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            FileAccess access = (dwDesiredAccess & EFileAccess.GenericWrite) == 0 ? FileAccess.Read
                : (dwDesiredAccess & EFileAccess.GenericRead) == 0 ? FileAccess.Write : FileAccess.ReadWrite;
            FileMode mode = dwCreationDisposition == ECreationDisposition.CreateAlways ? FileMode.Create : FileMode.Open;
            try
            {
                // Callers close by disposing the handle, which under Mono leaves the stream's share lock behind: share freely.
                FileStream stream = new FileStream(lpFileName, mode, access, FileShare.ReadWrite);
                Register(stream);
                return stream.SafeFileHandle;
            }
            catch (IOException)
            {
                return new SafeFileHandle(new IntPtr(-1), false);
            }
            catch (UnauthorizedAccessException)
            {
                return new SafeFileHandle(new IntPtr(-1), false);
            }
        }

        public static int OpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, OpenFileStyle uStyle)
        {
            lpReOpenBuff = new OFSTRUCT { cBytes = 136, szPathName = lpFileName };
            try
            {
                // Only an IOException gives -1 here; an access-denied error throws
                // UnauthorizedAccessException, whereas Windows OpenFile returns HFILE_ERROR (-1).
                return Register(new FileStream(lpFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
            catch (IOException)
            {
                return -1;
            }
        }

        public static bool GetFileSizeEx(int hFile, out long lpFileSize)
        {
            FileStream stream = Stream(hFile);
            lpFileSize = stream == null ? 0 : stream.Length;
            return stream != null;
        }

        public static bool ReadFile(int hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            return Read(Stream(hFile), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead);
        }

        public static bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            return Read(Stream(hFile), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead);
        }

        static bool Read(FileStream aStream, IntPtr aBuffer, uint aCount, out uint aRead)
        {
            aRead = 0;
            if (aStream == null)
            {
                return false;
            }
            byte[] chunk = new byte[Math.Min(aCount, 1u << 20)];
            while (aRead < aCount)
            {
                int n = aStream.Read(chunk, 0, (int)Math.Min(aCount - aRead, (uint)chunk.Length));
                if (n == 0)
                {
                    break;
                }
                Marshal.Copy(chunk, 0, aBuffer + (int)aRead, n);
                aRead += (uint)n;
            }
            return true;
        }

        public static bool WriteFile(int hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped)
        {
            lpNumberOfBytesWritten = 0;
            FileStream stream = Stream(hFile);
            if (stream == null)
            {
                return false;
            }
            byte[] chunk = new byte[Math.Min(nNumberOfBytesToWrite, 1u << 20)];
            while (lpNumberOfBytesWritten < nNumberOfBytesToWrite)
            {
                int n = (int)Math.Min(nNumberOfBytesToWrite - lpNumberOfBytesWritten, (uint)chunk.Length);
                Marshal.Copy(lpBuffer + (int)lpNumberOfBytesWritten, chunk, 0, n);
                stream.Write(chunk, 0, n);
                lpNumberOfBytesWritten += (uint)n;
            }
            stream.Flush();
            return true;
        }

        public static bool SetFilePointerEx(int hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod)
        {
            return Seek(Stream(hFile), liDistanceToMove, out lpNewFilePointer, dwMoveMethod);
        }

        public static bool SetFilePointerEx(int hFile, ulong liDistanceToMove, out ulong lpNewFilePointer, MoveMethod dwMoveMethod)
        {
            long position;
            bool result = Seek(Stream(hFile), (long)liDistanceToMove, out position, dwMoveMethod);
            lpNewFilePointer = (ulong)position;
            return result;
        }

        public static bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod)
        {
            return Seek(Stream(hFile), liDistanceToMove, out lpNewFilePointer, dwMoveMethod);
        }

        static bool Seek(FileStream aStream, long aDistance, out long aNewPosition, MoveMethod aMethod)
        {
            aNewPosition = 0;
            if (aStream == null || (aMethod == MoveMethod.Begin ? aDistance : aStream.Position + aDistance) < 0)
            {
                return false;
            }
            aNewPosition = aStream.Seek(aDistance, aMethod == MoveMethod.Begin ? SeekOrigin.Begin : SeekOrigin.Current);
            return true;
        }

        /// <summary>
        /// Closes only files opened through this class and returns false for any other handle,
        /// while Windows CloseHandle closes any kernel object handle.
        /// </summary>
        public static bool CloseHandle(IntPtr hObject)
        {
            FileStream stream;
            lock (sStreams)
            {
                if (!sStreams.TryGetValue(hObject.ToInt32(), out stream))
                {
                    return false;
                }
                sStreams.Remove(hObject.ToInt32());
            }
            stream.Dispose();
            return true;
        }
    }
}
