namespace Talvovio.Native;

/// <summary>Ein Rechteck in physischen Bildschirmpixeln.</summary>
public readonly record struct PxRect(int X, int Y, int W, int H)
{
    public int Right => X + W;
    public int Bottom => Y + H;
    public int CenterX => X + W / 2;
    public int CenterY => Y + H / 2;
    public bool IsEmpty => W <= 0 || H <= 0;

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
