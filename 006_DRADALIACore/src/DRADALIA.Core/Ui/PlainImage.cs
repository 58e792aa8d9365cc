using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADALIA.Core.Ui
    {
    /// <summary>Covers areas of an image with pixels copied from elsewhere in it, shifted by
    /// a smooth correction so each patch blends into the pixels around it.</summary>
    /// <remarks>
    /// The correction is the difference between a patch's surroundings on the image and the
    /// surroundings of its source, spread harmonically over the patch by successive
    /// over-relaxation. Pixels near transparent ones, and pixels a later patch will cover,
    /// don't count as surroundings.
    /// </remarks>
    public static class PlainImage
        {
        /// <summary>One region to cover.</summary>
        /// <param name="Area">What to cover, in pixels.</param>
        /// <param name="SourceX">Where on the image the covering pixels are copied from.</param>
        /// <param name="SourceY">The row they're copied from, counted the way the image's rows
        /// are laid in memory.</param>
        public readonly record struct Patch(ScreenRect Area, int SourceX, int SourceY);

        /// <summary>How many sweeps a patch's correction is relaxed for.</summary>
        private const int Passes = 200;

        /// <summary>The over-relaxation factor.</summary>
        private const float Relaxation = 1.9f;

        /// <summary>Within this many pixels (counted along rows and columns) of a pixel that
        /// isn't fully opaque, a pixel isn't taken as part of any patch's surroundings.</summary>
        private const int TornEdge = 2;

        /// <param name="rgba">The image, 32 bits per pixel, <b>in place</b>.</param>
        /// <param name="width">Its width in pixels.</param>
        /// <param name="height">Its height.</param>
        /// <param name="patches">What to lay over it, in order; a later patch's area is kept
        /// out of an earlier patch's surroundings.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="rgba" /> isn't <paramref name="width" /> × <paramref name="height" />
        /// RGBA bytes; or a patch doesn't fit inside the image.
        /// </exception>
        public static void Apply(byte[] rgba, int width, int height,
                                 IReadOnlyList<Patch> patches)
            {
            if (rgba.Length != width * height * 4)
                throw new ArgumentException("The image isn't width × height RGBA bytes.", nameof(rgba));

            // The source pixels are always read from the image as it was before any patching.
            var original = (byte[]) rgba.Clone();

            // What's near a transparent pixel before any patching at all.
            var torn = new bool[width * height];

            for (int y = 0; y < height; y++)
                {
                for (int x = 0; x < width; x++)
                    {
                    torn[y * width + x] = NearTransparent(original, width, height, x, y);
                    }
                }

            for (int p = 0; p < patches.Count; p++)
                {
                Lay(rgba, original, torn, width, height, patches[p],
                    patches.Skip(p + 1).Select(r => r.Area).ToList());
                }
            }

        /// <summary>Whether a pixel of <paramref name="rgba" /> is within
        /// <see cref="TornEdge" /> of one whose alpha is below 255.</summary>
        private static bool NearTransparent(byte[] rgba, int width, int height, int x, int y)
            {
            for (int dy = -TornEdge; dy <= TornEdge; dy++)
                {
                for (int dx = -TornEdge; dx <= TornEdge; dx++)
                    {
                    if (Math.Abs(dx) + Math.Abs(dy) > TornEdge)
                        continue;

                    int cx = x + dx, cy = y + dy;

                    if (cx < 0 || cx >= width || cy < 0 || cy >= height)
                        continue;

                    if (rgba[(cy * width + cx) * 4 + 3] < 255)
                        return true;
                    }
                }

            return false;
            }

        private static void Lay(byte[] rgba, byte[] original, bool[] torn,
                                int width, int height, Patch patch, List<ScreenRect> later)
            {
            var area = patch.Area;
            int w = area.Right - area.Left, h = area.Bottom - area.Top;

            if (w <= 0 || h <= 0)
                return;

            if (area.Left < 0 || area.Top < 0 || area.Right > width || area.Bottom > height
                || patch.SourceX < 0 || patch.SourceY < 0
                || patch.SourceX + w > width || patch.SourceY + h > height)
                {
                throw new ArgumentException($"The patch {patch} isn't inside the image.",
                                            nameof(patch));
                }

            // The patch with a one-pixel ring around it. Only the ring's pixels that are
            // usable surroundings are known; the corners are never used.
            int mw = w + 2, mh = h + 2;
            var known = new bool[mw * mh];

            // The difference between the image's ring and the source's ring, per colour.
            var pixels = new float[mw * mh * 3];
            var sum = new double[3];
            int ring = 0;

            for (int py = 0; py < mh; py++)
                {
                for (int px = 0; px < mw; px++)
                    {
                    bool edge = px == 0 || py == 0 || px == mw - 1 || py == mh - 1;
                    bool corner = (px == 0 || px == mw - 1) && (py == 0 || py == mh - 1);

                    if (!edge || corner)
                        {
                        continue;
                        }

                    int ix = area.Left + px - 1, iy = area.Top + py - 1;
                    int sx = patch.SourceX + px - 1, sy = patch.SourceY + py - 1;

                    // A ring pixel counts when it's on the image, not near a transparent pixel,
                    // not under a later patch, and its source pixel is on the image too.
                    if (ix >= 0 && ix < width && iy >= 0 && iy < height
                        && !torn[iy * width + ix]
                        && !later.Any(r => Contains(r, ix, iy))
                        && sx >= 0 && sx < width && sy >= 0 && sy < height)
                        {
                        known[py * mw + px] = true;
                        ring++;

                        for (int c = 0; c < 3; c++)
                            {
                            int v = rgba[(iy * width + ix) * 4 + c]
                                  - original[(sy * width + sx) * 4 + c];

                            pixels[(py * mw + px) * 3 + c] = v;
                            sum[c] += v;
                            }
                        }
                    }
                }

            if (ring == 0)
                return;

            // The interior starts at the ring's average difference.
            for (int py = 1; py < mh - 1; py++)
                {
                for (int px = 1; px < mw - 1; px++)
                    {
                    known[py * mw + px] = true;

                    for (int c = 0; c < 3; c++)
                        {
                        pixels[(py * mw + px) * 3 + c] = (float) (sum[c] / ring);
                        }
                    }
                }

            // Red-black successive over-relaxation in place, towards the average of each
            // pixel's known neighbours.
            for (int pass = 0; pass < Passes; pass++)
                {
                for (int half = 0; half < 2; half++)
                    {
                    for (int py = 1; py < mh - 1; py++)
                        {
                        for (int px = 1 + (py + 1 + half) % 2; px < mw - 1; px += 2)
                            {
                            int at = py * mw + px;
                            int count = 0;
                            float r = 0, g = 0, b = 0;

                            foreach (int i in new[] { at - 1, at + 1, at - mw, at + mw })
                                {
                                if (!known[i])
                                    continue;

                                count++;
                                r += pixels[i * 3];
                                g += pixels[i * 3 + 1];
                                b += pixels[i * 3 + 2];
                                }

                            pixels[at * 3] += Relaxation * (r / count - pixels[at * 3]);
                            pixels[at * 3 + 1] += Relaxation * (g / count - pixels[at * 3 + 1]);
                            pixels[at * 3 + 2] += Relaxation * (b / count - pixels[at * 3 + 2]);
                            }
                        }
                    }
                }

            for (int y = 0; y < h; y++)
                {
                for (int x = 0; x < w; x++)
                    {
                    int t = ((area.Top + y) * width + area.Left + x) * 4;
                    int s = ((patch.SourceY + y) * width + patch.SourceX + x) * 4;
                    int p = ((y + 1) * mw + x + 1) * 3;

                    for (int c = 0; c < 3; c++)
                        rgba[t + c] = (byte) Math.Clamp(
                            MathF.Round(original[s + c] + pixels[p + c]), 0, 255);
                    }
                }
            }

        private static bool Contains(ScreenRect r, int x, int y) =>
            x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom;
        }
    }
