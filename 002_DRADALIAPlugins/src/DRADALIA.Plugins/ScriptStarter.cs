namespace DRADALIA.Plugins;

/// One thing that starts a script: the script, and the record that starts it.
public sealed record ScriptStarter(RecordId Script, RecordId By, int? At = null);
