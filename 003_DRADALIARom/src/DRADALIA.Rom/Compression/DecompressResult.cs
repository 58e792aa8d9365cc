namespace DRADALIA.Rom.Compression;

/// <summary>How much input a decompression consumed and how much output it produced.</summary>
public readonly record struct DecompressResult(int BytesRead, int BytesWritten);
