// Namespaces of the outside libraries (FDT logging contracts) that the user interface's files import and from
// which they use nothing: one empty marker each, so that their using directives resolve.
namespace Fdt.Dtm.CommonComponent.Contract.Logger { internal static class NamespaceMarker { } }

namespace Fdt.Logger.Service { internal static class NamespaceMarker { } }
