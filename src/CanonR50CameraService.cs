/*
 * Drives one camera through the EDSDK native layer. ConnectAsync initializes the SDK, opens a
 * session with the first listed camera, registers an object-event callback, routes saves to the
 * host and turns on live view to the PC. Preview frames are pulled on demand. Stills and movies
 * are requested first and then finished in HandleObjectEvent, which the SDK calls only while
 * EdsGetEvent is pumped, so the capture and recording methods poll in loops. A request and that
 * callback meet through the pending TaskCompletionSource fields guarded by _sync. Recording
 * switches saves to the camera card for its duration, and DisposeAsync undoes the connection in
 * reverse order.
 */
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using nint = System.IntPtr;

namespace Photobooth.Services;

public sealed class CanonR50CameraService : ICameraService, IAsyncDisposable
{
    /// <summary>
    /// Guards the pending capture and video fields, which are written by the request methods and
    /// read by the event callback.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set once EdsInitializeSDK succeeds, so DisposeAsync calls EdsTerminateSDK only after a
    /// successful initialize, even if a later connection step failed.
    /// </summary>
    private bool _sdkInitialized;
    /// <summary>
    /// Handle of the first camera in the SDK list. It is kept after the list itself is released and
    /// is released only in DisposeAsync.
    /// </summary>
    private nint _cameraRef = nint.Zero;
    private bool _sessionOpen;
    /// <summary>
    /// Holds the callback delegate in a field so the garbage collector cannot collect it while
    /// native code still keeps a pointer to it.
    /// </summary>
    private CanonEdsdkNative.EdsObjectEventHandler? _objectEventHandler;
    /// <summary>
    /// Non-null only while a still capture waits for its file. DownloadCapturedItem completes it
    /// and then clears it.
    /// </summary>
    private TaskCompletionSource<CaptureResult>? _pendingCapture;
    private string _pendingOutputDirectory = string.Empty;
    private string _lastLiveViewError = string.Empty;
    /// <summary>
    /// Act number used in the saved still's file name. It is read together with _pendingCapture
    /// under the lock.
    /// </summary>
    private int _pendingActNumber;
    /// <summary>
    /// Non-null while a recording or its transfer is in progress. HandleObjectEvent uses it to
    /// route items to the video download.
    /// </summary>
    private TaskCompletionSource<VideoCaptureResult>? _pendingVideo;
    private string _pendingVideoOutputDirectory = string.Empty;
    /// <summary>
    /// Processes queued SDK events and then the Windows message queue, swallowing any exception so
    /// that a polling loop keeps running.
    /// </summary>
    private static void PumpEdsdkMessages()
    {
        try { CanonEdsdkNative.EdsGetEvent(); Application.DoEvents(); }
        catch { }
    }


    /// <summary>
    /// Defaults held for the exposure properties. ConnectAsync does not send them, so they reach
    /// the camera only when a setter runs on an open session.
    /// </summary>
    private string _tv = "1/250";
    private string _av = "f/4";
    private string _iso = "1250";

    public string Name => "Canon (EDSDK)";
    public bool IsConnected => _sessionOpen;

    public string LastLiveViewError => _lastLiveViewError;
    /// <summary>
    /// Stores the text and, on an open session, writes its mapped code to the camera. Text that is
    /// not in the table maps to 0, so nothing is sent but the text is still kept: "1/250" sends
    /// 0x78, while "1/1234" sends nothing.
    /// </summary>
    public string Tv
    {
        get => _tv;
        set
        {
            _tv = value;
            // The write result is ignored, so a value the camera rejects still shows as the
            // current value here.
            if (_sessionOpen && _cameraRef != nint.Zero)
            {
                uint hex = MapTvToHex(value);
                if (hex != 0) CanonEdsdkNative.EdsSetPropertyData(_cameraRef, 0x406u, 0, sizeof(uint), ref hex);
            }
        }
    }

    /// <summary>
    /// Same pattern as Tv: unmapped text such as "f/4.1" is stored but not sent.
    /// </summary>
    public string Av
    {
        get => _av;
        set
        {
            _av = value;
            if (_sessionOpen && _cameraRef != nint.Zero)
            {
                uint hex = MapAvToHex(value);
                if (hex != 0) CanonEdsdkNative.EdsSetPropertyData(_cameraRef, 0x405u, 0, sizeof(uint), ref hex);
            }
        }
    }

    /// <summary>
    /// Same pattern as Tv: only the listed ISO strings are sent, and "AUTO" or "1100" are stored
    /// only.
    /// </summary>
    public string Iso
    {
        get => _iso;
        set
        {
            _iso = value;
            if (_sessionOpen && _cameraRef != nint.Zero)
            {
                uint hex = MapIsoToHex(value);
                if (hex != 0) CanonEdsdkNative.EdsSetPropertyData(_cameraRef, 0x402u, 0, sizeof(uint), ref hex);
            }
        }
    }

    /// <summary>
    /// Exact string match only, so "1/250s" or " 1/250" fall to 0, which the setter treats as "do
    /// not send".
    /// </summary>
    private static uint MapTvToHex(string tv) => tv switch
    {
        "1/1000" => 0x88u,
        "1/800"  => 0x85u,
        "1/640"  => 0x83u,
        "1/500"  => 0x80u,
        "1/400"  => 0x7Du,
        "1/320"  => 0x7Bu,
        "1/250"  => 0x78u,
        "1/200"  => 0x75u,
        "1/160"  => 0x73u,
        "1/125"  => 0x70u,
        "1/100"  => 0x6Du,
        "1/80"   => 0x6Bu,
        "1/60"   => 0x68u,
        "1/50"   => 0x65u,
        "1/40"   => 0x63u,
        "1/30"   => 0x60u,
        _        => 0
    };

