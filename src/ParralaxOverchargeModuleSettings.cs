namespace Celeste.Mod.ParralaxOvercharge;

public class ParralaxOverchargeModuleSettings : EverestModuleSettings
{
    /// <summary>
    /// Read by VoltageScale, which draws the meter only while this is on.
    /// </summary>
    [SettingName("ShowTensionMeter")] public bool showMeter { get; set; } = false;
}
