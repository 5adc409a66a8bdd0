/*
 * Lists the OCR engines a caller can choose, with explicit values 0 and 2.
 */
namespace Galrarel.Shared.Ocr;

public enum OcrEngineChoice
{
    Windows = 0,
    PpOcrV6 = 2,
}