    /// <summary>
    /// Some whole-number apertures accept both spellings, "f/4" and "f/4.0", and both map to the
    /// same code.
    /// </summary>
    private static uint MapAvToHex(string av) => av switch
    {
        "f/1.4" => 0x08u,
        "f/1.6" => 0x0Bu,
        "f/1.8" => 0x0Du,
        "f/2.0" or "f/2" => 0x10u,
        "f/2.2" => 0x13u,
        "f/2.5" => 0x15u,
        "f/2.8" => 0x18u,
        "f/3.2" => 0x1Bu,
        "f/3.5" => 0x1Du,
        "f/4.0" or "f/4" => 0x20u,
        "f/4.5" => 0x23u,
        "f/5.0" => 0x25u,
        "f/5.6" => 0x28u,
        "f/6.3" => 0x2Bu,
        "f/7.1" => 0x2Du,
        "f/8.0" or "f/8" => 0x30u,
        "f/9.0" => 0x33u,
        "f/10" => 0x35u,
        "f/11" => 0x38u,
        "f/13" => 0x3Bu,
        "f/14" => 0x3Du,
        "f/16" => 0x40u,
        _ => 0
    };

    /// <summary>
    /// Matches the number text without a prefix, so "ISO 100" maps to 0.
    /// </summary>
    private static uint MapIsoToHex(string iso) => iso switch
    {
        "50" => 0x40u,
        "100" => 0x48u,
        "125" => 0x4Bu,
        "160" => 0x4Du,
        "200" => 0x50u,
        "250" => 0x53u,
        "320" => 0x55u,
        "400" => 0x58u,
        "500" => 0x5Bu,
        "640" => 0x5Du,
        "800" => 0x60u,
        "1000" => 0x63u,
        "1250" => 0x65u,
        "1600" => 0x68u,
        "2000" => 0x6Bu,
        "2500" => 0x6Du,
        "3200" => 0x70u,
        "4000" => 0x73u,
        "5000" => 0x75u,
        "6400" => 0x78u,
        _ => 0
    };

    /// <summary>
    /// Runs every step synchronously and returns a completed task. Each native call's result is
    /// appended to details, so a failure result carries the log of every step up to that point.
    /// </summary>
    public Task<CameraConnectionResult> ConnectAsync(CancellationToken cancellationToken)
    {
        StringBuilder details = new();
        // Looked for next to the application, so a missing file returns a readable failure before
        // any P/Invoke call can throw.
        string edsdkDllPath = Path.Combine(AppContext.BaseDirectory, "EDSDK.dll");
        if (!File.Exists(edsdkDllPath))
        {
            return Task.FromResult(new CameraConnectionResult(
                false,
                "ไม่พบ EDSDK.dll ใน output folder",
                edsdkDllPath));
        }

        try
        {
            uint error = CanonEdsdkNative.EdsInitializeSDK();
            details.AppendLine(EdsdkError.Step("EdsInitializeSDK", error));
            if (error != CanonEdsdkNative.EDS_ERR_OK)
            {
                return Task.FromResult(new CameraConnectionResult(
                    false,
                    "เปิด Canon EDSDK ไม่สำเร็จ ตรวจ EDSDK.dll/EdsImage.dll ให้ครบ",
                    details.ToString()));
            }

            // Set before anything else can fail, so DisposeAsync still terminates the SDK after a
            // later failure.
            _sdkInitialized = true;
            error = CanonEdsdkNative.EdsGetCameraList(out nint cameraList);
            details.AppendLine(EdsdkError.Step("EdsGetCameraList", error));
            if (error != CanonEdsdkNative.EDS_ERR_OK)
            {
                return Task.FromResult(new CameraConnectionResult(
                    false,
                    "อ่านรายชื่อกล้อง Canon ไม่สำเร็จ ตรวจ EDSDK.dll/EdsImage.dll ให้ครบ",
                    details.ToString()));
            }

            try
            {
                error = CanonEdsdkNative.EdsGetChildCount(cameraList, out int count);
                details.AppendLine(EdsdkError.Step("EdsGetChildCount", error));
                details.AppendLine($"Camera count: {count}");
                // A failed count call and an empty list are both reported as "no camera", with
                // troubleshooting text added to the log.
                if (error != CanonEdsdkNative.EDS_ERR_OK || count == 0)
                {
                    details.AppendLine();
                    details.AppendLine(EdsdkError.TroubleshootingText());
                    return Task.FromResult(new CameraConnectionResult(false, "ไม่พบกล้อง Canon ผ่าน EDSDK", details.ToString()));
                }

                // Only index 0 is used, so with several cameras attached the first one listed is
                // the one opened.
                error = CanonEdsdkNative.EdsGetChildAtIndex(cameraList, 0, out _cameraRef);
                details.AppendLine(EdsdkError.Step("EdsGetChildAtIndex", error));
                if (error != CanonEdsdkNative.EDS_ERR_OK || _cameraRef == nint.Zero)
                {
                    return Task.FromResult(new CameraConnectionResult(false, "พบกล้อง Canon แต่เปิด device reference ไม่ได้", details.ToString()));
                }

                // Device info is only logged. A failure here does not stop the connection.
                error = CanonEdsdkNative.EdsGetDeviceInfo(_cameraRef, out CanonEdsdkNative.EdsDeviceInfo deviceInfo);
                details.AppendLine(EdsdkError.Step("EdsGetDeviceInfo", error));
                if (error == CanonEdsdkNative.EDS_ERR_OK)
                {
                    details.AppendLine($"Device: {deviceInfo.SzDeviceDescription}");
                    details.AppendLine($"Port: {deviceInfo.SzPortName}");
                }

                error = CanonEdsdkNative.EdsOpenSession(_cameraRef);
                details.AppendLine(EdsdkError.Step("EdsOpenSession", error));
                if (error != CanonEdsdkNative.EDS_ERR_OK)
                {
                    details.AppendLine();
                    details.AppendLine("ถ้า EDS_ERR_DEVICE_BUSY ให้ปิด EOS Utility / Webcam Utility / โปรแกรม import รูปทั้งหมด แล้วลองใหม่");
                    return Task.FromResult(new CameraConnectionResult(false, "เปิด session กับกล้อง Canon ไม่สำเร็จ", details.ToString()));
                }

                // From this point IsConnected is true, even if the handler, SaveTo or capacity
                // steps below fail; those results are only logged.
                _sessionOpen = true;

                _objectEventHandler = HandleObjectEvent;
                error = CanonEdsdkNative.EdsSetObjectEventHandler(
                    _cameraRef,
                    CanonEdsdkNative.kEdsObjectEvent_All,
                    _objectEventHandler,
                    nint.Zero);
                details.AppendLine(EdsdkError.Step("EdsSetObjectEventHandler", error));

                // Saving to the host makes the camera offer each still to the PC through a
                // transfer-request event, which DownloadCapturedItem handles.
                uint saveToHost = CanonEdsdkNative.kEdsSaveTo_Host;
                error = CanonEdsdkNative.EdsSetPropertyData(
                    _cameraRef,
                    CanonEdsdkNative.kEdsPropID_SaveTo,
                    0,
                    sizeof(uint),
                    ref saveToHost);
                details.AppendLine(EdsdkError.Step("EdsSetPropertyData SaveTo=Host", error));

                // Tells the camera how much space the host has, so captures routed to the host are
                // allowed. RestoreStillCaptureMode repeats the same values.
                CanonEdsdkNative.EdsCapacity capacity = new()
                {
                    NumberOfFreeClusters = 0x7FFFFFFF,
                    BytesPerSector = 4096,
                    Reset = 1,
                };
                error = CanonEdsdkNative.EdsSetCapacity(_cameraRef, capacity);
                details.AppendLine(EdsdkError.Step("EdsSetCapacity", error));

                StartLiveView(details);

                return Task.FromResult(new CameraConnectionResult(
                    true,
                    "เชื่อมต่อกล้อง Canon ผ่าน EDSDK แล้ว",
                    details.ToString()));
            }
            finally
            {
                // Releases only the list. _cameraRef remains a separate handle that stays open.
                CanonEdsdkNative.EdsRelease(cameraList);
            }
        }
        catch (Exception exc) when (
            exc is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            details.AppendLine(exc.ToString());
            return Task.FromResult(new CameraConnectionResult(
                false,
                $"ไม่พบ Canon EDSDK หรือ DLL ไม่ตรง: {exc.Message}",
                details.ToString()));
        }
        catch (Exception exc)
        {
            details.AppendLine(exc.ToString());
            return Task.FromResult(new CameraConnectionResult(
                false,
                $"เชื่อมต่อกล้อง Canon ไม่สำเร็จ: {exc.Message}",
                details.ToString()));
        }
    }

