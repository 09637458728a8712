// Views of the native camera communications library's types, and the P/Invoke declarations of
// the library CameraCommunications. The views are laid out as the 64-bit native code lays out
// its objects; the opaque types are only ever handled through pointers.
namespace std
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A std::string: a 16-byte inline buffer whose start doubles as the pointer str_ once the
    /// capacity reaches 16, then the size and the capacity.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public unsafe struct String
    {
        [FieldOffset(0)]
        public sbyte* str_;

        [FieldOffset(16)]
        public ulong size_;

        [FieldOffset(24)]
        public ulong capacity_;
    }

    /// <summary>
    /// A std::error_code: the error value and a pointer to its category.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct error_code
    {
        public int value_;
        public void* category_;
    }
}

namespace FLIR_CAMERA
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// One streaming mode of a camera; index is the value that selects it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Format
    {
        public int width;
        public int height;
        public int index;
        public std.String name;
    }

    /// <summary>
    /// A camera as the scanner reports it. interfaceType is the ScanDevicesFlag bit of the
    /// interface that the camera was found on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Identity
    {
        public std.String name;
        public std.String deviceIdentifier;
        public LorlaVel.ScanDevicesFlag interfaceType;
        public std.String ipAddress;
        public std.String macAddress;
        public Format* formats;
        public int numFormats;
    }

    /// <summary>
    /// One frame; the buffers belong to native code and are only valid during the callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ImageInfo
    {
        public byte* image;
        public int imageLength;
        public byte* jpg;
        public int jpgLength;
        public uint frameCounter;
        public uint lostImages;
        public int dp1_trig_type;
        public int dp2_trig_type;
        public byte dp1_trig_state;
        public byte dp2_trig_state;
        public byte dp1_frame_ts;
        public byte dp2_frame_ts;
        public uint dp1_trig_count;
        public uint dp2_trig_count;
        public int dp1_line_ts;
        public int dp2_line_ts;
        public float zoomFactor;
        public int panX;
        public int panY;
        public int firstFusionX;
        public int lastFusionX;
        public int firstFusionY;
        public int lastFusionY;
        public int widthThermalImage;
        public int heightThermalImage;
        public int widthVisual;
        public int heightVisual;
    }
}

namespace FLIR_COMMUNICATIONS
{
    /// <summary>
    /// The native camera object.
    /// </summary>
    public struct CFLIRCameras
    {
    }

    /// <summary>
    /// The native scanner object.
    /// </summary>
    public struct Scanner
    {
    }
}

namespace VALVOBEX_COMMUNICATIONS
{
    /// <summary>
    /// The native network configuration object.
    /// </summary>
    public struct NativeIpConfig
    {
    }
}

namespace LorlaVel
{
    using System.Runtime.InteropServices;
    using FLIR_COMMUNICATIONS;
    using VALVOBEX_COMMUNICATIONS;

    internal static unsafe class NativeMethods
    {
        [DllImport("CameraCommunications")]
        internal static extern NativeIpConfig* IpConfig_create();

        [DllImport("CameraCommunications")]
        internal static extern int IpConfig_connect(NativeIpConfig* pCamera, string deviceIdentifier);

        [DllImport("CameraCommunications")]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool IpConfig_isConnected(NativeIpConfig* pCamera);

        [DllImport("CameraCommunications")]
        internal static extern void IpConfig_disconnect(NativeIpConfig* pCamera);

        [DllImport("CameraCommunications")]
        internal static extern void IpConfig_destroy(NativeIpConfig* pCamera);

        [DllImport("CameraCommunications")]
        internal static extern int IpConfig_enableDhcp(NativeIpConfig* pCamera);

        [DllImport("CameraCommunications")]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool IpConfig_isSetDhcpSupported(NativeIpConfig* pCamera);

        [DllImport("CameraCommunications")]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool IpConfig_isDhcpEnabled(NativeIpConfig* pCamera);

        /// <summary>
        /// Frees memory that the library allocated; size is the size of the object.
        /// </summary>
        [DllImport("CameraCommunications")]
        internal static extern void delete(void* p, uint size);
    }

    public partial class CameraAdapter
    {
        [DllImport("CameraCommunications")]
        private static extern unsafe CFLIRCameras* CameraAdapter_create(NativeHandlerDeviceError deviceError, NativeHandlerStreamError streamError, NativeHandlerErrorEvent errorEvent, NativeHandlerImageReady imageReady);

        [DllImport("CameraCommunications")]
        private static extern unsafe void CameraAdapter_destroy(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe int CameraAdapter_connect(CFLIRCameras* pCameras, string deviceIdentifier);

        [DllImport("CameraCommunications")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern unsafe bool CameraAdapter_isConnected(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe void CameraAdapter_disconnect(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe int CameraAdapter_isGrabberReady(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe void CameraAdapter_startGrabbing(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe void CameraAdapter_stopGrabbing(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern unsafe bool CameraAdapter_isGrabbing(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe int CameraAdapter_getNumStreamingErrors(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe int CameraAdapter_getFrameRateIndex(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe void CameraAdapter_setFrameRateIndex(CFLIRCameras* pCameras, int index);

        [DllImport("CameraCommunications")]
        private static extern unsafe int CameraAdapter_getResolutionIndex(CFLIRCameras* pCameras);

        [DllImport("CameraCommunications")]
        private static extern unsafe void CameraAdapter_setResolutionIndex(CFLIRCameras* pCameras, int index);

        [DllImport("CameraCommunications")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern unsafe bool CameraAdapter_heartbeat(CFLIRCameras* pCameras);
    }

    public partial class FLIRScanner
    {
        [DllImport("CameraCommunications")]
        private static extern unsafe Scanner* Scanner_create(NativeHandlerDeviceError deviceError);

        [DllImport("CameraCommunications")]
        private static extern unsafe void Scanner_destroy(Scanner* scanner);

        [DllImport("CameraCommunications")]
        private static extern unsafe void Scanner_startScan(Scanner* scanner, ScanDevicesFlag flags, NativeHandlerDeviceFound deviceFound, NativeHandlerDeviceLost deviceLost);

        /// <summary>
        /// Returns only when no scan callback can come any more.
        /// </summary>
        [DllImport("CameraCommunications")]
        private static extern unsafe void Scanner_stopScan(Scanner* scanner);
    }
}
