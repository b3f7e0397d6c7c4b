// Namespaces the files import that hold none of the members they call.

namespace Kingdee.K3.Core.SCM.PUR.Parameter
{
    internal static class NamespaceMarker
    {
    }
}
