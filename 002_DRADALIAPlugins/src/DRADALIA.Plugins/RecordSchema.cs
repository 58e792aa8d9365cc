using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins;

/// <summary>Shape metadata for the records plugins read and write.
///
/// Reflection on the model types stays internal; what leaves this
/// file is the JSON property name of every record property and the
/// element shape of every keyed list.</summary>
public static class RecordSchema {
    /// <summary>
    /// Example: "a1:b_2/x/y" matches: lowercase words either side of the colon, then a slash and at
    /// least one character.
    /// </summary>
    public const string IdPattern = "^[a-z0-9_]+:[a-z0-9_]+/.+$";

    public sealed record KeyedList(Type ElementType, IReadOnlyList<string> Keys) {
        /// The element's key within its list: the key properties' JSON forms joined
        /// together. Null when the element is missing one.
        public string KeyOf(JsonNode element) {
            if(element is not JsonObject value)
                return null;

            // One part is kept per key, in declared order; a missing or non-scalar key makes the
            // whole key null.
            string[] parts = new string[this.Keys.Count];
            for(int i = 0; i < parts.Length; i++) {
                if(value[this.Keys[i]] is not JsonValue key)
                    return null;

                // String keys go in as their text and other values as their JSON text, so ("a", 3)
                // gives "a" and "3".
                parts[i] = key.TryGetValue<string>(out string text)
                    ? text
                    : key.ToJsonString();
            }
            // Parts are joined in Keys order, so ("a", "3") becomes "a,3".
            return string.Join(',', parts);
        }

        /// The key in words, for the messages a reader reads.
        public string Describe => this.Keys.Count == 1
            ? this.Keys[0]
            : string.Join(", ", this.Keys.Take(this.Keys.Count - 1))
                + " and " + this.Keys[^1];
    }

    public sealed record Property(string Name, Type Type, KeyedList Keyed);

    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, Property>> _properties = new();

    /// <summary>
    /// The result is cached per type for the process. The factory may run more than once under
    /// contention, but it always builds the same map.
    /// </summary>
    public static IReadOnlyDictionary<string, Property> Properties(Type type) => _properties.GetOrAdd(type, t => {
        JsonTypeInfo info = PluginJson.Options.GetTypeInfo(t);
        // Lists, primitives and other non-object types have no properties, so Find returns null
        // for any name on them.
        if(info.Kind != JsonTypeInfoKind.Object)
            return new Dictionary<string, Property>(StringComparer.Ordinal);

        Dictionary<string, Property> result = new(StringComparer.Ordinal);
        foreach(JsonPropertyInfo property in info.Properties) {
            KeyedListAttribute keyed = property.AttributeProvider?
                .GetCustomAttributes(typeof(KeyedListAttribute), true)
                .OfType<KeyedListAttribute>()
                .FirstOrDefault();

            KeyedList list = null;
            if(keyed != null) {
                Type element = ElementType(property.PropertyType)
                    ?? throw new InvalidOperationException($"{t.Name}.{property.Name} is marked keyed but isn't a list.");

                // Keys are given as member names and stored as JSON names, because KeyOf reads the
                // serialised element. An unknown member throws on the first lookup of the owning
                // type.
                list = new KeyedList(element, [.. keyed.Keys.Select(k => JsonName(element, k))]);
            }

            result[property.Name] = new Property(property.Name, property.PropertyType, list);
        }
        return result;
    });

    public static Property Find(Type type, string name) => type == null ? null : Properties(type).GetValueOrDefault(name);

    /// The concrete type a body describes, read from its discriminator, or the
    /// type itself when it isn't polymorphic or names nothing we know.
    public static Type Concrete(Type type, JsonObject json) {
        JsonTypeInfo info = PluginJson.Options.GetTypeInfo(type);
        JsonPolymorphismOptions polymorphism = info.PolymorphismOptions;
        if(polymorphism == null)
            return type;

        string discriminator = json[polymorphism.TypeDiscriminatorPropertyName] is JsonValue value
            && value.TryGetValue<string>(out string text)
            ? text : null;

        foreach(JsonDerivedType derived in polymorphism.DerivedTypes) {
            // The first derived type whose discriminator equals the body's string wins.
            if(derived.TypeDiscriminator as string == discriminator)
                return derived.DerivedType;
        }
        return type;
    }

