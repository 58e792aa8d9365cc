/*
 * Immutable filter holding an optional list of entity ids and an optional list of categories, both
 * null by default.
 */
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Numerics;
using System.Text.Json.Serialization;
using System.Buffers;
using System.Text.Encodings.Web;
namespace DRADALIA.Plugins.Records
{
    /// <summary>
    /// Equality compares both lists by reference, so filters with equal contents but separate lists
    /// are not equal.
    /// </summary>
    public sealed record TargetFilter(IReadOnlyList<RecordId>? Entities = null, IReadOnlyList<EntityCategory>? NotCategories = null);
}
