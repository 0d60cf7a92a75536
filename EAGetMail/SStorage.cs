/*
 * Declares the ole32 structured-storage functions and COM interfaces used to read and build .msg
 * compound files. An in-memory document starts from CreateILockBytesOnHGlobal.
 * StgCreateDocfileOnILockBytes or StgOpenStorageOnILockBytes then wraps that ILockBytes in an
 * IStorage, while StgOpenStorage opens one from a file path. The native functions return HRESULTs
 * as int; the interface methods without PreserveSig throw on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace EAGetMail
{
    /// <summary>
    /// ole32 structured storage interop for Outlook .msg files; Windows only.
    /// </summary>
    internal static class SStorage
    {
        /// <summary>
        /// Access and share flags are OR-ed together. READ is zero, so it adds nothing to a mask,
        /// and read-only access is what remains when no access flag is set.
        /// </summary>
        [Flags]
        public enum STGM : uint
        {
            READ = 0x0,
            READWRITE = 0x2,
            SHARE_EXCLUSIVE = 0x10,
            SHARE_DENY_WRITE = 0x20,
            CREATE = 0x1000
        }

        /// <summary>
        /// A ComImport interface is bound by vtable slot, so its methods must keep the native
        /// declaration order; reordering or removing one sends calls to the wrong function.
        /// </summary>
        [ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IStorage
        {
            /// <summary>
            /// Without PreserveSig, a failing HRESULT is raised as an exception and the native out
            /// pointer becomes the return value, so these methods return the stream or storage
            /// itself.
            /// </summary>
            IStream CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name, STGM mode, uint reserved1, uint reserved2);
            IStream OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr reserved1, STGM mode, uint reserved2);
            IStorage CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string name, STGM mode, uint reserved1, uint reserved2);
            IStorage OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr priority, STGM mode, IntPtr exclude, uint reserved);
            void CopyTo(uint excludeCount, [MarshalAs(UnmanagedType.LPArray)] Guid[] excludeIids, IntPtr exclude, IStorage destination);
            void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string name, IStorage destination, [MarshalAs(UnmanagedType.LPWStr)] string newName, uint flags);
            void Commit(uint commitFlags);
            void Revert();
            void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IEnumSTATSTG enumerator);
            void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string name);
            void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string oldName, [MarshalAs(UnmanagedType.LPWStr)] string newName);
            void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr created, IntPtr accessed, IntPtr modified);
            void SetClass(ref Guid clsid);
            void SetStateBits(uint stateBits, uint mask);
            void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, uint statFlag);
        }

        [ComImport, Guid("0000000A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface ILockBytes
        {
            /// <summary>
            /// The count of bytes read or written comes back in the single element of a one-element
            /// array.
            /// </summary>
            void ReadAt(ulong offset, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] uint[] read);
            void WriteAt(ulong offset, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] uint[] written);
            void Flush();
            void SetSize(ulong size);
            void LockRegion(ulong offset, ulong count, int lockType);
            void UnlockRegion(ulong offset, ulong count, int lockType);
            void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int statFlag);
        }

        [ComImport, Guid("0000000D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IEnumSTATSTG
        {
            /// <summary>
            /// Next keeps its HRESULT. It returns S_FALSE rather than throwing when fewer than
            /// count elements were fetched, so callers must check fetched as well as the result.
            /// </summary>
            [PreserveSig]
            int Next(uint count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] System.Runtime.InteropServices.ComTypes.STATSTG[] elements, out uint fetched);
            [PreserveSig]
            int Skip(uint count);
            void Reset();
            IEnumSTATSTG Clone();
        }

        /// <summary>
        /// With a zero global handle, ole32 allocates the memory itself; deleteOnRelease true frees
        /// it when the ILockBytes is released.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CreateILockBytesOnHGlobal(IntPtr global, bool deleteOnRelease, out ILockBytes lockBytes);

        [DllImport("ole32.dll")]
        public static extern int StgCreateDocfileOnILockBytes(ILockBytes lockBytes, STGM mode, uint reserved, out IStorage storage);

        [DllImport("ole32.dll")]
        public static extern int StgIsStorageILockBytes(ILockBytes lockBytes);

        [DllImport("ole32.dll")]
        public static extern int StgOpenStorageOnILockBytes(ILockBytes lockBytes, IStorage priority, STGM mode, IntPtr exclude, uint reserved, out IStorage storage);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern int StgOpenStorage(string name, IStorage priority, STGM mode, IntPtr exclude, uint reserved, out IStorage storage);
    }
}
