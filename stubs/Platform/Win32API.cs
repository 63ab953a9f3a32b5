// Stand-in for kernel32's CreateFile on an NTFS alternate data stream: the stream name
// ("file:stream:$DATA") is opened as a plain file of that name.
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Ralvirix.Telnezo.Common.DLNA.Platform
{
    /// <summary>
    /// File access rights, with the Win32 values.
    /// </summary>
    [Flags]
    public enum DesiredAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000
    }

    /// <summary>
    /// Sharing mode, with the Win32 values.
    /// </summary>
    [Flags]
    public enum ShareMode : uint
    {
        FileShareRead = 1,
        FileShareWrite = 2,
        FileShareDelete = 4
    }

    /// <summary>
    /// What to do when the file exists or not, with the Win32 values.
    /// </summary>
    public enum CreationDisposition : uint
    {
        CreateNew = 1,
        CreateAlways = 2,
        OpenExisting = 3,
        OpenAlways = 4,
        TruncateExisting = 5
    }

    /// <summary>
    /// File attributes, with the Win32 values.
    /// </summary>
    [Flags]
    public enum FileAttributeFlags : uint
    {
        Normal = 0x80
    }

    /// <summary>
    /// Win32 file functions.
    /// </summary>
    public static class Win32API
    {
        /// <summary>
        /// Opens or creates a file; where CreateFile would fail, returns an invalid handle
        /// instead of throwing. Security attributes, attribute flags and template are ignored.
        /// </summary>
        public static SafeFileHandle CreateFile(string fileName, DesiredAccess desiredAccess, ShareMode shareMode,
            IntPtr securityAttributes, CreationDisposition creationDisposition, FileAttributeFlags flagsAndAttributes,
            IntPtr templateFile)
        {
            var access = (FileAccess)0;
            if ((desiredAccess & DesiredAccess.GenericRead) != 0)
            {
                access |= FileAccess.Read;
            }
            if ((desiredAccess & DesiredAccess.GenericWrite) != 0)
            {
                access |= FileAccess.Write;
            }

            FileMode mode;
            switch (creationDisposition)
            {
                case CreationDisposition.CreateNew: mode = FileMode.CreateNew; break;
                case CreationDisposition.CreateAlways: mode = FileMode.Create; break;
                case CreationDisposition.OpenExisting: mode = FileMode.Open; break;
                case CreationDisposition.OpenAlways: mode = FileMode.OpenOrCreate; break;
                default: mode = FileMode.Truncate; break;
            }

            try
            {
                // Mono's FileStream closes the file itself and gives out a handle that does not
                // own it, so the stream is never finalized and the caller gets an owning handle
                // that closes the file when disposed.
                var stream = new FileStream(fileName, mode, access, (FileShare)shareMode);
                GC.SuppressFinalize(stream);
                return new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
            }
            catch (IOException)
            {
                return new SafeFileHandle(new IntPtr(-1), true);
            }
            catch (UnauthorizedAccessException)
            {
                return new SafeFileHandle(new IntPtr(-1), true);
            }
        }
    }
}
