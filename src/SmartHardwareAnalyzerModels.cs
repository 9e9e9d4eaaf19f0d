namespace GalvaZa;

/// <summary>A CPU or GPU that the analyzer offers, with its relative gaming score.</summary>
public sealed record HardwareOption(string Name, string Brand, string Kind, int Score);

/// <summary>Estimated FPS of one game at the three quality tiers.</summary>
public class GameProfileEstimate
{
    public string GameName { get; set; } = string.Empty;
    public string GameIcon { get; set; } = string.Empty;
    public int FpsPerf { get; set; }
    public int FpsNormal { get; set; }
    public int FpsUltra { get; set; }
    public string Bottleneck { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

public enum QualityMode
{
    Performance,
    Normal,
    Ultra
}
