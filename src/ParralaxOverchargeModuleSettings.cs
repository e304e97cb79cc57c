namespace Celeste.Mod.ParralaxOvercharge;

public class ParralaxOverchargeModuleSettings : EverestModuleSettings
{
    /// <summary>
    /// Not read anywhere else in this code.
    /// </summary>
    [SettingName("ShowTensionMeter")] public bool showMeter { get; set; } = false;
}
