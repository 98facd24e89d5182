// Stand-in for the TesseractOCR package, which is not served here: an encoded image handed to
// Engine.Process.
namespace TesseractOCR.Pix;

public sealed class Image : IDisposable
{
    private Image(byte[] data) => Data = data;

    internal byte[] Data { get; }

    public static Image LoadFromMemory(byte[] data) => new(data);

    public void Dispose()
    {
    }
}
