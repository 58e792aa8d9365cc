/*
 * A delegate that maps an image RecordId to its size as a Vector2.
 */
using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Sky;

public delegate Vector2 ImageSize(RecordId image);
