namespace Rendario.ImageProcessing.Interface.Raw.Enums
{
    // Both enums are cast by number to their RIPL and RawImage twins, so the members keep the
    // same order.
    public enum Reformat_Layout
    {
        Scale_Dynamic
    }

    public enum RawImageEncoding
    {
        INTEGER,
        FLOATING,
        COMPLEX
    }
}
