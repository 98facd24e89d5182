// Stand-in for the TesseractOCR package, which is not served here: the engine mode the server
// passes. RapidOcrNet has one engine, so every mode runs the same way.
namespace TesseractOCR.Enums;

public enum EngineMode
{
    Default
}
