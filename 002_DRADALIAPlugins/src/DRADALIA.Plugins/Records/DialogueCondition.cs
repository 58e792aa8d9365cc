using System.Globalization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// One bound of a <see cref="Dialogue"/> ladder: applies while the selector lands inside
/// [<see cref="Min"/>, <see cref="Max"/>]. A missing bound is open-ended.
/// </summary>
public sealed record DialogueRange(
	int Min,
	int? Max)
	{
	public bool Holds(int value) => Min <= value && (Max is null || value <= Max);
	}

/// <summary>
/// One leg of a dialogue's compiled condition: <see cref="Command"/> applied to its
/// <see cref="Value"/> or its <see cref="Target"/> record.
/// </summary>
public sealed record DialogueOp(
	DialogueCommand   Command,
	int?              Value  = null,
	RecordId?         Target = null)
	{
	/// <summary>The command's name plus its argument, for the compiled-condition diagnostic.</summary>
	public override string ToString() =>
		Command + "(" + (Target is { } record ? record.ToString() : Value?.ToString(CultureInfo.InvariantCulture)) + ")";
	}

public static class DialogueCommands
	{
	/// <summary>The commands usable as dialogue conditions.</summary>
	public static bool IsCondition(this DialogueCommand command) =>
		(int)command is >= 23 and <= 31;

	/// <summary>The commands usable as dialogue effects.</summary>
	public static bool IsEffect(this DialogueCommand command) =>
		(int)command is >= 32 and <= 58;

	/// <summary>The commands whose argument is a reference point.</summary>
	public static bool TakesRefPoint(this DialogueCommand command) =>
		command is DialogueCommand.CameraCutTo or DialogueCommand.CameraOn
			or DialogueCommand.CameraAngleTo or DialogueCommand.CameraPanTo
			or DialogueCommand.CameraSineTo
		|| (int)command is 17 or 18 or 40 or 41;
	}
