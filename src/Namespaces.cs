// Namespaces the mod's files import. MiraVia.Core.AbilityManagement (Core/AbilityRegistry.cs) and
// MiraVia.Core.PhysicsUtil (PhysicsUtil.cs) have contents; MiraVia.Data has none yet, so it is only declared.
namespace MiraVia.Data
{
}
