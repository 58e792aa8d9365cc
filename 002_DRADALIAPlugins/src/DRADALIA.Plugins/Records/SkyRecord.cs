using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Describes the sky and the way it is drawn.
/// </summary>
/// <remarks>
/// <para>
/// <b>Id</b> — the record identifier.
/// </para>
/// <para>
/// <b>Sun</b> <b>Moon</b> — the sun and the moon, each a <see cref="SkyBody">sky body</see>.
/// </para>
/// <para>
/// <b>MoonPhases</b> — the images of the moon's phases.
/// </para>
/// <para>
/// <b>Stars</b> — the star field, a list of <see cref="SkyBody">sky bodies</see>.
/// </para>
/// <para>
/// <b>CloudImages</b> — the images of the clouds.
/// </para>
/// <para>
/// <b>Clouds</b> — the clouds themselves.
/// </para>
/// <para>
/// <b>FlareImages</b> — the images of a lens flare.
/// </para>
/// <para>
/// <b>LensFlare</b> — the pieces that make a flare.
/// </para>
/// </remarks>
public sealed record SkyRecord(RecordId Id, SkyBody Sun, SkyBody Moon, MoonImages MoonPhases, IReadOnlyList<SkyBody> Stars, IReadOnlyList<RecordId> CloudImages, IReadOnlyList<Cloud> Clouds, IReadOnlyList<RecordId> FlareImages, IReadOnlyList<FlarePiece> LensFlare);

/// <summary>
/// One body in the sky — the sun, the moon, or a star: an image, where it is drawn, and how it is tinted.
/// </summary>
/// <remarks>
/// <para>
/// <b>Image</b> — the record holding the body's image.
/// </para>
/// <para>
/// <b>Scale</b> — how large the body is drawn.
/// </para>
/// <para>
/// <b>Height</b> — how high above the horizon it hangs.
/// </para>
/// <para>
/// <b>Azimuth</b> — how far around the horizon it sits.
/// </para>
/// <para>
/// <b>Color</b> — its tint.
/// </para>
/// </remarks>
public sealed record SkyBody(RecordId Image, float Scale, float Height, float Azimuth, Rgba Color);

/// <summary>The six moon images the moon's phases are drawn from.</summary>
/// <remarks>
/// <para>
/// <b>New</b> — the new moon.
/// </para>
/// <para>
/// <b>WaxingCrescent</b> — the waxing crescent.
/// </para>
/// <para>
/// <b>WaningCrescent</b> — the waning crescent.
/// </para>
/// <para>
/// <b>FirstQuarter</b> — the first quarter.
/// </para>
/// <para>
/// <b>ThirdQuarter</b> — the third quarter.
/// </para>
/// <para>
/// <b>Full</b> — the full moon.
/// </para>
/// </remarks>
public sealed record MoonImages(RecordId New, RecordId WaxingCrescent, RecordId WaningCrescent, RecordId FirstQuarter, RecordId ThirdQuarter, RecordId Full);

/// <summary>A cloud in the sky: which image it uses and where it is.</summary>
/// <remarks>
/// <b>Image</b> — which image it uses; an index into <see cref="SkyRecord.CloudImages"/>.
/// </remarks>
public sealed record Cloud(int Image, float X, float Z, byte Alpha, float Cover);
