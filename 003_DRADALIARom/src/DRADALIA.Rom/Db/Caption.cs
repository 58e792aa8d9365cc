namespace DRADALIA.Rom.Db;

/// <summary>One line of a caption, shown from Start to End.</summary>
public sealed record Caption(short Start, short End, string Text);
