/*
 * Empty session type named by the module's SessionType.
 */
namespace Celeste.Mod.ParralaxOvercharge;

public class ParralaxOverchargeModuleSession : EverestModuleSession
{
}
