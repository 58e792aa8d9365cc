namespace DRADALIA.Plugins;

/// One edge of a Quest's own state-machine graph.
public sealed record QuestEdge(RecordId From, RecordId To, FlagRole Role, FlagAccess Access);
