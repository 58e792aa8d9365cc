namespace DRADALIA.Core.Scenes;

/// <summary>A texture's horizontal scroll: a byte counter that steps a texel offset, wrapped at the width.</summary>
public sealed class TextureScroll(int width, byte move)
{
    public int Width { get; } = width;
    public byte Move { get; private set; } = move;
    public int Offset { get; private set; }

    public void Load()
    {
        void Shift(int texels) => Offset = (Offset + texels) % Width;

        var texels = Move >> 4;
        var sub = Move & 0xF;
        if (sub == 0 && texels != 0)
        {
            Shift(texels);
        }
        else if (texels == sub)
        {
            Shift(texels);
            Move = (byte)sub;
        }
        else
        {
            Move += 16;
        }
    }
}
