/*
 * Builds where a session begins: map set, chunk, local position, horizontal facing, a set-down
 * flag and an optional camera mode. For uses the game's saved place when there is one and
 * otherwise the new-game arrival. In keeps this start when the map set ids match, and otherwise
 * takes the new-game start with the set swapped in.
 */
using System.Numerics;
using DRADALIA.Core.Cameras;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;
namespace DRADALIA.Core;
/// <summary>一局游戏的起点：地图套、格子、站位、视角，以及开局是否把站位落到地面。</summary>
public sealed record GameStart(
	MapSetRecord Set,
	string Chunk,
	Vector3 Local,
	Vector2 Heading,
	bool SetDown,
	CameraMode? Camera = null) {
	/// <summary>由朝向角得到水平面朝向向量——角度为零时朝 -Z。</summary>
	public static Vector2 Facing(float yaw) =>
		new(-MathF.Sin(yaw), -MathF.Cos(yaw));
	/// <summary>新局的起点：载入得到的地图套与初始格子，脚下点落在地面，朝向角为零。</summary>
	public static GameStart OfNewGame(PluginSet plugins) {
		// The new-game location is resolved by Arrival into a tuple of set, chunk and local
		// position.
		var (set, chunk, local) = GameSession.Arrival(plugins, GameSession.NewGame(plugins));
		// Facing(0f) gives (0, -1), facing -Z. SetDown is true, so the new-game position is placed
		// onto the ground.
		return new GameStart(set, chunk, local, Facing(0f), true);
	}
	/// <summary>记录点的起点：用存档里的地图套、格子、站位与视角，不落地。</summary>
	public static GameStart OfSave(PluginSet plugins, SavePlace place) => new(
		plugins.Get<MapSetRecord>(place.MapSet),
		place.Chunk,
		place.Position,
		place.Heading,
		false);
	/// <summary>当局游戏现在该从哪里开起：有保存点读它，没有保存点才退到新局默认开局。</summary>
	public static GameStart For(GameState game) =>
		game.Place is { } place
			? OfSave(game.Plugins, place)
			: OfNewGame(game.Plugins);
	/// <summary>换到另一套地图套：同一套原样返回，否则取新局起点并换上该套。</summary>
	public GameStart In(PluginSet plugins, MapSetRecord set) =>
		Set.Id == set.Id
			? this
			: OfNewGame(plugins) with { Set = set };
}
