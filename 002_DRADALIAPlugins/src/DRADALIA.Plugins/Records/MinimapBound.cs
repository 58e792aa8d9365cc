/*
 * Positional record naming one minimap axis, with optional Below and Above limits that stay null
 * when omitted.
 */
namespace DRADALIA.Plugins.Records;

public sealed record MinimapBound(MinimapAxis Axis, float? Below = null, float? Above = null);
