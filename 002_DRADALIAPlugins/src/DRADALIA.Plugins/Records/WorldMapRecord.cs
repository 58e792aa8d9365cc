
using System.Collections.Generic;
using System.Numerics;

namespace DRADALIA.Plugins.Records
{
    /// <summary>
    /// The MAP record: pulls together the pieces and towns that go into a map
    /// and assigns it an ID.
    /// </summary>
    public sealed record WorldMapRecord(
        RecordId Id,
        [property: KeyedList("Flag")] IReadOnlyList<MapPiece> Pieces,
        [property: KeyedList("Image")] IReadOnlyList<MapTown> Towns,
        RecordId Marker,
        RecordId MapSet,
        Vector2 Origin,
        int FirstColumn,
        Vector2 Step
    );

    /// <summary>
    /// A single large map-piece segment, part of the whole.
    /// </summary>
    public sealed record MapPiece(RecordId Flag, RecordId Image, int X, int Y);

    /// <summary>
    /// Represents a town/location image that is drawn on top of the map
    /// pieces at the given position.
    /// </summary>
    public sealed record MapTown(RecordId Image, int X, int Y);
}
