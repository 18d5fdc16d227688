// Namespaces the services import that hold no type the program uses.
namespace Constants { }
namespace DataAccess.Bulders { }
namespace DataTransfer.Events { }
namespace Infra.CodigoDeBarras { }
namespace Infra.ImageHelper { }
