/*
 * Plain data holder for one game's tuning profile, with no behaviour of its own. It holds identity
 * and display text, string settings, switches for each tweak area, numeric targets, demand levels
 * and a list of service names.
 */
namespace GalvaZa;

public class GameProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string[] Categories { get; set; } = [];
    public string[] Tags { get; set; } = [];
    public string Focus { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string PowerPlan { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    /// <summary>
    /// These members, down to DemandNet, are public fields rather than properties, and WPF binding
    /// and System.Text.Json's defaults work only with properties.
    /// </summary>
    public bool TweakCpu;
    public bool TweakGpu;
    public bool TweakRam;
    public bool TweakNet;
    public bool TweakLatency;
    public bool TweakPower;
    public int TargetFps;
    public int TargetPing;
    public double TargetInputLag;
    public int DemandCpu;
    public int DemandGpu;
    public int DemandRam;
    public int DemandNet;
    public string[] Services { get; set; } = [];
    public string Note { get; set; } = string.Empty;
}
