// Namespaces the services import (temporary list while the types are declared).
namespace Constants { }
namespace DataAccess.Bulders { }
namespace DataAccess.Cache { }
namespace DataTransfer.Events { }
namespace DataTransfer.Proxy { }
namespace Domain.ContabilidadeGerencial { }
namespace Domain.ControleAgricola { }
namespace Domain.Evento { }
namespace Domain.Vendas { }
namespace Infra.CodigoDeBarras { }
namespace Infra.ImageHelper { }
namespace RemoteMobileDataTransfer.Events { }
