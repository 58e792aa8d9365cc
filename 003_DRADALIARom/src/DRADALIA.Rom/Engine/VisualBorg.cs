/*
 * Immutable value pair of two ints, Borg and Memory, compared field by field.
 */
namespace DRADALIA.Rom.Engine;

public readonly record struct VisualBorg(
    int Borg,
    int Memory);
