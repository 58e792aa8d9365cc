/*
 * Value-equal pair of integer Start and End positions describing a sample loop.
 */
namespace DRADALIA.Plugins.Records;

public sealed record SampleLoop(int Start, int End);
