// Namespaces that usings name but that hold nothing the code uses.
namespace Catapult.Modules.Store.Protocol.Enums
{
}
