/*
 * Checks the service with no connection: capture fails without touching the disk, preview falls
 * back to a fixed 1280x720 frame, and EdsdkError turns result codes into text.
 */
using System.Drawing;
using Photobooth.Services;
using Xunit;

namespace Photobooth.Services.Tests;

/// <summary>
/// What the service does before any camera is connected, and the rules of its error texts.
/// </summary>
public class OfflineTests
{
    [Fact]
    public async Task CaptureBeforeConnectIsRefusedAndWritesNoFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        await using CanonR50CameraService camera = new();

        CaptureResult result = await camera.CaptureAsync(folder, 1, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("ยังไม่ได้เชื่อมต่อกล้อง Canon", result.Message);
        Assert.Null(result.Preview);
        // The folder must not exist afterwards, so the refusal happens before any directory is
        // created.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task PreviewBeforeConnectIsTheStatusFrame()
    {
        await using CanonR50CameraService camera = new();

        using Bitmap frame = await camera.GetPreviewFrameAsync(CancellationToken.None);

        Assert.Equal(new Size(1280, 720), frame.Size);
    }

    [Fact]
    public void ErrorTextsNameKnownCodesAndShowOthersInHex()
    {
        // Known codes get a name; any other code is shown as 0x followed by eight hex digits.
        Assert.Equal("Unknown EDSDK error 0x0000ABCD", EdsdkError.Describe(0x0000ABCD));
        Assert.Equal("Object not ready", EdsdkError.Describe(0x0000A102));
        // Step joins the call name, the code as eight-digit hex, and its description in
        // parentheses.
        Assert.Equal("EdsOpenSession: 0x00000021 (Device busy)", EdsdkError.Step("EdsOpenSession", 0x21));
    }
}
