/*
 * Holds the shared pieces of the camera layer: helpers that turn the `uint` status codes returned
 * by `EDSDK.dll` into readable messages, result records for connect, capture and video operations,
 * the P/Invoke bindings with their constants and structs, and the `ICameraService` contract. Each
 * native import reports success or failure through a `uint` code. The `EdsdkError` helpers format
 * that code for display. The records then carry the outcome and message back to callers of the
 * async interface methods.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Photobooth.Services;

internal static class EdsdkError
{
    /// <summary>
    /// Known codes map to a short English label. Any other value falls through to the default arm,
    /// which prints it as eight uppercase hex digits, so 0x12345 becomes "Unknown EDSDK error
    /// 0x00012345".
    /// </summary>
    public static string Describe(uint error)
    {
        return error switch
        {
            0x00000000 => "OK",
            0x00000002 => "Internal error",
            0x00000003 => "Memory allocation failed",
            0x00000005 => "File I/O error",
            0x00000020 => "Device invalid",
            0x00000021 => "Device busy",
            0x00000022 => "Device not found",
            0x00000023 => "Device cannot release",
            0x00000024 => "Device stays awake",
            0x00000025 => "Device not installed",
            0x00000050 => "Stream I/O error",
            0x00000061 => "Directory item not found",
            0x00000081 => "Session not open",
            0x00000082 => "Invalid transaction id",
            0x00000083 => "Incomplete transfer",
            0x00000084 => "Invalid stream",
            0x00000085 => "Invalid parameter",
            0x00000086 => "Invalid handle",
            0x00000087 => "Unsupported feature",
            0x00000088 => "Device property unavailable",
            0x00000089 => "Device property value unavailable",
            0x0000008A => "Device property format unavailable",
            0x0000008B => "Device property write denied",
            0x0000008C => "Device property not supported",
            0x0000008D => "Device command not supported",
            0x000000A0 => "Communication disconnected",
            0x000000A1 => "USB bus error",
            0x0000A102 => "Object not ready",
            0x00008D01 => "Auto focus failed",
            0x00008D02 => "Reserved",
            0x00008D03 => "Mirror up sequence",
            0x00008D04 => "Sensor cleaning",
            0x00008D05 => "Silence mode",
            0x00008D06 => "No card",
            0x00008D07 => "Card error",
            0x00008D08 => "Card write protected",
            _ => $"Unknown EDSDK error 0x{error:X8}"
        };
    }

    /// <summary>
    /// Tags a code with the call that produced it, so `Step("EdsOpenSession", 0x81)` yields
    /// "EdsOpenSession: 0x00000081 (Session not open)".
    /// </summary>
    public static string Step(string name, uint error)
    {
        return $"{name}: 0x{error:X8} ({Describe(error)})";
    }

    /// <summary>
    /// Returns a fixed five-item checklist written in Thai: close other programs holding the
    /// camera, use a direct USB data cable, use still-photo mode with wireless remote off, close
    /// any Windows import window, and use a 64-bit DLL. The raw string literal strips the closing
    /// delimiter's indentation from every line.
    /// </summary>
    public static string TroubleshootingText()
    {
        return
            """
            Checklist:
            1. ปิด EOS Utility, Canon Webcam Utility, Lightroom, Photos หรือโปรแกรมอื่นที่จับกล้องอยู่
            2. ใช้สาย USB data cable ต่อกับเครื่องโดยตรง ไม่ผ่าน hub
            3. เปิดกล้อง Canon R50 ในโหมดถ่ายภาพนิ่ง และปิด Wi-Fi/Bluetooth remote ระหว่างใช้ USB
            4. ถ้า Windows โชว์หน้าต่าง import รูป ให้ปิดก่อน แล้วกดทดสอบใหม่
            5. ต้องใช้ EDSDK.dll รุ่น 64-bit ที่รองรับ Canon R50
            """;
    }
}

/// <summary>
/// `Details` defaults to an empty string, so a result can carry just a pass/fail flag and a short
/// message.
/// </summary>
public sealed record CameraConnectionResult(bool Success, string Message, string Details = "");

/// <summary>
/// `Preview` is optional and null unless a bitmap is supplied. The receiver of a non-null bitmap
/// must dispose it, since `Bitmap` holds GDI resources.
/// </summary>
public sealed record CaptureResult(bool Success, string FilePath, string Message, Bitmap? Preview = null);

/// <summary>
/// `RawFilePath` defaults to empty, so it is only meaningful when a caller sets it.
/// </summary>
public sealed record VideoCaptureResult(bool Success, string FilePath, string Message, string RawFilePath = "");

/// <summary>
/// Every import uses the StdCall convention and returns a `uint` status that callers compare
/// against `EDS_ERR_OK`.
/// </summary>
internal static class CanonEdsdkNative
{
    public const uint EDS_ERR_OK = 0x00000000;
    public const uint kEdsCameraCommand_TakePicture = 0x00000000;
    public const uint kEdsObjectEvent_All = 0x00000200;
    public const uint kEdsObjectEvent_DirItemCreated = 0x00000204;
    public const uint kEdsObjectEvent_DirItemRequestTransfer = 0x00000208;
    public const uint kEdsFileCreateDisposition_CreateAlways = 1;
    public const uint kEdsAccess_ReadWrite = 0x00000002;
    /// <summary>
    /// The value written for this property is one of the `kEdsSaveTo_*` constants below.
    /// </summary>
    public const uint kEdsPropID_SaveTo = 0x0000000B;
    public const uint kEdsPropID_Record = 0x00000510;
    /// <summary>
    /// This property takes one of the `kEdsEvfOutputDevice_*` values below.
    /// </summary>
    public const uint kEdsPropID_Evf_OutputDevice = 0x00000500;
    public const uint kEdsPropID_Evf_Mode = 0x00000501;
    public const uint kEdsSaveTo_Camera = 1;
    public const uint kEdsSaveTo_Host = 2;
    public const uint kEdsEvfOutputDevice_TFT = 1;
    public const uint kEdsEvfOutputDevice_PC = 2;
    /// <summary>
    /// Start and stop values written through `kEdsPropID_Record`.
    /// </summary>
    public const uint kEdsRecord_Stop = 0;
    public const uint kEdsRecord_Start = 4;

    /// <summary>
    /// Field order and sizes must match the native struct exactly, because sequential layout maps
    /// fields by position. Each `ByValTStr` field is an inline 256-char ANSI buffer that is read up
    /// to its terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct EdsDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzPortName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzDeviceDescription;
        public uint DeviceSubType;
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct EdsDirectoryItemInfo
    {
        /// <summary>
        /// The `Size` field is 64-bit, matching the `ulong` read size that `EdsDownload` accepts.
        /// </summary>
        public ulong Size;
        /// <summary>
        /// The flag is marshalled as a 4-byte int rather than a `bool`; any nonzero value means the
        /// item is a folder.
        /// </summary>
        public int IsFolder;
        public uint GroupID;
        public uint Option;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzFileName;
        public uint Format;
        public uint DateTime;
    }

    /// <summary>
    /// `EdsSetCapacity` receives this struct by value, not through a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EdsCapacity
    {
        public uint NumberOfFreeClusters;
        public uint BytesPerSector;
        public int Reset;
    }

    /// <summary>
    /// Native code keeps only a function pointer to the handler. The delegate instance passed to
    /// `EdsSetObjectEventHandler` must stay referenced for as long as it is registered, or the
    /// garbage collector can reclaim it while native code still calls it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint EdsObjectEventHandler(uint inEvent, nint inRef, nint inContext);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsInitializeSDK();

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsTerminateSDK();

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetCameraList(out nint outCameraListRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetChildCount(nint inRef, out int outCount);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetChildAtIndex(nint inRef, int inIndex, out nint outRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsOpenSession(nint inCameraRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCloseSession(nint inCameraRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsRelease(nint inRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetDeviceInfo(nint inCameraRef, out EdsDeviceInfo outDeviceInfo);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetEvent();

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSendCommand(nint inCameraRef, uint inCommand, int inParam);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetObjectEventHandler(
        nint inCameraRef,
        uint inEvent,
        EdsObjectEventHandler inObjectEventHandler,
        nint inContext);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetDirectoryItemInfo(nint inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo);

    /// <summary>
    /// The file name is marshalled as an ANSI string, and the returned stream handle is a native
    /// reference separate from .NET streams.
    /// </summary>
    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern uint EdsCreateFileStream(
        string inFileName,
        uint inCreateDisposition,
        uint inDesiredAccess,
        out nint outStream);

    /// <summary>
    /// `inReadSize` is a byte count of the same 64-bit width as `EdsDirectoryItemInfo.Size`.
    /// </summary>
    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownload(nint inDirItemRef, ulong inReadSize, nint outStream);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownloadComplete(nint inDirItemRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCreateMemoryStream(ulong inBufferSize, out nint outStream);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCreateEvfImageRef(nint inStreamRef, out nint outEvfImageRef);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownloadEvfImage(nint inCameraRef, nint outEvfImageRef);

    /// <summary>
    /// `EdsGetPointer` and `EdsGetLength` give a raw buffer address and a byte count for a stream,
    /// which together allow the bytes to be copied into managed memory.
    /// </summary>
    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetPointer(nint inStreamRef, out nint outPointer);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetLength(nint inStreamRef, out ulong outLength);

    /// <summary>
    /// The value is a single `uint` passed by reference, so native code receives its address and
    /// `inPropertySize` describes how many bytes to read there.
    /// </summary>
    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, ref uint inPropertyData);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetCapacity(nint inCameraRef, EdsCapacity inCapacity);
}

/// <summary>
/// Implementations are disposed asynchronously, so callers can hold one in an `await using` scope
/// to release the session on exit.
/// </summary>
public interface ICameraService : IAsyncDisposable
{
    string Name { get; }
    bool IsConnected { get; }
    /// <summary>
    /// `Tv`, `Av` and `Iso` are exposed as settable strings, so the format of each exposure value
    /// is up to the implementation.
    /// </summary>
    string Tv { get; set; }
    string Av { get; set; }
    string Iso { get; set; }
    Task<CameraConnectionResult> ConnectAsync(CancellationToken cancellationToken);
    Task<Bitmap> GetPreviewFrameAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Writes the captured image under `outputDirectory`; `actNumber` is passed through unchanged
    /// to the implementation.
    /// </summary>
    Task<CaptureResult> CaptureAsync(string outputDirectory, int actNumber, CancellationToken cancellationToken);
    /// <summary>
    /// `duration` sets the recording length. The result may report both a final path and a separate
    /// raw file path.
    /// </summary>
    Task<VideoCaptureResult> RecordVideoAsync(string outputDirectory, TimeSpan duration, CancellationToken cancellationToken);
}
