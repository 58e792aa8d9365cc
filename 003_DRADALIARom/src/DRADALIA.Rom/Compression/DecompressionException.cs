namespace DRADALIA.Rom.Compression;

/// <summary>A compressed stream that overran its input or output, or referenced data before its start.</summary>
public sealed class DecompressionException : System.IO.IOException
{
    public DecompressionException(string message)
        : base(message)
    {
    }
}
