/*
 * Binds the functions of the native iowkit.dll at run time instead of through static imports.
 * ReloadDLL loads the library, looking first beside this assembly and then on the normal search
 * path, and AssignDelegates looks up each export by name and stores a delegate for it in a static
 * field. Each public wrapper calls its delegate when one is bound and otherwise returns a neutral
 * value, so calls made before loading, after a failed load or after UnloadDLL do nothing instead
 * of throwing. UnloadDLL frees every reference to the module and clears the delegates, and all of
 * this state is static and shared by the whole process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IOWarrior
{
    public static class IowKitFunctions
    {
        /// <summary>
        /// These delegate types give the signatures Marshal.GetDelegateForFunctionPointer uses to
        /// marshal each call; with no UnmanagedFunctionPointer attribute they use the platform's
        /// default Winapi calling convention, and a signature that does not match the export
        /// corrupts the call.
        /// </summary>
        public delegate bool IowKitCancelIoDelegate(IntPtr pIowHandle, uint pNumPipe);
        public delegate void IowKitCloseDeviceDelegate(IntPtr pIowHandle);
        /// <summary>
        /// Null until AssignDelegates finds the matching export; the wrappers below test these
        /// fields, whereas calling a field directly while it is null throws NullReferenceException.
        /// </summary>
        public static IowKitOpenDeviceDelegate _IowKitOpenDevice;
        public static IowKitCloseDeviceDelegate _IowKitCloseDevice;
        public static IowKitGetProductIdDelegate _IowKitGetProductId;
        public static IowKitGetNumDevsDelegate _IowKitGetNumDevs;
        public static IowKitGetDeviceHandleDelegate _IowKitGetDeviceHandle;
        public static IowKitGetRevisionDelegate _IowKitGetRevision;
        public static IowKitGetSerialNumberDelegate _IowKitGetSerialNumber;
        public static IowKitReadDelegate _IowKitRead;
        public static IowKitReadNonBlockingDelegate _IowKitReadNonBlocking;
        public static IowKitReadImmediateDelegate _IowKitReadImmediate;
        public static IowKitSetTimeoutDelegate _IowKitSetTimeout;
        public static IowKitSetWriteTimeoutDelegate _IowKitSetWriteTimeout;
        public static IowKitCancelIoDelegate _IowKitCancelIo;
        public static IowKitWriteDelegate _IowKitWrite;
        public static IowKitGetThreadHandleDelegate _IowKitGetThreadHandle;
        public static IowKitVersionDelegate _IowKitVersion;
        public static IowKitSetLegacyOpenModeDelegate _IowKitSetLegacyOpenMode;
        public delegate IntPtr IowKitGetDeviceHandleDelegate(uint pNumDevice);
        public delegate uint IowKitGetNumDevsDelegate();
        public delegate uint IowKitGetProductIdDelegate(IntPtr pIowHandle);
        public delegate uint IowKitGetRevisionDelegate(IntPtr pIowHandle);
        /// <summary>
        /// The marshaler passes a wide-character buffer sized by the StringBuilder's capacity, so
        /// the caller must give it room for the whole serial number before the call.
        /// </summary>
        public delegate bool IowKitGetSerialNumberDelegate(IntPtr pIowHandle, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pSnTarget);
        public delegate IntPtr IowKitGetThreadHandleDelegate(IntPtr pIowHandle);
        public delegate IntPtr IowKitOpenDeviceDelegate();
        public delegate uint IowKitReadDelegate(IntPtr IowHandle, uint numPipe, byte[] buffer, uint Length);
        public delegate bool IowKitReadImmediateDelegate(IntPtr IowHandle, byte[] pIoPinStatus);
        public delegate uint IowKitReadNonBlockingDelegate(IntPtr pIowHandle, uint pNumPipe, byte[] pBuffer, uint pLength);
        public delegate bool IowKitSetLegacyOpenModeDelegate(uint pLegacyOpenMode);
        public delegate bool IowKitSetTimeoutDelegate(IntPtr pIowHandle, uint pTimeout);
        public delegate bool IowKitSetWriteTimeoutDelegate(IntPtr pIowHandle, uint pTimeout);
        // The driver's version text is its own static string, so it is copied and never freed.
        public delegate IntPtr IowKitVersionDelegate();
        public delegate uint IowKitWriteDelegate(IntPtr pIowHandle, uint pNumPipe, byte[] pBuffer, uint pLength);

        [System.Runtime.InteropServices.DllImport("kernel32")]
        public static extern uint GetLastError();
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// LoadLibrary returns IntPtr.Zero when the file cannot be loaded, which ReloadDLL uses to
        /// fall back to the bare module name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string fileName);
        /// <summary>
        /// GetProcAddress accepts only ANSI export names, hence the Ansi marshaling of lpProcName.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        /// <summary>
        /// Turns the assembly's CodeBase URI into a local directory; UnescapeDataString is needed
        /// because the URI escapes characters such as spaces as %20, which would otherwise not
        /// match the path on disk.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }
        /// <summary>
        /// True while no library is considered loaded; UnloadDLL returns at once while it is set,
        /// and ReloadDLL clears it.
        /// </summary>
        public static bool IsDllUnloaded { get; private set; }

        /// <summary>
        /// Each wrapper follows one pattern: a null delegate yields IntPtr.Zero, 0, false or an
        /// empty string, so these defaults cannot be told apart from a native call that returns the
        /// same value.
        /// </summary>
        public static IntPtr IowKitOpenDevice()
        {
            if (_IowKitOpenDevice != null)
            {
                return _IowKitOpenDevice();
            }
            return IntPtr.Zero;
        }
        public static void IowKitCloseDevice(IntPtr pIowHandle)
        {
            if (_IowKitCloseDevice != null)
            {
                _IowKitCloseDevice(pIowHandle);
            }
        }
        public static uint IowKitGetProductId(IntPtr pIowHandle)
        {
            if (_IowKitGetProductId != null)
            {
                return _IowKitGetProductId(pIowHandle);
            }
            return 0;
        }
        public static uint IowKitGetNumDevs()
        {
            if (_IowKitGetNumDevs != null)
            {
                return _IowKitGetNumDevs();
            }
            return 0;
        }
        public static IntPtr IowKitGetDeviceHandle(uint pNumDevice)
        {
            if (_IowKitGetDeviceHandle != null)
            {
                return _IowKitGetDeviceHandle(pNumDevice);
            }
            return IntPtr.Zero;
        }
        public static uint IowKitGetRevision(IntPtr pIowHandle)
        {
            if (_IowKitGetRevision != null)
            {
                return _IowKitGetRevision(pIowHandle);
            }
            return 0;
        }
        public static bool IowKitGetSerialNumber(IntPtr pIowHandle, StringBuilder pSnTarget)
        {
            if (_IowKitGetSerialNumber != null)
            {
                return _IowKitGetSerialNumber(pIowHandle, pSnTarget);
            }
            return false;
        }
        public static uint IowKitRead(IntPtr pIowHandle, uint pNumPipe, byte[] pBuffer, uint pLength)
        {
            if (_IowKitRead != null)
            {
                return _IowKitRead(pIowHandle, pNumPipe, pBuffer, pLength);
            }
            return 0;
        }
        public static uint IowKitReadNonBlocking(IntPtr pIowHandle, uint pNumPipe, byte[] pBuffer, uint pLength)
        {
            if (_IowKitReadNonBlocking != null)
            {
                return _IowKitReadNonBlocking(pIowHandle, pNumPipe, pBuffer, pLength);
            }
            return 0;
        }
        public static bool IowKitReadImmediate(IntPtr pIowHandle, byte[] pIoPinStatus)
        {
            if (_IowKitReadImmediate != null)
            {
                return _IowKitReadImmediate(pIowHandle, pIoPinStatus);
            }
            return false;
        }
        public static bool IowKitSetTimeout(IntPtr pIowHandle, uint pTimeout)
        {
            if (_IowKitSetTimeout != null)
            {
                return _IowKitSetTimeout(pIowHandle, pTimeout);
            }
            return false;
        }
        public static bool IowKitSetWriteTimeout(IntPtr pIowHandle, uint pTimeout)
        {
            if (_IowKitSetWriteTimeout != null)
            {
                return _IowKitSetWriteTimeout(pIowHandle, pTimeout);
            }
            return false;
        }
        public static bool IowKitCancelIo(IntPtr pIowHandle, uint pNumPipe)
        {
            if (_IowKitCancelIo != null)
            {
                return _IowKitCancelIo(pIowHandle, pNumPipe);
            }
            return false;
        }
        public static uint IowKitWrite(IntPtr pIowHandle, uint pNumPipe, byte[] pBuffer, uint pLength)
        {
            if (_IowKitWrite != null)
            {
                return _IowKitWrite(pIowHandle, pNumPipe, pBuffer, pLength);
            }
            return 0;
        }
        public static IntPtr IowKitGetThreadHandle(IntPtr pIowHandle)
        {
            if (_IowKitGetThreadHandle != null)
            {
                return _IowKitGetThreadHandle(pIowHandle);
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// PtrToStringAnsi copies the bytes up to the first null character and returns null when
        /// the native call itself returns IntPtr.Zero, so this wrapper can yield null as well as an
        /// empty string.
        /// </summary>
        public static string IowKitVersion()
        {
            if (_IowKitVersion != null)
            {
                return Marshal.PtrToStringAnsi(_IowKitVersion());
            }
            return "";
        }
        public static bool IowKitSetLegacyOpenMode(uint pLegacyOpenMode)
        {
            if (_IowKitSetLegacyOpenMode != null)
            {
                return _IowKitSetLegacyOpenMode(pLegacyOpenMode);
            }
            return false;
        }

        /// <summary>
        /// Starting as unloaded makes UnloadDLL a no-op until ReloadDLL has run at least once.
        /// </summary>
        static IowKitFunctions()
        {
            IsDllUnloaded = true;
        }
        /// <summary>
        /// ModuleName is compared with ==, which is case-sensitive, so the argument must match the
        /// loaded module's name exactly.
        /// </summary>
        public static void UnloadDLL(string moduleName = @"iowkit.dll")
        {
            if (IsDllUnloaded) return;
            foreach (System.Diagnostics.ProcessModule module in System.Diagnostics.Process.GetCurrentProcess().Modules)
            {
                // FreeLibrary is called until it fails, which drops every reference count held on
                // the module in this process, including ones taken by LoadLibrary calls outside
                // this class.
                if (module.ModuleName == moduleName)
                {
                    while (FreeLibrary(module.BaseAddress)) ;
                }
            }
            // The delegates are cleared after freeing; otherwise they would still point at
            // addresses in the freed module and a wrapper would call into them.
            ClearDelegates();
            IsDllUnloaded = true;
        }
        /// <summary>
        /// Only the open-device delegate is cleared up front, so if loading fails IowKitOpenDevice
        /// returns IntPtr.Zero while the other delegates keep whatever they held before.
        /// </summary>
        public static void ReloadDLL(string moduleName = @"iowkit.dll")
        {
            _IowKitOpenDevice = null;
            IntPtr iModule = IntPtr.Zero;
            string filePath = System.IO.Path.Combine(AssemblyDirectory, moduleName);
            // A copy beside this assembly is preferred; the second LoadLibrary with the bare name
            // falls back to the normal DLL search order when that copy is absent or fails to load.
            if (System.IO.File.Exists(filePath)) iModule = LoadLibrary(filePath);
            if (iModule == IntPtr.Zero) iModule = LoadLibrary(moduleName);

            // IsDllUnloaded is cleared whether or not a module was loaded and whatever
            // AssignDelegates returns, so a later UnloadDLL will still scan the process modules.
            if (iModule != IntPtr.Zero) AssignDelegates(iModule);
            IsDllUnloaded = false;
        }
        /// <summary>
        /// Binds all 17 exports, passing nameof of each wrapper as the export name, so renaming a
        /// wrapper changes the symbol looked up. Returns true only when every lookup succeeded; for
        /// example, one missing export makes result 1 and the return false.
        /// </summary>
        private static bool AssignDelegates(IntPtr hModule)
        {
            int result = 0;
            result += AssignDelegate(hModule, nameof(IowKitOpenDevice), ref _IowKitOpenDevice);
            result += AssignDelegate(hModule, nameof(IowKitCloseDevice), ref _IowKitCloseDevice);
            result += AssignDelegate(hModule, nameof(IowKitGetProductId), ref _IowKitGetProductId);
            result += AssignDelegate(hModule, nameof(IowKitGetNumDevs), ref _IowKitGetNumDevs);
            result += AssignDelegate(hModule, nameof(IowKitGetDeviceHandle), ref _IowKitGetDeviceHandle);
            result += AssignDelegate(hModule, nameof(IowKitGetRevision), ref _IowKitGetRevision);
            result += AssignDelegate(hModule, nameof(IowKitGetSerialNumber), ref _IowKitGetSerialNumber);
            result += AssignDelegate(hModule, nameof(IowKitRead), ref _IowKitRead);
            result += AssignDelegate(hModule, nameof(IowKitReadNonBlocking), ref _IowKitReadNonBlocking);
            result += AssignDelegate(hModule, nameof(IowKitReadImmediate), ref _IowKitReadImmediate);
            result += AssignDelegate(hModule, nameof(IowKitSetTimeout), ref _IowKitSetTimeout);
            result += AssignDelegate(hModule, nameof(IowKitSetWriteTimeout), ref _IowKitSetWriteTimeout);
            result += AssignDelegate(hModule, nameof(IowKitCancelIo), ref _IowKitCancelIo);
            result += AssignDelegate(hModule, nameof(IowKitWrite), ref _IowKitWrite);
            result += AssignDelegate(hModule, nameof(IowKitGetThreadHandle), ref _IowKitGetThreadHandle);
            result += AssignDelegate(hModule, nameof(IowKitVersion), ref _IowKitVersion);
            result += AssignDelegate(hModule, nameof(IowKitSetLegacyOpenMode), ref _IowKitSetLegacyOpenMode);

            return result == 0;
        }
        /// <summary>
        /// Nulls all 17 delegate fields, which sends each wrapper back to its default return value.
        /// </summary>
        private static void ClearDelegates()
        {
            _IowKitOpenDevice = null;
            _IowKitCloseDevice = null;
            _IowKitGetProductId = null;
            _IowKitGetNumDevs = null;
            _IowKitGetDeviceHandle = null;
            _IowKitGetRevision = null;
            _IowKitGetSerialNumber = null;
            _IowKitRead = null;
            _IowKitReadNonBlocking = null;
            _IowKitReadImmediate = null;
            _IowKitSetTimeout = null;
            _IowKitSetWriteTimeout = null;
            _IowKitCancelIo = null;
            _IowKitWrite = null;
            _IowKitGetThreadHandle = null;
            _IowKitVersion = null;
            _IowKitSetLegacyOpenMode = null;
        }
        /// <summary>
        /// Returns 0 when the export was found and bound, or 1 for a zero module handle or a
        /// missing export, in which case pDelegate keeps its previous value; AssignDelegates sums
        /// these results.
        /// </summary>
        private static int AssignDelegate<T>(IntPtr hModule, string pFunctionName, ref T pDelegate)
            where T : class
        {
            if (hModule != IntPtr.Zero)
            {
                IntPtr functionPointer = GetProcAddress(hModule, pFunctionName);
                if (functionPointer != IntPtr.Zero)
                {
                    // The as-cast turns the returned Delegate into T, which must be one of the
                    // delegate types above whose signature matches the export.
                    pDelegate = Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(T)) as T;
                    return 0;
                }
            }
            return 1;
        }
    }

}
