// Stand-in for the host platform and the other modules.
// Namespaces the files import that hold none of the members they call.

namespace Kingdee.BOS.App.Core.Utils.Session
{
    /// <summary>
    /// Each namespace holds only an empty internal marker, unlike the platform, where these
    /// namespaces hold public types; code that uses one of those types does not compile against
    /// this stub.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Contracts.Serialization
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.BusinessRule
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Const
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ElementMetadata
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ElementService
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement.Control.Filter
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Permission
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Core.Util
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.KDThread
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.Orm.Metadata.EntityElement
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.K3.BD.ServiceHelper
{
    internal static class NamespaceMarker
    {
    }
}

namespace Kingdee.K3.Core.BD.ReqCommon.BD
{
    internal static class NamespaceMarker
    {
    }
}
