using System.Drawing;
using System.Drawing.Imaging;
using Photobooth.Services;

// Uses the camera service as a photobooth does: connect, set exposure, show live view, take a
// still, record a video, release the camera.
// Arguments, each optional: output folder, video seconds, Tv, Av, Iso.
string outputDirectory = args.Length > 0 ? args[0] : "out";
int videoSeconds = args.Length > 1 ? int.Parse(args[1]) : 2;

await using CanonR50CameraService camera = new();
CameraConnectionResult connection = await camera.ConnectAsync(CancellationToken.None);
Console.WriteLine(connection.Message);
Console.WriteLine(connection.Details);
if (!connection.Success)
{
    return 1;
}

camera.Tv = args.Length > 2 ? args[2] : "1/125";
camera.Av = args.Length > 3 ? args[3] : "f/2.8";
camera.Iso = args.Length > 4 ? args[4] : "400";
Console.WriteLine($"Tv {camera.Tv}, Av {camera.Av}, ISO {camera.Iso}");

Directory.CreateDirectory(outputDirectory);
using (Bitmap frame = await camera.GetPreviewFrameAsync(CancellationToken.None))
{
    string previewPath = Path.Combine(outputDirectory, "preview.png");
    frame.Save(previewPath, ImageFormat.Png);
    Console.WriteLine($"Live view: {frame.Width}x{frame.Height} saved as {previewPath}");
}

CaptureResult still = await camera.CaptureAsync(outputDirectory, 1, CancellationToken.None);
still.Preview?.Dispose();
Console.WriteLine($"Still: {still.Success} {still.FilePath} {still.Message}");

VideoCaptureResult video = await camera.RecordVideoAsync(outputDirectory, TimeSpan.FromSeconds(videoSeconds), CancellationToken.None);
Console.WriteLine($"Video: {video.Success} {video.FilePath} {video.Message}");
return 0;
