/*
 * Pairs two integers, Frac and Request, with a list of ids.
 */
using System.Collections.Generic;

namespace DRADALIA.Rom.Engine;

public sealed record RomSoundKey(int Frac, int Request, IReadOnlyList<int> Ids);
