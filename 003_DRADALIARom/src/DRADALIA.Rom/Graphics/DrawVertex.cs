namespace DRADALIA.Rom.Graphics;

/// <summary>
/// A <see cref="Draw"/> and <see cref="Vertex"/> id.
/// </summary>
/// <param name="Draw">Index of the draw mesh this vertex belongs to.</param>
/// <param name="Vertex">Index of the vertex.</param>
public readonly record struct DrawVertex(int Draw, int Vertex);