    /// <summary>
    /// Pull live-view frames. Uses EDSDK EVF encapsulated access:
    /// EdsCreateMemoryStream → EdsCreateEvfImageRef → EdsDownloadEvfImage.
    /// </summary>
    public async Task<Bitmap> GetPreviewFrameAsync(CancellationToken cancellationToken)
    {
        // Without a session a rendered placeholder is returned instead of throwing, so a preview
        // loop can keep calling.
        if (!_sessionOpen || _cameraRef == nint.Zero)
        {
            return RenderStatusFrame(Name, "กำลังรอการเชื่อมต่อ session");
        }

        string error = string.Empty;
        // At most 8 tries with a 150 ms wait after each, so a frame that stays not-ready costs
        // about 1.2 s before a status frame is returned.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Lets queued camera events, including capture callbacks, run between preview frames.
            CanonEdsdkNative.EdsGetEvent();
            Bitmap? frame = TryDownloadLiveViewFrame(out error);
            if (frame is not null)
            {
                _lastLiveViewError = string.Empty;
                return frame;
            }

            // Only retry while the camera reports that the EVF frame is not ready yet.
            if (!error.Contains("0x0000A102", StringComparison.OrdinalIgnoreCase))
                break;

            // Re-arm live view occasionally if EVF output was cleared by a
            // still-capture/video transition, but do not run it every frame.
            if (attempt == 2 || attempt == 5)
                StartLiveView(new StringBuilder());

            await Task.Delay(150, cancellationToken);
        }

