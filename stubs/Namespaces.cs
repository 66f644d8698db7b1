// Namespaces of the outside libraries that the project's files import and from which they use nothing:
// one empty marker each, so that their using directives resolve.
namespace Fdt.Exceptions { internal static class NamespaceMarker { } }

namespace Fdt.Dtm.CommonComponent.Infrastructure.Services { internal static class NamespaceMarker { } }

namespace uDTM2.Base.Constants { internal static class NamespaceMarker { } }

namespace uDTM2.HART.Modem.Message { internal static class NamespaceMarker { } }

namespace uFdiDtm.Common.Serialization { internal static class NamespaceMarker { } }

namespace uFdiDtm.DataContracts.File { internal static class NamespaceMarker { } }
