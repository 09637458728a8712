/*
 * Holds one native IP-configuration object for a camera behind a raw pointer and wraps its calls
 * in a managed class. Connect creates that object and returns the native result as a CameraError.
 * The DHCP members check the pointer and the live connection before they call native code.
 * Disposal destroys and deletes the object at most once. The same source also declares native
 * callback delegate types and enums, plus a locked stack of handlers that runs when the
 * application domain unloads or the process exits.
 */
namespace LorlaVel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    public class IpConfig
        : IDisposable
    {
        /// <summary>
        /// Becomes true after the first Clear(true), so later disposal calls return before touching
        /// the native object again.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Null means no native object exists, and every member tests it before calling native
        /// code.
        /// </summary>
        private unsafe VALVOBEX_COMMUNICATIONS.NativeIpConfig* _pCamera;

        public unsafe IpConfig()
        {
            // With no native object, IsConnected returns false and EnableDhcp returns
            // CameraNotConnected until Connect runs.
            this._pCamera = null;
        }

        private void DisposeManaged()
        {
            this.Clear(true);
            GC.SuppressFinalize(this);
        }

        private void DisposeUnmanaged()
        {
            this.Clear(false);
        }

        #region Methods

        /// <summary>
        /// Connects a new native instance to the camera; an earlier one is torn down first.
        /// </summary>
        public unsafe CameraError Connect(Identity identity)
        {
            // Disconnect releases any earlier native instance, so repeated Connect calls keep only
            // one alive.
            this.Disconnect();
            this._pCamera = NativeMethods.IpConfig_create();
            // The new pointer stays set whatever the connect result, so Disconnect or Dispose can
            // still release it; a native 30, for example, comes back as CameraNotFound.
            return ConvertErrorCodeToCameraError(NativeMethods.IpConfig_connect(this._pCamera, identity.DeviceIdentifier));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsConnected()
        {
            // Answers false without a native call when nothing was created.
            if (this._pCamera == null)
            {
                return false;
            }

            return NativeMethods.IpConfig_isConnected(this._pCamera);
        }

        public unsafe void Disconnect()
        {
            if (this._pCamera != null)
            {
                // Disconnect, destroy, then delete; resetting the pointer afterwards makes a
                // second Disconnect do nothing.
                NativeMethods.IpConfig_disconnect(this._pCamera);
                NativeMethods.IpConfig_destroy(this._pCamera);
                NativeMethods.delete(this._pCamera, 4u);
                this._pCamera = null;
            }
        }

        public unsafe CameraError EnableDhcp()
        {
            // The short-circuit keeps IpConfig_isConnected from ever receiving a null pointer.
            if (this._pCamera == null || !NativeMethods.IpConfig_isConnected(this._pCamera))
            {
                return CameraError.CameraNotConnected;
            }

            return ConvertErrorCodeToCameraError(NativeMethods.IpConfig_enableDhcp(this._pCamera));
        }

        #endregion

        #region Properties

        public virtual unsafe bool IsSetDhcpSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Returns false when not connected, so false alone does not show whether DHCP
                // setting is unsupported or the camera is disconnected.
                if (this._pCamera == null || !NativeMethods.IpConfig_isConnected(this._pCamera))
                {
                    return false;
                }

                return NativeMethods.IpConfig_isSetDhcpSupported(this._pCamera);
            }
        }

        public virtual unsafe bool IsDhcpEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if (this._pCamera == null || !NativeMethods.IpConfig_isConnected(this._pCamera))
                {
                    return false;
                }

                return NativeMethods.IpConfig_isDhcpEnabled(this._pCamera);
            }
        }

        #endregion

        /// <summary>
        /// Maps native result codes onto CameraError: 0, 6, 29 and 30 are matched, and anything
        /// else, such as 7, becomes UnkownError; CameraNotConnected never comes from here.
        /// </summary>
        internal static CameraError ConvertErrorCodeToCameraError(int error)
        {
            switch (error)
            {
                case 0:
                {
                    return CameraError.ConnectionNoError;
                }
                case 6:
                {
                    return CameraError.ConnectionFailed;
                }
                case 29:
                {
                    return CameraError.CameraLocked;
                }
                case 30:
                {
                    return CameraError.CameraNotFound;
                }
            }

            return CameraError.UnkownError;
        }

        #region Cleanup

        private unsafe void Clear([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Because disposing must be true, Clear(false) never does anything, and Clear(true)
            // frees the native object only once.
            if (this._disposed || !disposing)
            {
                return;
            }

            // Frees the object with the same destroy and delete calls that Disconnect uses.
            if (this._pCamera != null)
            {
                NativeMethods.IpConfig_destroy(this._pCamera);
                NativeMethods.delete(this._pCamera, 4u);
            }

            this._pCamera = null;
            this._disposed = true;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Clear(true);
                GC.SuppressFinalize(this);
            }
            else
            {
                this.Clear(false);
            }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #region Native Handlers

    /// <summary>
    /// These signatures take raw native pointers, so any handler matching them works in unsafe
    /// code.
    /// </summary>
    public unsafe delegate void NativeHandlerDeviceError(int error, std.String* errorMsg, void* pArgs);

    public unsafe delegate void NativeHandlerDeviceFound(FLIR_CAMERA.Identity* identity, void* pArgs);

    public unsafe delegate void NativeHandlerDeviceLost(std.String* name, void* pArgs);

    public delegate void NativeHandlerErrorEvent(std.error_code ec);

    public unsafe delegate void NativeHandlerImageReady(FLIR_CAMERA.ImageInfo* pInfo, void* pArgs);

    public delegate void NativeHandlerStreamError(std.error_code ec);

    #endregion

    #region Enums

    /// <summary>
    /// Each device kind has its own bit, so kinds combine: Usb | Network is 0x0003. All sets every
    /// bit below the sign bit.
    /// </summary>
    [Flags]
    public enum ScanDevicesFlag
        : int
    {
        None = 0x0000,

        Usb = 0x0001,

        Network = 0x0002,

        Firewire = 0x0004,

        Emulator = 0x0008,

        Bluetooth = 0x0010,

        Ebus = 0x0020,

        All = 0x7FFFFFFF,
    }

    public enum AuthenticationStatus
        : int
    {
        pending,

        approved,

        unknown,
    }

    /// <summary>
    /// Members count up from 0, so ConnectionFailed is 1 and UnkownError is 5; they do not equal
    /// the native codes 6, 29 and 30, hence the conversion method.
    /// </summary>
    public enum CameraError
        : int
    {
        ConnectionNoError = 0,

        ConnectionFailed,

        CameraNotFound,

        CameraLocked,

        CameraNotConnected,

        UnkownError
    }

    #endregion
}

namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    /// <summary>
    /// A process-wide stack of cleanup handlers, guarded by a shared lock and reached through the
    /// static singleton.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter sets locked only once the lock is held, so the finally block releases
            // it only when it was taken.
            bool locked = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref locked);
                // Prepares the handler ahead of time so that running it during unload needs no
                // further preparation.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the singleton, so it exists before any AddHandler call
            // can use it.
            ModuleUninitializer.@lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
            : base()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            // One handler is subscribed to both DomainUnload and ProcessExit, so the stored
            // handlers run when either event fires.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool locked = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref locked);
                // A Stack enumerates newest first, so handlers run in reverse order of
                // registration: if A then B are added, B runs before A. Holding the lock stops
                // AddHandler from pushing during the loop.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }
    }
}
