namespace DRADALIA.Plugins.Records;


/// <summary>A lens flare piece.</summary>
public sealed record FlarePiece(
    int Image,                          // image index
    float Distance,                     // position along the flare axis
    float Scale,                        // relative size of the flare piece
    Rgba Color);                        // tint
