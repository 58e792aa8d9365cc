using System.Reflection;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>Every kind of map object, by the name its JSON <c>type</c> gives it, in the order <see cref="MapObject"/> lists them.</summary>
public static class MapObjectKinds
{
    public static IReadOnlyList<(Type Type, string Name)> All { get; } =
        [.. typeof(MapObject).GetCustomAttributes<JsonDerivedTypeAttribute>().Select(d => (d.DerivedType, (string)d.TypeDiscriminator!))];
}
