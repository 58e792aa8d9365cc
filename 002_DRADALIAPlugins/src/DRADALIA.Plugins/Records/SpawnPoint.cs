using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>One spawn location.</summary>
public sealed record SpawnPoint(int Portal, int Row, int Column, Vector2 Position);