        // Keeps the previous message when the latest attempt produced a blank error text.
        _lastLiveViewError = string.IsNullOrWhiteSpace(error) ? _lastLiveViewError : error;
        return RenderStatusFrame("Canon connected", _lastLiveViewError);
    }

    /// <summary>
    /// The still-capture path does not check _pendingVideo, and a second call overwrites any still
    /// request that is still pending.
    /// </summary>
    public async Task<CaptureResult> CaptureAsync(string outputDirectory, int actNumber, CancellationToken cancellationToken)
    {
        if (!_sessionOpen || _cameraRef == nint.Zero)
        {
            return new CaptureResult(false, string.Empty, "ยังไม่ได้เชื่อมต่อกล้อง Canon");
        }

        // Created before the shutter fires, because the callback writes into this folder as soon
        // as the item arrives.
        Directory.CreateDirectory(outputDirectory);
        // Continuations run asynchronously, so completing the task inside the SDK callback does
        // not run this method's remainder inline on that callback.
        TaskCompletionSource<CaptureResult> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending fields are set before the command is sent, so a transfer event that arrives
        // during the first pump finds them.
        lock (_sync)
        {
            _pendingCapture = tcs;
            _pendingOutputDirectory = outputDirectory;
            _pendingActNumber = actNumber;
        }

        uint commandError = CanonEdsdkNative.EdsSendCommand(
            _cameraRef,
            CanonEdsdkNative.kEdsCameraCommand_TakePicture,
            0);
        // On a rejected command the pending request is cleared, so a stray later event is released
        // instead of being saved.
        if (commandError != CanonEdsdkNative.EDS_ERR_OK)
        {
            ClearPendingCapture();
            return new CaptureResult(false, string.Empty, $"EdsSendCommand TakePicture failed: 0x{commandError:X8}");
        }

        // The download happens inside HandleObjectEvent, which only runs when EdsGetEvent is
        // pumped. The loop therefore polls every 120 ms for up to 25 s, or until cancelled, and
        // does not simply await the task.
        DateTime timeoutAt = DateTime.UtcNow.AddSeconds(25);
        // A cancelled Task.Delay does not make WhenAny throw. The cancel check in this condition
        // ends the loop, and the throw happens after the loop.
        while (!tcs.Task.IsCompleted && DateTime.UtcNow < timeoutAt && !cancellationToken.IsCancellationRequested)
        {
            CanonEdsdkNative.EdsGetEvent();
            Task completed = await Task.WhenAny(tcs.Task, Task.Delay(120, cancellationToken));
            if (completed == tcs.Task)
            {
                break;
            }
        }

        if (tcs.Task.IsCompleted)
        {
            // The callback only sets results with TrySetResult, so this await returns the recorded
            // success or failure and does not throw.
            return await tcs.Task;
        }

        // On timeout or cancel the pending request is cleared, so a late item event is released
        // without being saved. A cancel then throws; on timeout a rendered status image is saved in
        // its place, and the result still reports success with that image's path.
        ClearPendingCapture();
        cancellationToken.ThrowIfCancellationRequested();
        Bitmap fallback = RenderStatusFrame("Canon shutter triggered", "รอ event ดาวน์โหลดภาพเกิน 25 วินาที");
        // This placeholder's name uses whole seconds and the word COMMAND, so it can be told apart
        // from real downloads, which carry milliseconds.
        string fallbackPath = Path.Combine(outputDirectory, $"ACT-{actNumber}-CANON-COMMAND-{DateTime.Now:yyyyMMdd-HHmmss}.jpg");
        fallback.Save(fallbackPath, ImageFormat.Jpeg);
        return new CaptureResult(true, fallbackPath, "สั่งถ่ายที่กล้อง Canon แล้ว แต่ยังไม่ได้รับไฟล์จากกล้อง", fallback);
    }

    /// <summary>
    /// Records on the camera card for the requested time and then waits separately for the movie
    /// file to be transferred. A zero or negative duration is rejected before any camera state
    /// changes.
    /// </summary>
    public async Task<VideoCaptureResult> RecordVideoAsync(string outputDirectory, TimeSpan duration, CancellationToken cancellationToken)
    {
        if (!_sessionOpen || _cameraRef == nint.Zero)
        {
            return new VideoCaptureResult(false, string.Empty, "Canon camera is not connected", string.Empty);
        }

        if (duration <= TimeSpan.Zero)
        {
            return new VideoCaptureResult(false, string.Empty, "Video duration must be greater than 0 seconds", string.Empty);
        }

        // Movies go into a CameraVideo subfolder of the given directory.
        string videoDirectory = Path.Combine(outputDirectory, "CameraVideo");
        Directory.CreateDirectory(videoDirectory);

        TaskCompletionSource<VideoCaptureResult> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Refuses to start while either a still or a video request is pending, so only one item
        // request reaches the callback at a time.
        lock (_sync)
        {
            if (_pendingCapture is not null || _pendingVideo is not null)
            {
                return new VideoCaptureResult(false, string.Empty, "Camera is already busy", string.Empty);
            }

            _pendingVideo = tcs;
            _pendingVideoOutputDirectory = videoDirectory;
        }

        // Recording is stopped in the finally block only when this flag shows that it actually
        // started.
        bool recordingStarted = false;
        try
        {
            // Movies are recorded to the camera card, so switch SaveTo to Camera
            // while recording and download the file afterwards.
            uint saveToCamera = CanonEdsdkNative.kEdsSaveTo_Camera;
            uint setSaveError = CanonEdsdkNative.EdsSetPropertyData(
                _cameraRef,
                CanonEdsdkNative.kEdsPropID_SaveTo,
                0,
                sizeof(uint),
                ref saveToCamera);
            // No camera state has changed yet, but the finally block below still runs
            // RestoreStillCaptureMode and sets SaveTo back to the host.
            if (setSaveError != CanonEdsdkNative.EDS_ERR_OK)
            {
                ClearPendingVideo();
                return new VideoCaptureResult(
                    false,
                    string.Empty,
                    $"Set SaveTo=Camera failed: 0x{setSaveError:X8} ({EdsdkError.Describe(setSaveError)})",
                    string.Empty);
            }

            uint startVideoRecording = CanonEdsdkNative.kEdsRecord_Start;
            uint startError = CanonEdsdkNative.EdsSetPropertyData(
                _cameraRef,
                CanonEdsdkNative.kEdsPropID_Record,
                0,
                sizeof(uint),
                ref startVideoRecording);

            if (startError != CanonEdsdkNative.EDS_ERR_OK)
            {
                // If the record start is rejected, stop streaming live view to
                // the PC and retry the record-start command once before failing.
                StopLiveView();
                await Task.Delay(250, cancellationToken);
                startError = CanonEdsdkNative.EdsSetPropertyData(
                    _cameraRef,
                    CanonEdsdkNative.kEdsPropID_Record,
                    0,
                    sizeof(uint),
                    ref startVideoRecording);
            }

            if (startError != CanonEdsdkNative.EDS_ERR_OK)
            {
                ClearPendingVideo();
                return new VideoCaptureResult(
                    false,
                    string.Empty,
                    $"Start camera video failed: 0x{startError:X8} ({EdsdkError.Describe(startError)})",
                    string.Empty);
            }

            recordingStarted = true;

            // Example: with a 10 s duration the loop pumps events and sleeps 80 ms per step. The
            // last sleep is trimmed to whatever time remains, so recording stops close to 10 s.
            DateTime recordingUntil = DateTime.UtcNow + duration;
            while (DateTime.UtcNow < recordingUntil)
            {
                // A cancel throws here or from Task.Delay. The catch clears the pending video, and
                // the finally still stops recording.
                cancellationToken.ThrowIfCancellationRequested();
                PumpEdsdkMessages();

                TimeSpan remaining = recordingUntil - DateTime.UtcNow;
                TimeSpan delay = remaining > TimeSpan.FromMilliseconds(80)
                    ? TimeSpan.FromMilliseconds(80)
                    : remaining;

                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }
            }
        }
        catch
        {
            ClearPendingVideo();
            throw;
        }
        finally
        {
            // The stop result is ignored. Still mode is restored whether or not recording started.
            if (recordingStarted && _cameraRef != nint.Zero)
            {
                uint stopVideoRecording = CanonEdsdkNative.kEdsRecord_Stop;
                CanonEdsdkNative.EdsSetPropertyData(
                    _cameraRef,
                    CanonEdsdkNative.kEdsPropID_Record,
                    0,
                    sizeof(uint),
                    ref stopVideoRecording);
            }

            RestoreStillCaptureMode();
        }

        // Now wait for the camera/host to finish saving. This is kept outside
        // the recording window so the requested duration is not eaten by
        // transfer waiting.
        try
        {
            // The wait is twice the duration plus 30 s, with at least 60 s: 10 s of video waits 60
            // s, and 40 s of video waits 110 s.
            DateTime transferUntil = DateTime.UtcNow.AddSeconds(Math.Max(60, duration.TotalSeconds * 2 + 30));
            while (!tcs.Task.IsCompleted && DateTime.UtcNow < transferUntil)
            {
                // Checked at the start of each pass, so a cancelled delay from the previous pass
                // surfaces here as an exception.
                cancellationToken.ThrowIfCancellationRequested();
                PumpEdsdkMessages();
                Task completed = await Task.WhenAny(tcs.Task, Task.Delay(180, cancellationToken));
                if (completed == tcs.Task)
                {
                    break;
                }
            }

            // A transfer completed while recording was still running is returned straight away.
            if (tcs.Task.IsCompleted)
            {
                return await tcs.Task;
            }

            ClearPendingVideo();
            return new VideoCaptureResult(
                false,
                string.Empty,
                "Camera stopped recording, but no video transfer event was received. Check that an SD card is inserted and movie recording is enabled on the camera.",
                string.Empty);
        }
        finally
        {
            // Runs on every exit, including success, so no video request is left pending once this
            // method returns.
            ClearPendingVideo();
        }
    }

    /// <summary>
    /// Tears down in order: pending requests, live view, session, camera handle, SDK. Each step is
    /// guarded by its flag or handle, so a second call does nothing.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Once cleared, later item events are released without being saved. A caller still waiting
        // on a pending task returns through its own timeout.
        ClearPendingCapture();
        ClearPendingVideo();

        if (_sessionOpen && _cameraRef != nint.Zero)
        {
            StopLiveView();
            CanonEdsdkNative.EdsCloseSession(_cameraRef);
            _sessionOpen = false;
        }

        if (_cameraRef != nint.Zero)
        {
            CanonEdsdkNative.EdsRelease(_cameraRef);
            _cameraRef = nint.Zero;
        }

        if (_sdkInitialized)
        {
            CanonEdsdkNative.EdsTerminateSDK();
            _sdkInitialized = false;
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Called by the SDK while EdsGetEvent is pumped. Each non-null item is released exactly once:
    /// by the video download if it accepts the item, otherwise by DownloadCapturedItem or at the
    /// end of this method.
    /// </summary>
    private uint HandleObjectEvent(uint eventId, nint itemRef, nint context)
    {
        // Video takes priority while a recording is pending. An item the video path declines, such
        // as a folder or a non-movie file, falls through to the still-capture handling below.
        if (itemRef != nint.Zero && HasPendingVideo())
        {
            if (eventId == CanonEdsdkNative.kEdsObjectEvent_DirItemCreated ||
                eventId == CanonEdsdkNative.kEdsObjectEvent_DirItemRequestTransfer)
            {
                if (TryDownloadVideoItem(itemRef))
                {
                    return CanonEdsdkNative.EDS_ERR_OK;
                }
            }
        }

        // Only transfer requests lead to a still download. Other events, such as item-created
        // events for items saved on the card, end at the release below.
        if (eventId == CanonEdsdkNative.kEdsObjectEvent_DirItemRequestTransfer && itemRef != nint.Zero)
        {
            DownloadCapturedItem(itemRef);
            return CanonEdsdkNative.EDS_ERR_OK;
        }

        if (itemRef != nint.Zero)
        {
            CanonEdsdkNative.EdsRelease(itemRef);
        }

        return CanonEdsdkNative.EDS_ERR_OK;
    }

    /// <summary>
    /// Turns on EVF mode and routes its output to the PC. Both results are only logged into
    /// details, so callers that pass a throwaway builder ignore them.
    /// </summary>
    private void StartLiveView(StringBuilder details)
    {
        uint evfModeOn = 1;
        uint result = CanonEdsdkNative.EdsSetPropertyData(
            _cameraRef,
            CanonEdsdkNative.kEdsPropID_Evf_Mode,
            0,
            sizeof(uint),
            ref evfModeOn);
        details.AppendLine(EdsdkError.Step("EdsSetPropertyData EVF mode", result));

        uint evfOutputPc = CanonEdsdkNative.kEdsEvfOutputDevice_PC;
        result = CanonEdsdkNative.EdsSetPropertyData(
            _cameraRef,
            CanonEdsdkNative.kEdsPropID_Evf_OutputDevice,
            0,
            sizeof(uint),
            ref evfOutputPc);
        details.AppendLine(EdsdkError.Step("EdsSetPropertyData EVF output=PC", result));
    }

    /// <summary>
    /// Routes EVF output back to the camera's own screen without turning EVF mode off. Any
    /// exception is ignored so teardown and retry paths continue.
    /// </summary>
    private void StopLiveView()
    {
        try
        {
            uint outputTft = CanonEdsdkNative.kEdsEvfOutputDevice_TFT;
            CanonEdsdkNative.EdsSetPropertyData(
                _cameraRef,
                CanonEdsdkNative.kEdsPropID_Evf_OutputDevice,
                0,
                sizeof(uint),
                ref outputTft);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Downloads one EVF JPEG frame from the camera.
    /// </summary>
    private Bitmap? TryDownloadLiveViewFrame(out string errorMessage)
    {
        // Each failure sets a message naming the step and its code. GetPreviewFrameAsync looks for
        // the not-ready code in this text to decide whether to retry.
        errorMessage = string.Empty;
        // A size of 0 lets the SDK grow the stream to fit the frame.
        uint streamResult = CanonEdsdkNative.EdsCreateMemoryStream(0, out nint stream);
        if (streamResult != CanonEdsdkNative.EDS_ERR_OK)
        {
            errorMessage = EdsdkError.Step("EdsCreateMemoryStream", streamResult);
            return null;
        }

        try
        {
            uint evfImageResult = CanonEdsdkNative.EdsCreateEvfImageRef(stream, out nint evfImage);
            if (evfImageResult != CanonEdsdkNative.EDS_ERR_OK)
            {
                errorMessage = EdsdkError.Step("EdsCreateEvfImageRef", evfImageResult);
                return null;
            }

            try
            {
                uint downloadResult = CanonEdsdkNative.EdsDownloadEvfImage(_cameraRef, evfImage);
                if (downloadResult != CanonEdsdkNative.EDS_ERR_OK)
                {
                    errorMessage = EdsdkError.Step("EdsDownloadEvfImage", downloadResult);
                    return null;
                }

                uint lengthResult = CanonEdsdkNative.EdsGetLength(stream, out ulong length);
                // A zero or oversized length is rejected because the copy below needs a positive
                // int-sized array. A zero length still logs the OK code from EdsGetLength.
                if (lengthResult != CanonEdsdkNative.EDS_ERR_OK || length == 0 || length > int.MaxValue)
                {
                    errorMessage = EdsdkError.Step("EdsGetLength", lengthResult);
                    return null;
                }

                uint pointerResult = CanonEdsdkNative.EdsGetPointer(stream, out nint ptr);
                if (pointerResult != CanonEdsdkNative.EDS_ERR_OK || ptr == nint.Zero)
                {
                    errorMessage = EdsdkError.Step("EdsGetPointer", pointerResult);
                    return null;
                }

                // The bytes are copied out because the native stream is released in the finally
                // block below.
                byte[] bytes = new byte[(int)length];
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
                using MemoryStream ms = new(bytes);
                using Image img = Image.FromStream(ms);
                // Copied into a new Bitmap because an image decoded with Image.FromStream needs
                // its stream to stay open, and that stream is disposed on return.
                return new Bitmap(img);
            }
            finally
            {
                // The EVF reference is released before the stream it was created on.
                CanonEdsdkNative.EdsRelease(evfImage);
            }
        }
        finally
        {
            CanonEdsdkNative.EdsRelease(stream);
        }
    }

    /// <summary>
    /// Completes the pending still request from inside the callback. Every exit releases the item
    /// and clears the request, so each request is finished at most once.
    /// </summary>
    private void DownloadCapturedItem(nint itemRef)
    {
        TaskCompletionSource<CaptureResult>? pending;
        string outputDirectory;
        int actNumber;

        lock (_sync)
        {
            pending = _pendingCapture;
            outputDirectory = _pendingOutputDirectory;
            actNumber = _pendingActNumber;
        }

        // No request waiting, for example after a timeout or dispose: the item is released without
        // being downloaded.
        if (pending is null)
        {
            CanonEdsdkNative.EdsRelease(itemRef);
            return;
        }

        try
        {
            uint itemInfoError = CanonEdsdkNative.EdsGetDirectoryItemInfo(
                itemRef,
                out CanonEdsdkNative.EdsDirectoryItemInfo itemInfo);
            if (itemInfoError != CanonEdsdkNative.EDS_ERR_OK)
            {
                pending.TrySetResult(new CaptureResult(false, string.Empty, $"EdsGetDirectoryItemInfo failed: 0x{itemInfoError:X8}"));
                return;
            }

            // Keeps the camera's own extension, so a camera file "IMG_0001.JPG" for act 2 becomes
            // "ACT-2-<timestamp>.JPG". A name without an extension is saved as .jpg.
            string extension = Path.GetExtension(itemInfo.SzFileName);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".jpg";
            }

            // Milliseconds in the timestamp keep two captures within the same second from
            // overwriting each other.
            string fileName = $"ACT-{actNumber}-{DateTime.Now:yyyyMMdd-HHmmss-fff}{extension}";
            string outputPath = Path.Combine(outputDirectory, fileName);

            // Sized to the item's reported size, so the whole file is downloaded into memory
            // before it is written to disk.
            uint streamError = CanonEdsdkNative.EdsCreateMemoryStream(itemInfo.Size, out nint stream);
            if (streamError != CanonEdsdkNative.EDS_ERR_OK)
            {
                pending.TrySetResult(new CaptureResult(false, string.Empty, $"EdsCreateMemoryStream failed: 0x{streamError:X8}"));
                return;
            }

            uint downloadError;
            try
            {
                // EdsDownloadComplete runs only after a successful download, and each later step
                // runs only while the code is still OK. The first failing code is the one
                // reported.
                downloadError = CanonEdsdkNative.EdsDownload(itemRef, itemInfo.Size, stream);
                if (downloadError == CanonEdsdkNative.EDS_ERR_OK)
                {
                    downloadError = CanonEdsdkNative.EdsDownloadComplete(itemRef);
                }

                if (downloadError == CanonEdsdkNative.EDS_ERR_OK)
                {
                    downloadError = CanonEdsdkNative.EdsGetLength(stream, out ulong dataLength);
                    if (downloadError == CanonEdsdkNative.EDS_ERR_OK)
                    {
                        downloadError = CanonEdsdkNative.EdsGetPointer(stream, out nint dataPointer);
                        if (downloadError == CanonEdsdkNative.EDS_ERR_OK && dataPointer != nint.Zero)
                        {
                            byte[] bytes = new byte[(int)dataLength];
                            Marshal.Copy(dataPointer, bytes, 0, bytes.Length);
                            File.WriteAllBytes(outputPath, bytes);
                        }
                    }
                }
            }
            finally
            {
                CanonEdsdkNative.EdsRelease(stream);
            }

            // A failure from any of these steps is reported under the EdsDownload label.
            if (downloadError != CanonEdsdkNative.EDS_ERR_OK)
            {
                pending.TrySetResult(new CaptureResult(false, string.Empty, $"EdsDownload failed: 0x{downloadError:X8}"));
                return;
            }

            // The preview is optional. If the file cannot be decoded as an image the result still
            // succeeds, with a null preview.
            pending.TrySetResult(new CaptureResult(true, outputPath, "ดาวน์โหลดภาพจากกล้อง Canon แล้ว", TryCreatePreview(outputPath)));
        }
        catch (Exception ex)
        {
            pending.TrySetResult(new CaptureResult(false, string.Empty, ex.Message));
        }
        finally
        {
            CanonEdsdkNative.EdsRelease(itemRef);
            ClearPendingCapture();
        }
    }

    /// <summary>
    /// Returns true when it has taken over the item, meaning it releases the item and finishes the
    /// pending video with a result. It returns false when there is no request, the item is a
    /// folder, its info fails or it is not .mp4/.mov/.m4v, and the caller then disposes of the
    /// item.
    /// </summary>
    private bool TryDownloadVideoItem(nint itemRef)
    {
        TaskCompletionSource<VideoCaptureResult>? pending;
        string outputDirectory;

        lock (_sync)
        {
            pending = _pendingVideo;
            outputDirectory = _pendingVideoOutputDirectory;
        }

        if (pending is null)
        {
            return false;
        }

        // Set once the item is accepted as a movie. From then on this method owns it and releases
        // it in the finally block, while earlier returns leave the release to the caller.
        bool itemReleased = false;
        try
        {
            uint itemInfoError = CanonEdsdkNative.EdsGetDirectoryItemInfo(
                itemRef,
                out CanonEdsdkNative.EdsDirectoryItemInfo itemInfo);

            if (itemInfoError != CanonEdsdkNative.EDS_ERR_OK || itemInfo.IsFolder != 0)
            {
                return false;
            }

            string extension = Path.GetExtension(itemInfo.SzFileName);
            if (!IsVideoExtension(extension))
            {
                return false;
            }

            itemReleased = true;

            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".mp4";
            }

            Directory.CreateDirectory(outputDirectory);
            string fileName = $"VIDEO-{DateTime.Now:yyyyMMdd-HHmmss-fff}{extension}";
            string outputPath = Path.Combine(outputDirectory, fileName);

            // Checked before downloading because the whole file must fit in one byte array, which
            // is limited to int.MaxValue bytes.
            if (itemInfo.Size > int.MaxValue)
            {
                pending.TrySetResult(new VideoCaptureResult(
                    false,
                    string.Empty,
                    "Camera video is larger than 2 GB. Please lower camera movie quality or reduce recording duration.",
                    string.Empty));
                ClearPendingVideo();
                return true;
            }

            uint streamError = CanonEdsdkNative.EdsCreateMemoryStream(itemInfo.Size, out nint stream);
            if (streamError != CanonEdsdkNative.EDS_ERR_OK)
            {
                pending.TrySetResult(new VideoCaptureResult(
                    false,
                    string.Empty,
                    $"EdsCreateMemoryStream video failed: 0x{streamError:X8} ({EdsdkError.Describe(streamError)})",
                    string.Empty));
                ClearPendingVideo();
                return true;
            }

            uint downloadError;
            try
            {
                downloadError = CanonEdsdkNative.EdsDownload(itemRef, itemInfo.Size, stream);
                if (downloadError == CanonEdsdkNative.EDS_ERR_OK)
                {
                    downloadError = CanonEdsdkNative.EdsDownloadComplete(itemRef);
                }

                if (downloadError == CanonEdsdkNative.EDS_ERR_OK)
                {
                    downloadError = CanonEdsdkNative.EdsGetLength(stream, out ulong dataLength);
                    if (downloadError == CanonEdsdkNative.EDS_ERR_OK)
                    {
                        // Checked again against the real stream length, which can differ from the
                        // size listed for the item.
                        if (dataLength > int.MaxValue)
                        {
                            pending.TrySetResult(new VideoCaptureResult(
                                false,
                                string.Empty,
                                "Camera video is larger than 2 GB. Please lower camera movie quality or reduce recording duration.",
                                string.Empty));
                            ClearPendingVideo();
                            return true;
                        }

                        downloadError = CanonEdsdkNative.EdsGetPointer(stream, out nint dataPointer);
                        if (downloadError == CanonEdsdkNative.EDS_ERR_OK && dataPointer != nint.Zero)
                        {
                            byte[] bytes = new byte[(int)dataLength];
                            Marshal.Copy(dataPointer, bytes, 0, bytes.Length);
                            File.WriteAllBytes(outputPath, bytes);
                        }
                    }
                }
            }
            finally
            {
                CanonEdsdkNative.EdsRelease(stream);
            }

            if (downloadError != CanonEdsdkNative.EDS_ERR_OK)
            {
                pending.TrySetResult(new VideoCaptureResult(
                    false,
                    string.Empty,
                    $"EdsDownload video failed: 0x{downloadError:X8} ({EdsdkError.Describe(downloadError)})",
                    string.Empty));
                ClearPendingVideo();
                return true;
            }

            // The saved path is passed twice; both fields carry the same file.
            pending.TrySetResult(new VideoCaptureResult(
                true,
                outputPath,
                "Downloaded real camera video from Canon",
                outputPath));

            ClearPendingVideo();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as a disk write failure, is turned into a failed result here, so
            // it never propagates back into the native callback.
            pending.TrySetResult(new VideoCaptureResult(false, string.Empty, ex.Message, string.Empty));
            ClearPendingVideo();
            return true;
        }
        finally
        {
            if (itemReleased)
            {
                CanonEdsdkNative.EdsRelease(itemRef);
            }
        }
    }

    private bool HasPendingVideo()
    {
        lock (_sync)
        {
            return _pendingVideo is not null;
        }
    }

    /// <summary>
    /// Compares the extension without regard to case, so ".MP4" and ".mp4" both count. A null or
    /// empty extension counts as not a movie.
    /// </summary>
    private static bool IsVideoExtension(string? extension)
    {
        return extension is not null &&
               (extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".m4v", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Repeats the still setup from ConnectAsync after a recording: saves go back to the host,
    /// capacity is sent again and live view is re-armed, so the next still arrives through a
    /// transfer request. All errors are ignored.
    /// </summary>
    private void RestoreStillCaptureMode()
    {
        if (_cameraRef == nint.Zero)
        {
            return;
        }

        try
        {
            uint saveToHost = CanonEdsdkNative.kEdsSaveTo_Host;
            CanonEdsdkNative.EdsSetPropertyData(
                _cameraRef,
                CanonEdsdkNative.kEdsPropID_SaveTo,
                0,
                sizeof(uint),
                ref saveToHost);

            CanonEdsdkNative.EdsCapacity capacity = new()
            {
                NumberOfFreeClusters = 0x7FFFFFFF,
                BytesPerSector = 4096,
                Reset = 1,
            };
            CanonEdsdkNative.EdsSetCapacity(_cameraRef, capacity);
            StartLiveView(new StringBuilder());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Safe to call repeatedly. The capture paths call it on several exits, sometimes after it has
    /// already run.
    /// </summary>
    private void ClearPendingCapture()
    {
        lock (_sync)
        {
            _pendingCapture = null;
            _pendingOutputDirectory = string.Empty;
            _pendingActNumber = 0;
        }
    }

    private void ClearPendingVideo()
    {
        lock (_sync)
        {
            _pendingVideo = null;
            _pendingVideoOutputDirectory = string.Empty;
        }
    }

    /// <summary>
    /// Produces a fixed 320x220 thumbnail with no aspect correction. Any decode failure, for
    /// example a file format GDI+ cannot read, returns null instead of throwing.
    /// </summary>
    private static Bitmap? TryCreatePreview(string filePath)
    {
        try
        {
            using Image image = Image.FromFile(filePath);
            // The thumbnail is drawn into a new bitmap, so the file is no longer held open once
            // the source image is disposed.
            return new Bitmap(image, new Size(320, 220));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Draws a 1280x720 placeholder with a title, a subtitle and a footer label. The caller owns
    /// the returned bitmap and must dispose it.
    /// </summary>
    private static Bitmap RenderStatusFrame(string title, string subtitle)
    {
        Bitmap image = new(1280, 720);
        using Graphics g = Graphics.FromImage(image);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using System.Drawing.Drawing2D.LinearGradientBrush background = new(
            new Rectangle(0, 0, image.Width, image.Height),
            Color.FromArgb(8, 13, 24),
            Color.FromArgb(42, 31, 66),
            25f);
        g.FillRectangle(background, 0, 0, image.Width, image.Height);
        using Pen border = new(Color.FromArgb(85, 91, 117), 4);
        // Inset by 28 px on every side, which gives a 1224x664 frame on the 1280x720 canvas.
        g.DrawRectangle(border, 28, 28, image.Width - 56, image.Height - 56);
        using Font titleFont = new("Segoe UI", 44, FontStyle.Bold);
        using Font subFont = new("Segoe UI", 22, FontStyle.Regular);
        using SolidBrush white = new(Color.White);
        using SolidBrush muted = new(Color.FromArgb(185, 202, 211, 228));
        g.DrawString(title, titleFont, white, 60, 70);
        g.DrawString(subtitle, subFont, muted, 64, 145);
        g.DrawString("EDSDK adapter", subFont, muted, 64, 610);
        return image;
    }
}
