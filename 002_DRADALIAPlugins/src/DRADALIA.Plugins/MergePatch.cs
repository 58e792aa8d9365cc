using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace DRADALIA.Plugins;

/// JSON-merge-patch (RFC 7396) of a loosely typed patch onto a JSON object, generalised with one
/// DRADALIA extension: a list that names a KeyedList merges by element instead of by replacement — an
/// element whose keys match an existing one is merged into it, one whose keys are new is added, and an
/// element carrying RemoveField: true is deleted.
public static class MergePatch
{
    /// The patch token that removes an element of a keyed list.
    public const string RemoveField = "$remove";

    /// Merge patch with nested keyed lists, driven by the element type's own property shapes
    /// through RecordSchema. touched is called with the path of each field the patch merged,
    /// fields inside keyed elements named by their key (dialogue.nodes[n4].text).
    public static void Apply(JsonObject target, JsonObject patch, Type type, Action<string> touched)
    {
        Apply(target, patch, type, "", touched, null);
    }

    /// skip names fields at this level to leave alone: a keyed element's key fields, which are
    /// its identity, and RemoveField, which has its own meaning there.
    private static void Apply(
        JsonObject target, JsonObject patch, Type? type, string prefix,
        Action<string> touched, IReadOnlyList<string>? skip)
    {
        foreach (var (field, value) in patch)
        {
            if (skip is not null && skip.Contains(field)) continue;
            var path = prefix + field;
            var property = RecordSchema.Find(type, field);
            var keyed = property?.Keyed;
            // Keyed merging needs an existing array in the target. If the target has none, the
            // patch list falls through to Merge and replaces the field wholesale.
            if (keyed is not null
                && value is JsonArray elements
                && target[field] is JsonArray existing)
            {
                foreach (var element in elements) ApplyElement(existing, element, keyed, path, touched);
                continue;
            }

            // Recursing through Apply keeps nested keyed lists keyed. A field unknown to
            // RecordSchema goes to plain Merge, where lists are always replaced.
            if (value is JsonObject nested && target[field] is JsonObject existingNested
                && property is not null)
            {
                // The concrete type comes from the existing object, so its own fields are
                // recognised.
                Apply(existingNested, nested, RecordSchema.Concrete(property.Type, existingNested),
                    path + ".", touched, null);
            }
            else
            {
                Merge(target, field, value);
            }
            touched(path);
        }
    }

    private static void ApplyElement(
        JsonArray existing, JsonNode? element, RecordSchema.KeyedList keyed, string path,
        Action<string> touched)
    {
        if (element is not JsonObject patch || keyed.KeyOf(patch) is not { } key)
            throw new InvalidDataException(
                $"{path} is a list keyed by {keyed.Describe}: each element of a patch is an " +
                $"object with {(keyed.Keys.Count == 1 ? "it" : "them")}.");

        var elementPath = path + "[" + key + "]";
        var index = -1;
        // The first element with a matching key wins, so with duplicate keys only the first is
        // merged or removed.
        for (var i = 0; i < existing.Count && index < 0; i++)
            if (keyed.KeyOf(existing[i]) == key) index = i;

        // Only a JSON boolean true removes. A string "true" or 1 leaves the element to be merged
        // or added.
        var remove = patch[RemoveField] is JsonValue removeFlag
            && removeFlag.TryGetValue<bool>(out var removes) && removes;
        if (remove)
        {
            // Removing a key that is absent changes nothing but is still reported as touched.
            if (index >= 0) existing.RemoveAt(index);
        }
        else if (index < 0)
        {
            // A JsonNode can have only one parent, so the patch element is cloned before it joins
            // the target.
            var added = (JsonObject)patch.DeepClone();
            added.Remove(RemoveField);
            existing.Add(added);
        }
        else
        {
            var prototype = (JsonObject)existing[index]!;
            // Key fields are skipped, so a patch can never change an element's identity.
            Apply((JsonObject)existing[index]!, patch, RecordSchema.Concrete(keyed.ElementType, prototype),
                elementPath + ".", touched, [.. keyed.Keys, RemoveField]);
            // A merged element reports each of its fields instead of itself.
            return;
        }

        touched(elementPath);
    }

    /// One field of merge patch: null removes it, an object recurses, anything else replaces.
    /// Unknown fields are added or overwritten.
    private static void Merge(JsonObject target, string field, JsonNode? patch)
    {
        if (patch is null)
        {
            target.Remove(field);
        }
        else if (patch is JsonObject patchChild)
        {
            if (target[field] is not JsonObject targetChild)
                target[field] = targetChild = new JsonObject();
            foreach (var (key, child) in patchChild) Merge(targetChild, key, child);
        }
        else
        {
            target[field] = patch.DeepClone();
        }
    }
}
