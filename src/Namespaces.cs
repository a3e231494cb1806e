// Namespaces that first-commit usings name but that hold nothing the code uses.
namespace Catapult.Modules.Store.Protocol.Enums
{
}