    /// The derived types a base lists as its possibilities, discriminator first.
    public static IReadOnlyList<(string discriminator, Type type)> DerivedTypes(Type type) =>
        PluginJson.Options.GetTypeInfo(type).PolymorphismOptions is { DerivedTypes: var derived }
            ? [.. derived.Select(d => ((string)d.TypeDiscriminator, d.DerivedType))]
            : [];

    /// The type of a list's elements, or null when the type isn't a list at all.
    /// Strings are deliberately not lists here even though they are sequences.
    public static Type ElementType(Type type) {
        if(type == typeof(string))
            return null;

        // A type that is itself IEnumerable<T> isn't among its own interfaces, so it is checked
        // first. Otherwise the first IEnumerable<> interface found decides, so a dictionary yields
        // KeyValuePair elements.
        Type enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        return enumerable?.GetGenericArguments()[0];
    }

    private static string JsonName(Type type, string member) {
        JsonTypeInfo info = PluginJson.Options.GetTypeInfo(type);
        // This matches on the CLR member name through the attribute provider, not on the JSON
        // name.
        return info.Properties.FirstOrDefault(p => (p.AttributeProvider as MemberInfo)?.Name == member)?.Name
            ?? throw new InvalidOperationException($"{type.Name} has no member {member} to key a list by.");
    }

    /// The JSON Schema a record schema call returns: the data shape, annotated with the
    /// keyed lists so a reader knows which key each list carries. `patch` is the variant
    /// a save takes: the id gives way to a required patch id, nothing else is required,
    /// and a keyed list's element may flag a $remove.
    public static JsonObject JsonSchema(Type type, bool patch = false) {
        JsonSchemaExporterOptions options = new() {
            TreatNullObliviousAsNonNullable = true,
            TransformSchemaNode = (context, node) => Transform(context, node, patch),
        };
        JsonObject schema = (JsonObject)JsonSchemaExporter.GetJsonSchemaAsNode(PluginJson.Strict, type, options);
        // The root must be an object schema with properties. Listing $schema lets a document name
        // its schema and still validate.
        schema["properties"].AsObject().Insert(0, "$schema", new JsonObject {
            ["type"] = "string",
        });

        if(patch) {
            // Loosening runs before the patch id is inserted and "required" is set, so the patch
            // id stays a non-nullable required string.
            Loosen(schema);
            schema["properties"].AsObject().Remove("id");
            // Index 1 places the patch id right after $schema.
            schema["properties"].AsObject().Insert(1, "patch", IdSchema(false));
            schema["required"] = new JsonArray("patch");
        }

        schema.Insert(0, "$schema", (JsonNode)"https://json-schema.org/draft/2020-12/schema");
        return schema;
    }

