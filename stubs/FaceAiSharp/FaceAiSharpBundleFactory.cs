// Stand-in for the FaceAiSharp package, which is not served here, and no served package detects
// faces. It keeps the members the server calls: the detector finds no faces, so no embedding is
// ever asked for and the server's people list stays empty.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FaceAiSharp;

public static class FaceAiSharpBundleFactory
{
    public static IFaceDetectorWithLandmarks CreateFaceDetectorWithLandmarks() => new NoModelFaceDetector();

    public static IFaceEmbeddingsGenerator CreateFaceEmbeddingsGenerator() => new NoModelEmbeddingsGenerator();

    private sealed class NoModelFaceDetector : IFaceDetectorWithLandmarks
    {
        public IReadOnlyCollection<FaceDetectorResult> DetectFaces(Image<Rgb24> image) => [];
    }

    private sealed class NoModelEmbeddingsGenerator : IFaceEmbeddingsGenerator
    {
        public void AlignFaceUsingLandmarks(Image<Rgb24> face, IReadOnlyList<PointF> landmarks)
            => throw new NotSupportedException("No face model is available.");

        public float[] GenerateEmbedding(Image<Rgb24> alignedFace)
            => throw new NotSupportedException("No face model is available.");
    }
}

public interface IFaceDetectorWithLandmarks
{
    IReadOnlyCollection<FaceDetectorResult> DetectFaces(Image<Rgb24> image);
}

public interface IFaceEmbeddingsGenerator
{
    void AlignFaceUsingLandmarks(Image<Rgb24> face, IReadOnlyList<PointF> landmarks);

    float[] GenerateEmbedding(Image<Rgb24> alignedFace);
}

/// <summary>One detected face: how sure the detector is (0 to 1) and its landmark points, if any.</summary>
public sealed record FaceDetectorResult(float Confidence, IReadOnlyList<PointF>? Landmarks);
