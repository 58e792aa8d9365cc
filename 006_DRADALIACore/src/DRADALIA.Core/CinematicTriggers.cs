using DRADALIA.Plugins.Records;
namespace DRADALIA.Core;
/// <summary>一次过片显示：放映机与电影记录。</summary>
public sealed record CinematicShowing(
	Cinematics.CinematicPlayer Player,
	bool FromTheatre) {
	/// <summary>放映机正在放的电影记录。</summary>
	public CinematicRecord Record => Player.Cinematic;
}
/// <summary>一次演职员表显示。</summary>
public sealed record CreditsShowing(Ui.CreditsRoll Roll, bool FromMenu) {
	/// <summary>卷轴是否为片尾卷轴。</summary>
	public bool Ending => Roll.Ending;
}
