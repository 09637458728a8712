/*
 * Wraps a native camera library for managed callers. FLIRScanner scans for cameras, turns each
 * native identity it reports into an Identity and raises CameraFound. CameraAdapter connects to
 * one camera by that Identity's DeviceIdentifier, controls streaming and turns native frame and
 * error callbacks into public events. Both classes give native code managed delegates as callbacks
 * and hold each one in a field and a GCHandle while native code may call it. The handlers copy
 * native strings, buffers and structs into managed objects before raising the events. The usual
 * order is: create a scanner, Start it, take an Identity from CameraFound, Connect, StartGrabbing,
 * and finally Dispose, which destroys the native objects and frees the handles.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using System.Xml.Linq;

using std;
using FLIR_COMMUNICATIONS;
using FLIR_CAMERA;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Security;
using System.Runtime.CompilerServices;

namespace LorlaVel
{
    /// <summary>
    /// Defines a non recoverable error. The link to the camera isnt working anymore. The comunicationsAdapter needs to be restartet.
    /// </summary>
    public class NonRecoverableErrorEventArgs : EventArgs
    {
        /// <summary>
        /// HandlerErrorEvent sets ErrorCode from the native error code and does not set a message,
        /// so ErrorMessage stays null for events raised from there.
        /// </summary>
        private int _errorCode = 0;
        private string _errorMsg = null;

        public NonRecoverableErrorEventArgs()
        {
        }

        /// <summary>
        /// Holds value_ of the native error_code passed to HandlerErrorEvent.
        /// </summary>
        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMsg; }
            set { _errorMsg = value; }
        }
    }

    /// <summary>
    /// Defines a device rooted error. The procedure failed.
    /// </summary>
    public class DeviceErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Both handlers named HandlerDeviceError fill this from the native int error code.
        /// </summary>
        private int _errorCode = 0;
        private string _errorMsg = null;

        public DeviceErrorEventArgs()
        {
        }

        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        /// <summary>
        /// Null when the native callback passed no message pointer; otherwise it holds the text
        /// read from the native string up to its first zero byte.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMsg; }
            set { _errorMsg = value; }
        }
    }

    /// <summary>
    /// Defines a stream error. The streaming was stopped.
    /// </summary>
    public class StreamErrorEventArgs : EventArgs
    {
        /// <summary>
        /// HandlerStreamError sets only the code, so listeners get a number and ErrorMessage stays
        /// null.
        /// </summary>
        private int _errorCode = 0;
        private string _errorMsg = null;

        public StreamErrorEventArgs()
        {
        }

        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMsg; }
            set { _errorMsg = value; }
        }
    }

    /// <summary>
    /// One streaming mode of a camera. ConvertNativeIdentityToManaged creates one for each entry of
    /// the native format list.
    /// </summary>
    public class StreamingFormat
    {
        private string _name;

        public int Width;
        public int Height;
        /// <summary>
        /// Copied from the native entry's own index field, so it need not equal the format's
        /// position in Identity.Formats.
        /// </summary>
        public int Index;
        public bool IsFFF;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    /// <summary>
    /// Description of a network adapter, held by IPSettings.AdapterInformation. IsWireless is a
    /// public field; the other members are properties.
    /// </summary>
    public class AdapterInfo
    {
        private string _name;
        public bool IsWireless;
        private string _macAddress;
        private string _ipAddress;
        private string _mask;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public string Mask
        {
            get { return _mask; }
            set { _mask = value; }
        }
    }

    /// <summary>
    /// Network side of an Identity. The scanner's conversion sets IsValid, IpAddress and MacAddress
    /// when the native interface type is Network, and it leaves the gateway, mask, host target and
    /// error null.
    /// </summary>
    public class IPSettings
    {
        /// <summary>
        /// False unless the identity came through the Network branch of the conversion, so test it
        /// before reading the addresses.
        /// </summary>
        public bool IsValid;
        private string _hosttarget;
        private string _ipAddress;
        private string _macAddress;
        private string _error;
        private string _defaultGateway;
        private string _subnetMask;
        public AdapterInfo AdapterInformation;

        /// <summary>
        /// AdapterInformation is created here, so callers can set its properties without a null
        /// check.
        /// </summary>
        public IPSettings()
        {
            AdapterInformation = new AdapterInfo();
        }

        public string Hosttarget
        {
            get { return _hosttarget; }
            set { _hosttarget = value; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        public string Error
        {
            get { return _error; }
            set { _error = value; }
        }

        public string DefaultGateway
        {
            get { return _defaultGateway; }
            set { _defaultGateway = value; }
        }

        public string SubnetMask
        {
            get { return _subnetMask; }
            set { _subnetMask = value; }
        }
    }

    /// <summary>
    /// USB side of an Identity. For Usb cameras the conversion sets IsValid and nothing else, so
    /// SerialNumber stays 0 and DevId and InterfaceName stay null.
    /// </summary>
    public class UVCSettings
    {
        public bool IsValid;
        public int SerialNumber;
        private string _devId;
        private string _interfaceName;

        public string DevId
        {
            get { return _devId; }
            set { _devId = value; }
        }

        public string InterfaceName
        {
            get { return _interfaceName; }
            set { _interfaceName = value; }
        }
    }

    /// <summary>
    /// Managed description of one camera. FLIRScanner builds it and passes it through CameraFound.
    /// CameraAdapter.Connect keeps it and uses its DeviceIdentifier.
    /// </summary>
    public class Identity
    {
        /// <summary>
        /// Both settings objects exist from the start with IsValid false, so callers can test
        /// IsValid without null checks. The scanner's conversion sets at most one of them valid,
        /// because it uses an if/else-if on the interface type. The recorder starts enabled and the
        /// video quality starts at 0.
        /// </summary>
        public Identity()
        {
            _uvcSettings = new UVCSettings();
            _uvcSettings.IsValid = false;
            _IpSettings = new IPSettings();
            _IpSettings.IsValid = false;
            _isUsb3 = false;
            _isFlirCamera = false;
            _videoQuality = 0;
            _isRecoderEnabled = true;
        }

        private UVCSettings _uvcSettings;
        public UVCSettings UvcSettings
        {
            get { return _uvcSettings; }
            set { _uvcSettings = value; }
        }

        private IPSettings _IpSettings;
        public IPSettings IpSettings
        {
            get { return _IpSettings; }
            set { _IpSettings = value; }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _displayName;
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _typeIdent;
        public string TypeIdentifier
        {
            get { return _typeIdent; }
            set { _typeIdent = value; }
        }

        /// <summary>
        /// The value Connect passes to the native connect call. The scanner fills it from the
        /// native deviceIdentifier string.
        /// </summary>
        private string _deviceIdent;
        public string DeviceIdentifier
        {
            get { return _deviceIdent; }
            set { _deviceIdent = value; }
        }

        /// <summary>
        /// The conversion gives one entry per native format, and an empty array when the native
        /// count is 0.
        /// </summary>
        private StreamingFormat[] _formats;
        public StreamingFormat[] Formats
        {
            get { return _formats; }
            set { _formats = value; }
        }

        /// <summary>
        /// The scanner's conversion does not set this, so it is null for scanned identities.
        /// </summary>
        private StreamingFormat _selectedFormat;
        public StreamingFormat SelectedFormat
        {
            get { return _selectedFormat; }
            set { _selectedFormat = value; }
        }

        private XElement _xml;
        public XElement Xml
        {
            get { return _xml; }
            set { _xml = value; }
        }

        private bool _isUsb3;
        public bool IsUsb3
        {
            get { return _isUsb3; }
            set { _isUsb3 = value; }
        }

        private bool _isFlirCamera;
        public bool IsFlirCamera
        {
            get { return _isFlirCamera; }
            set { _isFlirCamera = value; }
        }

        private string _serialNumber;
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        private string _osImageKitName;
        public string OSImagekitName
        {
            get { return _osImageKitName; }
            set { _osImageKitName = value; }
        }

        private string _sWCombinationVersion;
        public string SWCombinationVersion
        {
            get { return _sWCombinationVersion; }
            set { _sWCombinationVersion = value; }
        }

        private string _confKitName;
        public string ConfKitName
        {
            get { return _confKitName; }
            set { _confKitName = value; }
        }

        private string _article;
        public string Article
        {
            get { return _article; }
            set { _article = value; }
        }

        private int _cameraId;
        public int CameraId
        {
            get { return _cameraId; }
            set { _cameraId = value; }
        }

        private int _videoQuality;
        public int VideoQuality
        {
            get { return _videoQuality; }
            set { _videoQuality = value; }
        }

        private bool _isRecoderEnabled;
        public bool IsRecorderEnabled
        {
            get { return _isRecoderEnabled; }
            set { _isRecoderEnabled = value; }
        }
    }

    /// <summary>
    /// The constructor is internal, so code outside this assembly can receive these args but not
    /// create them. FLIRScanner raises them through CameraFound, with an Identity already filled
    /// from native data.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        private Identity _deviceIdentity;

        internal DeviceEventArgs(Identity id)
        {
            _deviceIdentity = id;
        }

        public Identity DeviceIdentity
        {
            get { return _deviceIdentity; }
        }
    }

    /// <summary>
    /// Carries only the text that the native lost callback passes, not a full Identity.
    /// </summary>
    public class DeviceLostEventArgs : EventArgs
    {
        private string _device;

        public DeviceLostEventArgs(string lostDevice)
        {
            _device = lostDevice;
        }

        public string Device
        {
            get { return _device; }
        }
    }

    /// <summary>
    /// Per-frame trigger data for two inputs, dp1 and dp2. HandlerImageReady copies it field by
    /// field from the native ImageInfo.
    /// </summary>
    public class TriggerInfo
    {
        public TriggerInfo()
        {
        }

        public int dp1_trig_type = 0;
        public int dp2_trig_type = 0;
        /// <summary>
        /// The native states are converted here so that any nonzero native value becomes true.
        /// </summary>
        public Boolean dp1_trig_state = false;
        public Boolean dp2_trig_state = false;
        public byte dp1_frame_ts = 0;
        public byte dp2_frame_ts = 0;
        public uint dp1_trig_count = 0;
        public uint dp2_trig_count = 0;
        public int dp1_line_ts = 0;
        public int dp2_line_ts = 0;
    }


    /// <summary>
    /// CameraAdapter creates a single instance and refills it for each frame. A listener that keeps
    /// this object, its Image and Jpg arrays or its Trigger object sees them overwritten by later
    /// frames, so it must copy whatever has to outlive the event.
    /// </summary>
    public class ImageReadyEventArgs : EventArgs
    {
        private XElement _xmlData;
        private byte[] _image;
        private TriggerInfo triggerInfo;
        private uint _frameCount;
        private uint _lostImages;
        private byte[] _jpg;

        /// <summary>
        /// Fusion geometry, copied unchanged from the native ImageInfo for each frame. No range
        /// checks or conversions are applied on this side.
        /// </summary>
        private float fusionZoomFactor;
        private int fusionPanX;
        private int fusionPanY;
        private int firstFusionX;
        private int lastFusionX;
        private int firstFusionY;
        private int lastFusionY;
        private int widthThermalImage;
        private int heightThermalImage;
        private int widthVisual;
        private int heightVisual;

        public ImageReadyEventArgs()
        {
        }

        /// <summary>
        /// Chains to the four-argument constructor with null XML data.
        /// </summary>
        public ImageReadyEventArgs(byte[] image, uint frameCount, uint lostImages)
            : this(image, frameCount, lostImages, null)
        {
        }

        /// <summary>
        /// Leaves the JPEG, trigger and fusion members at their defaults. The adapter uses the
        /// parameterless constructor instead and sets properties for each frame.
        /// </summary>
        public ImageReadyEventArgs(byte[] image, uint frameCount, uint lostImages, XElement cmd)
        {
            _xmlData = cmd;
            _image = image;
            _frameCount = frameCount;
            _lostImages = lostImages;
        }

        public TriggerInfo Trigger
        {
            get { return triggerInfo; }
            set { triggerInfo = value; }
        }

        public XElement XMLData
        {
            get { return _xmlData; }
            set { _xmlData = value; }
        }

        public byte[] Image
        {
            get { return _image; }
            set { _image = value; }
        }

        public uint FrameCounter
        {
            get { return _frameCount; }
            set { _frameCount = value; }
        }

        public uint LostImages
        {
            get { return _lostImages; }
            set { _lostImages = value; }
        }

        public byte[] Jpg
        {
            get { return _jpg; }
            set { _jpg = value; }
        }

        public float ZoomFactor
        {
            get { return fusionZoomFactor; }
            set { fusionZoomFactor = value; }
        }

        public int PanX
        {
            get { return fusionPanX; }
            set { fusionPanX = value; }
        }

        public int PanY
        {
            get { return fusionPanY; }
            set { fusionPanY = value; }
        }

        public int FirstFusionX
        {
            get { return firstFusionX; }
            set { firstFusionX = value; }
        }

        public int FirstFusionY
        {
            get { return firstFusionY; }
            set { firstFusionY = value; }
        }

        public int LastFusionX
        {
            get { return lastFusionX; }
            set { lastFusionX = value; }
        }

        public int LastFusionY
        {
            get { return lastFusionY; }
            set { lastFusionY = value; }
        }

        public int WidthThermalImage
        {
            get { return widthThermalImage; }
            set { widthThermalImage = value; }
        }

        public int HeightThermalImage
        {
            get { return heightThermalImage; }
            set { heightThermalImage = value; }
        }

        public int HeightVisual
        {
            get { return heightVisual; }
            set { heightVisual = value; }
        }

        public int WidthVisual
        {
            get { return widthVisual; }
            set { widthVisual = value; }
        }
    }

    public partial class CameraAdapter : IDisposable
    {
        /// <summary>
        /// The events are raised synchronously inside the native callbacks, on whatever thread
        /// native code uses. A slow listener holds up the native side, and a listener that touches
        /// UI must marshal the call itself.
        /// </summary>
        public event EventHandler<NonRecoverableErrorEventArgs> NonRecoverableError;
        public event EventHandler<ImageReadyEventArgs> ImageReady;
        public event EventHandler<DeviceErrorEventArgs> DeviceError;
        public event EventHandler<StreamErrorEventArgs> StreamError;

        /// <summary>
        /// Native object pointer: null until the first Connect, and set back to null by Release.
        /// IsConnected and IsGrabbing return false while it is null. The command methods that test
        /// it throw InvalidOperationException.
        /// </summary>
        private unsafe FLIR_COMMUNICATIONS.CFLIRCameras* _pCameras;
        /// <summary>
        /// Each callback delegate is kept both in a field and in a GCHandle, so it is not collected
        /// while native code holds a function pointer to it.
        /// </summary>
        private NativeHandlerErrorEvent m_handlerErrorEvent;
        private GCHandle m_refHandleErrorEvent;
        private NativeHandlerImageReady m_handlerImageReady;
        private GCHandle m_refHandleImageReady;
        private NativeHandlerDeviceError m_handlerDeviceError;
        private GCHandle m_refHandleDeviceError;
        private NativeHandlerStreamError m_handlerStreamError;
        private GCHandle m_refHandleStreamError;
        /// <summary>
        /// Set by Clear(true) and not by Clear(false), so a finalizer-style clear does not block a
        /// later full dispose.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// These frame buffers are reused from one frame to the next and are allocated again only
        /// when the native length changes.
        /// </summary>
        private byte[] _imageData;
        private byte[] _jpgData;
        private Identity _identity;
        private TriggerInfo _triggerInfo;
        /// <summary>
        /// The single shared ImageReadyEventArgs that is refilled for each frame.
        /// </summary>
        private ImageReadyEventArgs _imageReadyEventArgs;

        /// <summary>
        /// Builds and pins the four callback delegates but does not create the native object.
        /// Creation waits for Connect, so a newly constructed adapter holds no native camera
        /// object.
        /// </summary>
        public unsafe CameraAdapter()
        {
            _disposed = false;

            // definde a Member function as callback
            m_handlerDeviceError = new NativeHandlerDeviceError(HandlerDeviceError);
            m_refHandleDeviceError = GCHandle.Alloc(m_handlerDeviceError);

            // definde a Member function as callback
            m_handlerStreamError = new NativeHandlerStreamError(HandlerStreamError);
            m_refHandleStreamError = GCHandle.Alloc(m_handlerStreamError);

            // definde a Member function as callback
            m_handlerErrorEvent = new NativeHandlerErrorEvent(HandlerErrorEvent);
            m_refHandleErrorEvent = GCHandle.Alloc(m_handlerErrorEvent);

            // definde a Member function as callback
            m_handlerImageReady = new NativeHandlerImageReady(HandlerImageReady);
            m_refHandleImageReady = GCHandle.Alloc(m_handlerImageReady);

            // create an instance that be reused for every imageReady event so the GC does not need to collect
            _imageReadyEventArgs = new ImageReadyEventArgs();
        }

        /// <summary>
        /// Same work as Dispose(true): destroys the native object, frees the pinned error delegate
        /// and suppresses finalization.
        /// </summary>
        private void DisposeManaged()
        {
            Clear(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the pinned device-error delegate without touching the native object, and leaves
        /// _disposed false.
        /// </summary>
        private void DisposeUnmanaged()
        {
            Clear(false);
        }

        /// <summary>
        /// Connect to the camera that the scanner found.
        /// </summary>
        /// <returns> ConnectionNoError when connected, otherwise the reason</returns>
        public unsafe CameraError Connect(Identity identity)
        {
            // The native camera object is created once and keeps the pinned handlers for its
            // whole life.
            if (_pCameras == null)
            {
                // The native object receives all four delegates at creation. A second Connect
                // reuses the same native object instead of creating another.
                _pCameras = CameraAdapter_create(m_handlerDeviceError, m_handlerStreamError, m_handlerErrorEvent, m_handlerImageReady);
            }
            // _identity is replaced before the connect attempt, so it changes even when the
            // connect fails.
            _identity = identity;
            // The native int result is mapped to a CameraError through IpConfig.
            return IpConfig.ConvertErrorCodeToCameraError(CameraAdapter_connect(_pCameras, identity.DeviceIdentifier));
        }

        /// <summary>
        /// Check if the adapter is connected to a camera.
        /// </summary>
        /// <returns> true when connected, otherwise false</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsConnected()
        {
            // A missing native object means no connection, so this returns false instead of
            // throwing.
            if (_pCameras == null)
            {
                return false;
            }
            return CameraAdapter_isConnected(_pCameras);
        }

        /// <summary>
        /// Disconnect from the camera.
        /// </summary>
        public unsafe void Disconnect()
        {
            // Throws only when no native object exists, that is, before the first Connect or after
            // Release. A native object that exists but is not connected is passed to native code
            // as is.
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }

            // Keeps the native object, so a later Connect can reconnect through it.
            CameraAdapter_disconnect(_pCameras);
        }

        /// <summary>
        /// Check if streaming is possible
        /// </summary>
        /// <returns> true when ready, otherwise false</returns>
        public unsafe int IsGrabberReady()
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            // The native int is returned unchanged.
            return CameraAdapter_isGrabberReady(_pCameras);
        }

        /// <summary>
        /// Start streaming; every frame raises ImageReady.
        /// </summary>
        public unsafe void StartGrabbing()
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }

            // From here on, native code calls HandlerImageReady for each frame, which raises
            // ImageReady.
            CameraAdapter_startGrabbing(_pCameras);
        }

        /// <summary>
        /// Stop streaming
        /// </summary>
        public unsafe void StopGrabbing()
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }

            CameraAdapter_stopGrabbing(_pCameras);
        }

        /// <summary>
        /// Check if streaming is active.
        /// </summary>
        /// <returns> true when streaming, otherwise false.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsGrabbing()
        {
            // Tests the connection first, so a dropped link reports false without asking the
            // native code about its grabbing state.
            if (_pCameras == null
                || !CameraAdapter_isConnected(_pCameras))
            {
                return false;
            }
            return CameraAdapter_isGrabbing(_pCameras);
        }

        /// <summary>
        /// Check the number of errors that occurred when streaming.
        /// </summary>
        /// <returns> number of errors</returns>
        public unsafe int GetNumStreamingErrors()
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            // The count comes from the native object; nothing on this side resets it.
            return CameraAdapter_getNumStreamingErrors(_pCameras);
        }

        /// <summary>
        /// Get the index of the selected framerate.
        /// </summary>
        /// <returns> framerate index</returns>
        public unsafe int GetFrameRateIndex()
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            return CameraAdapter_getFrameRateIndex(_pCameras);
        }

        /// <summary>
        /// Set the framerate by the given index.
        /// </summary>
        /// <param name="index">framerate index</param>
        public unsafe void SetFrameRateIndex(int index)
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            // The index is passed unchecked, so native code decides which values are valid.
            CameraAdapter_setFrameRateIndex(_pCameras, index);
        }

        /// <summary>
        /// Get the index of the selected resolution.
        /// </summary>
        /// <returns>selected resolution index</returns>
        public unsafe int GetResolutionIndex()
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            return CameraAdapter_getResolutionIndex(_pCameras);
        }

        /// <summary>
        /// Set the resolution by the given index.
        /// </summary>
        /// <param name="index">resolution index</param>
        public unsafe void SetResolutionIndex(int index)
        {
            if (_pCameras == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            // Passed unchecked like the frame rate index; the valid range is set by the native
            // side.
            CameraAdapter_setResolutionIndex(_pCameras, index);
        }

        /// <summary>
        /// Call an commandOK ping to keep the connection.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean Heartbeat()
        {
            // Passes the stored pointer straight to the native ping and returns its result.
            return CameraAdapter_heartbeat(_pCameras);
        }

        /// <summary>
        /// Copies the delegate into a local before the null test, so a listener removed on another
        /// thread between the test and the call cannot cause a null invocation.
        /// </summary>
        [SpecialName]
        protected void raise_NonRecoverableError(object sender, NonRecoverableErrorEventArgs e)
        {
            var eventHandler = NonRecoverableError;
            if (eventHandler != null) eventHandler(sender, e);
        }

        /// <summary>
        /// Same local-copy pattern, used by HandlerImageReady for each frame.
        /// </summary>
        [SpecialName]
        protected void raise_ImageReady(object sender, ImageReadyEventArgs e)
        {
            var eventHandler = ImageReady;
            if (eventHandler != null) eventHandler(sender, e);
        }

        [SpecialName]
        protected void raise_DeviceError(object sender, DeviceErrorEventArgs e)
        {
            var eventHandler = DeviceError;
            if (eventHandler != null) eventHandler(sender, e);
        }

        [SpecialName]
        protected void raise_StreamError(object sender, StreamErrorEventArgs e)
        {
            var eventHandler = StreamError;
            if (eventHandler != null) eventHandler(sender, e);
        }

        /// <summary>
        /// Native device-error callback. It copies the code and, when a message pointer is given,
        /// the text, then invokes DeviceError directly through a local copy of the delegate.
        /// </summary>
        private unsafe void HandlerDeviceError(int error, std.String* errorMsg, void* pArgs)
        {
            DeviceErrorEventArgs args = new DeviceErrorEventArgs();
            args.ErrorCode = error;
            if (errorMsg != null)
            {
                // The characters are first taken from the start of the native string struct
                // itself; when capacity_ is 16 or more they are read through str_ instead. For
                // example, capacity_ 15 reads the struct's own bytes, while capacity_ 31 follows
                // the pointer.
                sbyte* pStr = (sbyte*)errorMsg;
                if (errorMsg->capacity_ >= 16)
                {
                    pStr = errorMsg->str_;
                }
                // new string(sbyte*) reads up to the first zero byte, so the native text has to be
                // zero-terminated.
                args.ErrorMessage = new string(pStr);
            }

            EventHandler<DeviceErrorEventArgs> handler = DeviceError;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Called from native code when streaming stopped on an error.
        /// </summary>
        private void HandlerStreamError(std.error_code ec)
        {
            // Only value_ of the native error code is passed on; no message text is built.
            StreamErrorEventArgs args = new StreamErrorEventArgs();
            args.ErrorCode = ec.value_;
            raise_StreamError(this, args);
        }

        /// <summary>
        /// Called from native code when the link to the camera is gone.
        /// </summary>
        private void HandlerErrorEvent(std.error_code ec)
        {
            // Raised when native code reports that the link is gone; listeners get only the
            // numeric code.
            NonRecoverableErrorEventArgs args = new NonRecoverableErrorEventArgs();
            args.ErrorCode = ec.value_;
            raise_NonRecoverableError(this, args);
        }

        /// <summary>
        /// Called from native code for every frame. The native buffers are only valid during the
        /// call, so their bytes are copied into buffers that are reused while the length stays.
        /// </summary>
        private unsafe void HandlerImageReady(FLIR_CAMERA.ImageInfo* pInfo, void* pArgs)
        {
            // Reallocates only when the length differs. A 614400-byte frame followed by another
            // 614400-byte frame reuses the same array; a following 307200-byte frame gets a new
            // one.
            if (null == _imageData || _imageData.Length != pInfo->imageLength)
            {
                _imageData = new byte[pInfo->imageLength];
            }
            // The span copies exactly imageLength bytes. A zero length gives an empty array and
            // copies nothing.
            new Span<byte>(pInfo->image, pInfo->imageLength).CopyTo(_imageData);
            // The JPEG buffer follows the same reuse-by-length rule independently, so one array
            // can be replaced while the other is kept.
            if (null == _jpgData || _jpgData.Length != pInfo->jpgLength)
            {
                _jpgData = new byte[pInfo->jpgLength];
            }
            new Span<byte>(pInfo->jpg, pInfo->jpgLength).CopyTo(_jpgData);

            // Created on the first frame and reused afterwards, like the byte arrays.
            if (null == _triggerInfo)
            {
                _triggerInfo = new TriggerInfo();
            }
            _triggerInfo.dp1_trig_type = pInfo->dp1_trig_type;
            _triggerInfo.dp2_trig_type = pInfo->dp2_trig_type;
            // Any nonzero native state becomes true.
            _triggerInfo.dp1_trig_state = pInfo->dp1_trig_state != 0;
            _triggerInfo.dp2_trig_state = pInfo->dp2_trig_state != 0;
            _triggerInfo.dp1_frame_ts = pInfo->dp1_frame_ts;
            _triggerInfo.dp2_frame_ts = pInfo->dp2_frame_ts;
            _triggerInfo.dp1_trig_count = pInfo->dp1_trig_count;
            _triggerInfo.dp2_trig_count = pInfo->dp2_trig_count;
            _triggerInfo.dp1_line_ts = pInfo->dp1_line_ts;
            _triggerInfo.dp2_line_ts = pInfo->dp2_line_ts;

            // The shared args object is refilled in place, so no new EventArgs is allocated per
            // frame.
            ImageReadyEventArgs args = _imageReadyEventArgs;
            args.Image = _imageData;
            args.Jpg = _jpgData;
            args.Trigger = _triggerInfo;
            args.FrameCounter = pInfo->frameCounter;
            args.LostImages = pInfo->lostImages;
            args.ZoomFactor = pInfo->zoomFactor;
            args.PanX = pInfo->panX;
            args.PanY = pInfo->panY;
            args.FirstFusionX = pInfo->firstFusionX;
            args.LastFusionX = pInfo->lastFusionX;
            args.FirstFusionY = pInfo->firstFusionY;
            args.LastFusionY = pInfo->lastFusionY;
            args.WidthThermalImage = pInfo->widthThermalImage;
            args.HeightThermalImage = pInfo->heightThermalImage;
            args.WidthVisual = pInfo->widthVisual;
            args.HeightVisual = pInfo->heightVisual;
            // Listeners run before this returns to native code; the buffers they see stay
            // unchanged only until the next frame is copied in.
            raise_ImageReady(this, args);
        }

        /// <summary>
        /// Destroys the native camera object; it disconnects first, so no handler is called after.
        /// </summary>
        private unsafe void Release()
        {
            // _pCameras is set to null right after destroy, so a second Release skips the native
            // call and the public methods' null checks treat the adapter as unconnected.
            if (null != _pCameras)
            {
                CameraAdapter_destroy(_pCameras);
                _pCameras = null;
            }
        }

        /// <summary>
        /// Guarded by _disposed. Clear(true) destroys the native object, marks the adapter disposed
        /// and frees the device-error delegate handle; Clear(false) frees only that handle. For
        /// example, Clear(false) followed by Clear(true) frees the handle in the first call, and
        /// the second finds m_handlerDeviceError null and only releases the native object.
        /// </summary>
        private void Clear(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Release();          // release resources
                    _disposed = true;
                }

                // Release runs before the handle is freed, so the native object is gone before a
                // delegate it may call can become collectible.
                if (null != m_handlerDeviceError)
                {
                    if (m_refHandleDeviceError.IsAllocated)
                        m_refHandleDeviceError.Free();
                    m_handlerDeviceError = null;
                }
            }
        }


        /// <summary>
        /// Dispose(true) takes the full path and suppresses finalization; false frees only the
        /// pinned handle.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                Clear(true);
                GC.SuppressFinalize(this);
                return;
            }
            Clear(false);
        }

        /// <summary>
        /// Public entry point; it takes the full Dispose(true) path.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class FLIRScanner : IDisposable
    {
        /// <summary>
        /// Raised synchronously from the native scanner's callbacks, on the thread native code
        /// calls them on.
        /// </summary>
        public event EventHandler<DeviceEventArgs> CameraFound;
        public event EventHandler<DeviceLostEventArgs> CameraLost;
        public event EventHandler<DeviceErrorEventArgs> DeviceError;

        /// <summary>
        /// The found and lost delegates are pinned only between Start and Stop; the error delegate
        /// stays pinned from construction until Clear.
        /// </summary>
        private NativeHandlerDeviceLost m_handlerDeviceLostEvent;
        private GCHandle m_refHandleDeviceLostEvent;
        private NativeHandlerDeviceFound m_handlerDeviceFound;
        private GCHandle m_refHandleDeviceFound;
        private NativeHandlerDeviceError m_handlerDeviceError;
        private GCHandle m_refHandleDeviceError;
        private bool _disposed;
        /// <summary>
        /// Unlike CameraAdapter, the native scanner is created in the constructor. Clear(true)
        /// destroys it and sets it to null.
        /// </summary>
        private unsafe FLIR_COMMUNICATIONS.Scanner* _scanner;

        public unsafe FLIRScanner()
        {
            _disposed = false;

            // definde a Member function as callback
            m_handlerDeviceError = new NativeHandlerDeviceError(HandlerDeviceError);
            // Must stay allocated for as long as the native scanner can report errors.
            m_refHandleDeviceError = GCHandle.Alloc(m_handlerDeviceError);

            // The native scanner receives the error delegate at creation, so the delegate is
            // pinned just before this call.
            _scanner = Scanner_create(m_handlerDeviceError);
        }

        /// <summary>
        /// Same work as Dispose(true): destroys the native scanner and frees the error handle.
        /// </summary>
        private void DisposeManaged()
        {
            Clear(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the error delegate handle and leaves the native scanner alone.
        /// </summary>
        private void DisposeUnmanaged()
        {
            Clear(false);
        }

        /// <summary>
        /// Start scanning the given interfaces; CameraFound and CameraLost are raised until Stop.
        /// </summary>
        public unsafe void Start(ScanDevicesFlag flags)
        {
            // Pinned like the error handler; Stop frees both handles once the scan has ended.
            m_handlerDeviceFound = new NativeHandlerDeviceFound(HandlerDeviceFoundEvent);
            m_refHandleDeviceFound = GCHandle.Alloc(m_handlerDeviceFound);
            m_handlerDeviceLostEvent = new NativeHandlerDeviceLost(HandlerDeviceLostEvent);
            m_refHandleDeviceLostEvent = GCHandle.Alloc(m_handlerDeviceLostEvent);

            // Pair each Start with a Stop: the fields hold one pair of found/lost handles, and
            // Stop frees the pair held at that moment.
            Scanner_startScan(_scanner, flags, m_handlerDeviceFound, m_handlerDeviceLostEvent);
        }

        public unsafe void Stop()
        {
            // The native scan is stopped first. Freeing the handles before this would let the
            // delegates be collected while the scan could still call them.
            Scanner_stopScan(_scanner);

            // The null checks make Stop repeatable: a second Stop, or a Stop without Start, frees
            // nothing here but still calls the native stop.
            if (null != m_handlerDeviceLostEvent)
            {
                if (m_refHandleDeviceLostEvent.IsAllocated)
                    m_refHandleDeviceLostEvent.Free();
                m_handlerDeviceLostEvent = null;
            }

            if (null != m_handlerDeviceFound)
            {
                if (m_refHandleDeviceFound.IsAllocated)
                    m_refHandleDeviceFound.Free();
                m_handlerDeviceFound = null;
            }
        }


        /// <summary>
        /// Copies the delegate to a local before the null test, like the adapter's raise methods.
        /// </summary>
        [SpecialName]
        protected void raise_CameraFound(object sender, DeviceEventArgs e)
        {
            var eventHandler = CameraFound;
            if (eventHandler != null) eventHandler(sender, e);
        }

        [SpecialName]
        protected void raise_CameraLost(object sender, DeviceLostEventArgs e)
        {
            var eventHandler = CameraLost;
            if (eventHandler != null) eventHandler(sender, e);
        }

        [SpecialName]
        protected void raise_DeviceError(object sender, DeviceErrorEventArgs e)
        {
            var eventHandler = DeviceError;
            if (eventHandler != null) eventHandler(sender, e);
        }

        /// <summary>
        /// Reads the native name with the same inline-or-pointer rule as ConvertNativeString, then
        /// raises CameraLost directly through a local copy of the delegate.
        /// </summary>
        private unsafe void HandlerDeviceLostEvent(std.String* name, void* pArgs)
        {
            sbyte* pStr = (sbyte*)name;
            if (name->capacity_ >= 16)
            {
                pStr = name->str_;
            }

            DeviceLostEventArgs args = new DeviceLostEventArgs(new string(pStr));
            EventHandler<DeviceLostEventArgs> handler = CameraLost;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// A null native identity converts to null, and then no CameraFound is raised.
        /// </summary>
        private unsafe void HandlerDeviceFoundEvent(FLIR_CAMERA.Identity* identity, void* pArgs)
        {
            Identity foundIdentity = ConvertNativeIdentityToManaged(identity);
            if (foundIdentity != null)
            {
                DeviceEventArgs args = new DeviceEventArgs(foundIdentity);

                EventHandler<DeviceEventArgs> handler = CameraFound;
                if (handler != null) handler(this, args);
            }
        }

        /// <summary>
        /// Fills a new Identity from the native one: name, identifier and formats, the IP
        /// settings of a network camera and the validity of a USB camera's settings. A null
        /// native identity gives null.
        /// </summary>
        private unsafe Identity ConvertNativeIdentityToManaged(FLIR_CAMERA.Identity* identity)
        {
            // Gives null for a null pointer instead of throwing, which HandlerDeviceFoundEvent
            // relies on to skip the event.
            if (identity == null)
            {
                return null;
            }

            Identity managed = new Identity();
            managed.Name = ConvertNativeString(&identity->name);
            managed.DeviceIdentifier = ConvertNativeString(&identity->deviceIdentifier);
            // The array is sized by numFormats. For example, a count of 3 fills Formats[0] through
            // Formats[2] from formats[0] through formats[2], and a count of 0 gives an empty
            // array.
            managed.Formats = new StreamingFormat[identity->numFormats];
            for (int i = 0; i < identity->numFormats; i++)
            {
                StreamingFormat format = new StreamingFormat();
                format.Width = identity->formats[i].width;
                format.Height = identity->formats[i].height;
                format.Index = identity->formats[i].index;
                format.Name = ConvertNativeString(&identity->formats[i].name);
                managed.Formats[i] = format;
            }

            // Network fills the IP settings and Usb marks the UVC settings valid; any other
            // interface type leaves both IsValid false.
            if (identity->interfaceType == ScanDevicesFlag.Network)
            {
                managed.IpSettings.IsValid = true;
                managed.IpSettings.IpAddress = ConvertNativeString(&identity->ipAddress);
                managed.IpSettings.MacAddress = ConvertNativeString(&identity->macAddress);
            }
            else if (identity->interfaceType == ScanDevicesFlag.Usb)
            {
                managed.UvcSettings.IsValid = true;
            }
            return managed;
        }

        /// <summary>
        /// Same inline-or-heap std::string rule as the handlers.
        /// </summary>
        private static unsafe string ConvertNativeString(std.String* str)
        {
            // capacity_ 15 reads the text from the struct's own first bytes; capacity_ 16 or 31
            // follows str_. The text must be zero-terminated in either case.
            sbyte* pStr = (sbyte*)str;
            if (str->capacity_ >= 16)
            {
                pStr = str->str_;
            }
            return new string(pStr);
        }

        /// <summary>
        /// Scanner-side copy of the adapter's device-error handler. It raises this scanner's
        /// DeviceError instead.
        /// </summary>
        private unsafe void HandlerDeviceError(int error, std.String* errorMsg, void* pArgs)
        {
            DeviceErrorEventArgs args = new DeviceErrorEventArgs();
            args.ErrorCode = error;
            if (errorMsg != null)
            {
                sbyte* pStr = (sbyte*)errorMsg;
                if (errorMsg->capacity_ >= 16)
                {
                    pStr = errorMsg->str_;
                }
                args.ErrorMessage = new string(pStr);
            }

            EventHandler<DeviceErrorEventArgs> handler = DeviceError;
            if (handler != null) handler(this, args);
        }

        private unsafe void Clear(bool disposing)
        {
            // Same order as the camera adapter's Clear.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Destroying the native scanner ends its scan first, so no callback comes
                    // after it.
                    if (null != _scanner)
                    {
                        // _scanner is set to null after destroy, so a repeated Clear(true) skips
                        // the native call.
                        Scanner_destroy(_scanner);
                        _scanner = null;
                    }
                    _disposed = true;
                }

                // Freed after the native scanner is destroyed on the full path. Clear(false) frees
                // the handle without destroying the scanner.
                if (null != m_handlerDeviceError)
                {
                    if (m_refHandleDeviceError.IsAllocated)
                        m_refHandleDeviceError.Free();
                    m_handlerDeviceError = null;
                }
            }
        }

        /// <summary>
        /// Dispose(true) destroys the scanner and suppresses finalization; false frees only the
        /// error handle.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                Clear(true);
                GC.SuppressFinalize(this);
                return;
            }
            Clear(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Read-only wrapper around one XML element given at construction.
    /// </summary>
    public class CameraEventArgs : EventArgs
    {
        private XElement _xmlData;

        public CameraEventArgs(XElement cmd)
        {
            _xmlData = cmd;
        }

        public XElement XMLData
        {
            get { return _xmlData; }
        }
    }
}