    private static JsonNode Transform(JsonSchemaExporterContext context, JsonNode node, bool patch) {
        Type type = context.TypeInfo.Type;
        // A Nullable<T> is unwrapped so it gets the same shape as T, with null added.
        bool nullable = Nullable.GetUnderlyingType(type) != null;
        type = Nullable.GetUnderlyingType(type) ?? type;

        if(type == typeof(RecordId))
            return IdSchema(nullable);

        if(type == typeof(Vector3) || type == typeof(Vector2))
            return Tuple(type == typeof(Vector3) ? 3 : 2, new JsonObject {
                ["type"] = "number",
            }, nullable);

        if(type == typeof(Rgba))
            return Tuple(4, new JsonObject {
                ["type"] = "integer",
                ["minimum"] = 0,
                ["maximum"] = 255,
            }, nullable);

        if(node is JsonObject schema) {
            // A list whose elements may be null says so on its items.
            if(schema["items"] is JsonObject items && context.PropertyInfo?.AttributeProvider is PropertyInfo property
                && new NullabilityInfoContext().Create(property) is { } optionality
                && (optionality.ElementType ?? optionality.GenericTypeArguments.FirstOrDefault()) is { ReadState: NullabilityState.Nullable })
                AllowNull(items);

            // A property with a default isn't missing when it's absent, and declaring it
            // required would make a schema reject a request the reader would answer.
            if(context.TypeInfo.Kind == JsonTypeInfoKind.Object
                && schema["properties"] is JsonObject properties) {
                // The exporter's own required list is replaced by the properties marked
                // IsRequired; an empty list is dropped rather than kept as [].
                JsonNode[] required = [
                    .. context.TypeInfo.Properties
                        .Where(p => p.IsRequired)
                        .Select(p => (JsonNode)p.Name),
                ];

                if(required.Length > 0)
                    schema["required"] = new JsonArray(required);
                else
                    schema.Remove("required");
            }

            if(context.TypeInfo.PolymorphismOptions is { } polymorphism
                && schema["anyOf"] is JsonArray variants) {
                // Only the branches told apart by a discriminator constant are kept.
                for(int i = variants.Count - 1; i >= 0; i--) {
                    if(variants[i]?["properties"]?[polymorphism.TypeDiscriminatorPropertyName]?["const"] == null)
                        variants.RemoveAt(i);
                }
            }

            // Transform runs while the exporter builds each node, before Loosen. The flag goes on
            // every anyOf branch of the items, or on the items themselves when they aren't
            // polymorphic.
            if(patch && context.PropertyInfo?.AttributeProvider?.IsDefined(typeof(KeyedListAttribute), true) == true && schema["items"] is JsonObject keyedItems) {
                // A patch may delete a keyed list's element with $remove.
                foreach(JsonObject variant in keyedItems["anyOf"] is JsonArray anyOf ? anyOf.OfType<JsonObject>() : (IEnumerable<JsonObject>)[keyedItems])
                    if(variant["properties"] is JsonObject variantProperties)
                        variantProperties.Insert(0, "$remove", new JsonObject {
                            ["type"] = "boolean",
                        });
            }
        }

        return node;
    }

    /// A record id: a string matching IdPattern.
    private static JsonObject IdSchema(bool nullable) => new() {
        ["type"] = (JsonNode)(nullable
            ? new JsonArray("string", "null")
            : "string"),
        ["pattern"] = RecordSchema.IdPattern,
    };

    /// A fixed-size tuple spelled as the array it serialises to.
    private static JsonObject Tuple(int count, JsonObject item, bool nullable) => new() {
        ["type"] = (JsonNode)(nullable
            ? new JsonArray("array", "null")
            : "array"),
        ["items"] = item,
        ["minItems"] = count,
        ["maxItems"] = count,
    };

    /// A save accepts what a read returns and a little less: none of it required,
    /// since a save fills in what it is handed rather than demanding all of it.
    private static void Loosen(JsonObject schema) {
        schema.Remove("required");

        if(schema["properties"] is JsonObject properties) {
            foreach((string name, JsonNode value) in properties) {
                // $remove is skipped so it keeps accepting only booleans, never null.
                if(value is not JsonObject property || name == "$remove")
                    continue;
                // A null entry is a removal in patches, so every field accepts null.
                AllowNull(property);
                Loosen(property);
            }
        }

        // The branches are copied first, because Loosen edits the nodes it walks.
        foreach(JsonObject variant in schema["anyOf"] is JsonArray anyOf ? anyOf.OfType<JsonObject>().ToList() : [])
            Loosen(variant);

        if(schema["items"] is JsonObject items)
            Loosen(items);
    }

    /// Adds null to a datum's alternatives: to its type where it has one, otherwise
    /// to its enum.
    private static void AllowNull(JsonObject property) {
        if(property["type"] is JsonValue single) {
            // A non-string type, or one already "null", is left as it is.
            if(!single.TryGetValue<string>(out string type) || type == "null")
                return;
            property["type"] = new JsonArray(type, "null");
        } else if(property["type"] is JsonArray many) {
            if(!many.Any(t => (string)t == "null"))
                many.Add("null");
        } else if(property["type"] == null && property["enum"] is JsonArray choices && !choices.Any(v => v == null)) {
            // No type to widen, so null joins the enum.
            choices.Add(null);
        }
    }
}
