/// <summary>How a trim-sheet region fills a quad: stretched to fit, or tiled at its own aspect.</summary>
public enum TrimFill
{
    Stretch = 0,
    Tile = 1,
}
