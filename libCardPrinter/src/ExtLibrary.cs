/*
 * Loads a native Windows DLL at run time and exposes its exports to derived classes as typed
 * delegates. The module handle lives in the SafeHandle base, so releasing or finalizing the object
 * frees the module through ReleaseHandle. A derived class must call LoadLibrary first. GetFunc
 * then resolves each export through GetFunctionPointer and caches the delegate by entry point
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace libCardPrinter {
    internal abstract class ExtLibrary : SafeHandle {
        #region Native functions
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Ansi)]
        private static extern nint LoadLibraryE(
            [MarshalAs(UnmanagedType.LPStr)] string lpLibFileName,
            nint hFile,
            uint dwFlags
        );

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern nint GetProcAddressE(nint hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", CharSet = CharSet.Ansi)]
        private static extern bool FreeLibraryE(nint hModule);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName([In] nint hModule, [Out] StringBuilder lpFilename, [In, MarshalAs(UnmanagedType.U4)] int nSize);
        #endregion Native functions

        #region LoadLibraryEx flags
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
        #endregion LoadLibraryEx flags

        /// <summary>
        /// Cache keyed by export name. A second request for the same name returns the stored
        /// delegate, so asking for it again with another delegate type fails the cast.
        /// </summary>
        private readonly Dictionary<string, Delegate> _functions = [];

        public string LibVersion { get; private set; } = "?";
        public string LibPath { get; private set; } = "?";

        /// <summary>
        /// Starts with a zero handle, which IsInvalid treats as nothing loaded, and owns the handle
        /// so that a release frees it.
        /// </summary>
        protected ExtLibrary() : base(IntPtr.Zero, true) {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;
        public FileVersionInfo LibInfo { get; private set; } = null!;

        protected override bool ReleaseHandle() {
            LibPath = "?";
            LibVersion = "?";
            // Nothing loaded counts as a successful release; otherwise success is whatever
            // FreeLibrary reports.
            return handle == IntPtr.Zero || FreeLibraryE(handle);
        }

        protected void LoadLibrary(string dllPath) {
            // A fully qualified path gets LOAD_WITH_ALTERED_SEARCH_PATH, so the DLL's dependencies
            // are searched from its own folder; any other name uses the default search order.
            handle = LoadLibraryE(dllPath, IntPtr.Zero, Path.IsPathFullyQualified(dllPath) ? LOAD_WITH_ALTERED_SEARCH_PATH : 0);
            if (handle == IntPtr.Zero) {
                throw new DllNotFoundException($"The DLL '{dllPath}' could not be loaded.");
            }
            var builder = new StringBuilder(255);
            _ = GetModuleFileName(handle, builder, builder.Capacity);
            LibPath = builder.ToString();
            LibInfo = FileVersionInfo.GetVersionInfo(LibPath);
            LibVersion = LibInfo.FileVersion?.Replace(", ", ".") ?? "?";
        }

        protected T GetFunc<T>(string entryPoint) where T : Delegate {
            if (_functions.TryGetValue(entryPoint, out var f)) {
                return (T)f;
            }
            var func = Marshal.GetDelegateForFunctionPointer(GetFunctionPointer(entryPoint), typeof(T));
            _functions.Add(entryPoint, func);
            return (T)func;
        }

        /// <summary>
        /// These checks run before GetProcAddress, so an unloaded library or a blank name fails
        /// with a clear message instead of yielding a zero pointer.
        /// </summary>
        private nint GetFunctionPointer(string entryPoint) {
            if (IsInvalid)
                throw new InvalidOperationException("No external library loaded.");
            if (string.IsNullOrWhiteSpace(entryPoint))
                throw new InvalidOperationException("No entry point supplied.");
            var ptr = GetProcAddressE(handle, entryPoint);
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException($"The entry point '{entryPoint}' could not be found.");
            return ptr;
        }

        /// <summary>
        /// Releases through SafeHandle, which frees the module once and marks it released, so the
        /// SafeHandle finalizer that runs next does not free it again.
        /// </summary>
        ~ExtLibrary() {
            Dispose(false);
        }
    }
}
