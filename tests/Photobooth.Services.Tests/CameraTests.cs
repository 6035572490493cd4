/*
 * Drives the camera service through connect, exposure, live view, still capture, video and
 * dispose, checking both what the service returns and, through direct native reads, what the
 * camera actually holds. Each test builds its own service and disposes it with await using, so no
 * session carries over to the next test. Process-wide state, such as the EDSDK_CAMERAS environment
 * variable, is reset in a finally block. The helpers reach the first camera in the native list, so
 * a test can read or change properties without going through the service.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Photobooth.Services;
using Xunit;

namespace Photobooth.Services.Tests;

/// <summary>
/// Each job of the service against the EDSDK.dll stand-in in stubs/edsdk/. The stand-in is one
/// camera, so these tests sit in one class, which xunit runs as one collection, one test at a time.
/// </summary>
public class CameraTests
{
    /// <summary>
    /// Exported by the stand-in only, to read back what the camera received.
    /// </summary>
    [DllImport("EDSDK.dll")]
    private static extern uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, out uint outPropertyData);

    /// <summary>
    /// Fetches a fresh camera list and returns the handle at index 0, ignoring both status codes.
    /// The property helpers use this handle to read or set values directly on the camera.
    /// </summary>
    private static nint StandInCamera()
    {
        CanonEdsdkNative.EdsGetCameraList(out nint list);
        CanonEdsdkNative.EdsGetChildAtIndex(list, 0, out nint camera);
        return camera;
    }

    /// <summary>
    /// Reads one 4-byte property and fails the test unless the call returns 0, so a failed read can
    /// never pass as a value.
    /// </summary>
    private static uint CameraProperty(uint propertyId)
    {
        Assert.Equal(0u, EdsGetPropertyData(StandInCamera(), propertyId, 0, sizeof(uint), out uint value));
        return value;
    }

    /// <summary>
    /// Connects a new service and fails the test with the connection details as the message if
    /// connecting does not succeed. The caller owns disposal.
    /// </summary>
    private static async Task<CanonR50CameraService> ConnectedCamera()
    {
        CanonR50CameraService camera = new();
        CameraConnectionResult result = await camera.ConnectAsync(CancellationToken.None);
        Assert.True(result.Success, result.Details);
        return camera;
    }

    /// <summary>
    /// Returns a unique path under the temp folder without creating it, so a test can tell whether
    /// the service created the folder.
    /// </summary>
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task ConnectFindsTheCameraOrExplainsWhyNot()
    {
        // With the default setup the service must connect, and Details must log each native step
        // with its code in hex and a status text.
        await using (CanonR50CameraService camera = new())
        {
            CameraConnectionResult result = await camera.ConnectAsync(CancellationToken.None);
            Assert.True(result.Success, result.Details);
            Assert.Equal("เชื่อมต่อกล้อง Canon ผ่าน EDSDK แล้ว", result.Message);
            Assert.Contains("Device: Canon EOS R50", result.Details);
            Assert.Contains("EdsOpenSession: 0x00000000 (OK)", result.Details);
            Assert.Contains("EdsSetPropertyData EVF output=PC: 0x00000000 (OK)", result.Details);
            Assert.True(camera.IsConnected);
        }

        // Setting EDSDK_CAMERAS to "0" makes the native side list no camera. Connect must then
        // fail with a checklist and leave the service disconnected.
        Environment.SetEnvironmentVariable("EDSDK_CAMERAS", "0");
        try
        {
            await using CanonR50CameraService camera = new();
            CameraConnectionResult result = await camera.ConnectAsync(CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal("ไม่พบกล้อง Canon ผ่าน EDSDK", result.Message);
            Assert.Contains("Camera count: 0", result.Details);
            Assert.Contains("Checklist:", result.Details);
            Assert.False(camera.IsConnected);
        }
        finally
        {
            // Cleared in finally so that later tests in the same process see the default camera
            // again.
            Environment.SetEnvironmentVariable("EDSDK_CAMERAS", null);
        }
    }

    [Fact]
    public async Task ExposureReachesTheCameraAsMappedCodesAndUnmappedValuesAreNotSent()
    {
        await using CanonR50CameraService camera = await ConnectedCamera();

        // Known values are translated to codes and written at once. Each read below checks the
        // code the camera holds for one of the three property ids.
        camera.Tv = "1/125";
        camera.Av = "f/2.8";
        camera.Iso = "400";
        Assert.Equal(0x70u, CameraProperty(0x406));
        Assert.Equal(0x18u, CameraProperty(0x405));
        Assert.Equal(0x58u, CameraProperty(0x402));

        // These texts have no mapped code. The service still stores the text, but the camera keeps
        // the codes written above because nothing is sent.
        camera.Tv = "1/125s";
        camera.Iso = "AUTO";
        Assert.Equal("1/125s", camera.Tv);
        Assert.Equal(0x70u, CameraProperty(0x406));
        Assert.Equal(0x58u, CameraProperty(0x402));
    }

    [Fact]
    public async Task LiveViewGivesTheCamerasFrame()
    {
        await using CanonR50CameraService camera = await ConnectedCamera();

        using Bitmap frame = await camera.GetPreviewFrameAsync(CancellationToken.None);

        // The frame must have the camera's 480x320 size, not the 1280x720 frame returned while
        // disconnected, and no live-view error may be recorded.
        Assert.Equal(new Size(480, 320), frame.Size);
        Assert.Equal(string.Empty, camera.LastLiveViewError);
    }

    [Fact]
    public async Task CaptureSavesTheStillWithAPreview()
    {
        string folder = NewFolder();
        await using CanonR50CameraService camera = await ConnectedCamera();

        CaptureResult result = await camera.CaptureAsync(folder, 3, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal(folder, Path.GetDirectoryName(result.FilePath));
        // The name is "ACT-", then the number passed to CaptureAsync (3 here), then a date, a time
        // and a three-digit millisecond stamp, with a .JPG extension.
        Assert.Matches(@"^ACT-3-\d{8}-\d{6}-\d{3}\.JPG$", Path.GetFileName(result.FilePath));
        using (Image still = Image.FromFile(result.FilePath))
        {
            Assert.Equal(new Size(480, 320), still.Size);
        }
        // The preview is a separate, smaller 320x220 image, not the saved still itself.
        Assert.NotNull(result.Preview);
        Assert.Equal(new Size(320, 220), result.Preview!.Size);

        // With SaveTo=Camera the still stays on the card, so only the cancel ends the wait.
        uint saveToCamera = CanonEdsdkNative.kEdsSaveTo_Camera;
        // Sets the save target directly on the camera, so the service's own setting is overridden
        // for the next capture.
        CanonEdsdkNative.EdsSetPropertyData(StandInCamera(), CanonEdsdkNative.kEdsPropID_SaveTo, 0, sizeof(uint), ref saveToCamera);
        using CancellationTokenSource cancel = new(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => camera.CaptureAsync(folder, 4, cancel.Token));
    }

    [Fact]
    public async Task VideoIsDownloadedAndStillModeRestored()
    {
        string folder = NewFolder();
        await using CanonR50CameraService camera = await ConnectedCamera();

        VideoCaptureResult result = await camera.RecordVideoAsync(folder, TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // Videos go into a CameraVideo subfolder with a VIDEO- timestamped .MP4 name. RawFilePath
        // equals FilePath, so no second, converted file is reported.
        Assert.Equal(Path.Combine(folder, "CameraVideo"), Path.GetDirectoryName(result.FilePath));
        Assert.Matches(@"^VIDEO-\d{8}-\d{6}-\d{3}\.MP4$", Path.GetFileName(result.FilePath));
        Assert.Equal(result.FilePath, result.RawFilePath);
        Assert.True(new FileInfo(result.FilePath).Length > 0);
        // After recording, both properties must read 2 again, which the test takes as still mode
        // being restored.
        Assert.Equal(2u, CameraProperty(CanonEdsdkNative.kEdsPropID_SaveTo));
        Assert.Equal(2u, CameraProperty(CanonEdsdkNative.kEdsPropID_Evf_OutputDevice));

        // A zero duration is refused with a failed result and a message rather than an exception,
        // even on a connected camera.
        VideoCaptureResult refused = await camera.RecordVideoAsync(folder, TimeSpan.Zero, CancellationToken.None);
        Assert.False(refused.Success);
        Assert.Equal("Video duration must be greater than 0 seconds", refused.Message);
    }

    [Fact]
    public async Task DisposeReleasesTheCamera()
    {
        CanonR50CameraService camera = await ConnectedCamera();

        // Once DisposeAsync has run, the service reports itself disconnected. A capture then fails
        // with the same message a never-connected service gives.
        await camera.DisposeAsync();

        Assert.False(camera.IsConnected);
        CaptureResult result = await camera.CaptureAsync(NewFolder(), 1, CancellationToken.None);
        Assert.False(result.Success);
        Assert.Equal("ยังไม่ได้เชื่อมต่อกล้อง Canon", result.Message);
    }
}
