/*
 * Empty save data type named by the module's SaveDataType.
 */
namespace Celeste.Mod.ParralaxOvercharge;

public class ParralaxOverchargeModuleSaveData : EverestModuleSaveData
{
}
