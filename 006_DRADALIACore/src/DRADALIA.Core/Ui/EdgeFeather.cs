namespace DRADALIA.Core.Ui;

// The overscan fade: full coverage inside the margins, falling along the ramp across them.
public static class EdgeFeather
{
	// rgba is width*height*4, straight alpha, and the alpha is scaled in place.
	public static void Apply(byte[] rgba, int width, int height,
		int left, int top, int right, int bottom, IReadOnlyList<float> ramp)
	{
		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
			{
				var coverage = Alpha(x, y, width, height, left, top, right, bottom, ramp);
				var alpha = (y * width + x) * 4 + 3;
				rgba[alpha] = (byte)Math.Round(rgba[alpha] * coverage);
			}
	}

	// The alpha ramp, lerped between steps; a radius of 0 is inside the margins.
	public static float Alpha(int x, int y, int width, int height,
		int left, int top, int right, int bottom, IReadOnlyList<float> ramp)
	{
		// Distances are measured from pixel centres.
		var sx = x + 0.5f; float dx;
		var sy = y + 0.5f; float dy;
		dx = sx < left ? (left - sx) / left : sx > width - right ? (sx - (width - right)) / right : 0;
		dy = sy < top ? (top - sy) / top : sy > height - bottom ? (sy - (height - bottom)) / bottom : 0;
		var radius = MathF.Sqrt(dx * dx + dy * dy);
		if (radius <= 0) return 1;
		// Radius 1 or more maps to ramp[0], and the innermost radius to the last entry. With 4
		// entries, radius 0.5 gives step 1.5, halfway between ramp[1] and ramp[2]. An empty ramp
		// makes Clamp throw.
		var step = Math.Clamp((1 - radius) * ramp.Count - 0.5f, 0, ramp.Count - 1);
		var i = (int)step;
		var j = Math.Min(i + 1, ramp.Count - 1);
		return ramp[i] + (ramp[j] - ramp[i]) * (step - i);
	}
}
