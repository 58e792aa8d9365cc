using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor
{
    /// <summary>What an object in a map's list is, for everywhere the editor lists them or shows where they are, and finding
    /// an object's JSON in its map.</summary>
    public static class MapObjects
    {
        /// <summary>One kind of object as the editor knows it: its name, and the colour it is drawn in.</summary>
        public sealed record Kind(string Name, Color Colour);

        /// <summary>The colours the kinds are drawn in on a map and labelled with in the object list.</summary>
        private static readonly Dictionary<Type, Color> Colours = new()
        {
            [typeof(SceneObject)] = Color.FromHtml("#8d99ae"),
            [typeof(ContainerObject)] = Color.FromHtml("#f4c542"),
            [typeof(LightObject)] = Color.FromHtml("#fff4a8"),
            [typeof(SoundObject)] = Color.FromHtml("#6ec6ff"),
            [typeof(WanderNodeObject)] = Color.FromHtml("#9be38b"),
            [typeof(MonsterPartyObject)] = Color.FromHtml("#ff5c5c"),
            [typeof(ReferencePointObject)] = Color.FromHtml("#c792ea"),
            [typeof(TeleporterObject)] = Color.FromHtml("#00e5c0"),
            [typeof(CameraObject)] = Color.FromHtml("#ff9f43"),
            [typeof(DialogueObject)] = Color.FromHtml("#ff7ad9"),
            [typeof(TriggerObject)] = Color.FromHtml("#7f8cff"),
            [typeof(SavePointObject)] = Color.FromHtml("#ffffff"),
        };

        /// <summary>Every kind of object, in the order the format's catalogue lists them, grey where no colour is set.</summary>
        public static readonly IReadOnlyList<(Type Type, Kind Kind)> Kinds = MapObjectKinds.All
            .Select(k => (k.Type, new Kind(k.Name, Colours.GetValueOrDefault(k.Type, Godot.Colors.Gray)))).ToArray();

        /// <summary>An object's kind, or for a kind this editor doesn't know, one drawn grey and named after its type.</summary>
        public static Kind KindOf(MapObject o) => Kinds.FirstOrDefault(k => k.Type == o.GetType()).Kind ?? new Kind(o.GetType().Name, Godot.Colors.Gray);

        /// <summary>The JSON object in a voxel's map's objects whose index is the voxel's, or null when the map has no objects
        /// or none of them is that one.</summary>
        public static JsonObject Json(PluginSet plugins, RecordId voxel)
        {
            int index = MapRecord.IndexOf(voxel);
            // Null carries through when the map has no JSON, no "objects" key, or "objects" isn't
            // an array, so each case returns null rather than throwing.
            var objects = plugins.GetJson(MapRecord.MapOf(voxel))?["objects"] as JsonArray;
            // Matching is by each entry's "index" value, not its position in the array. Entries
            // that aren't JSON objects are skipped, and an entry with no "index" never matches. If
            // two entries share the voxel's index, the first one in the array is returned.
            return objects?.OfType<JsonObject>().FirstOrDefault(o => (int?)o["index"] == index);
        }
    }
}
