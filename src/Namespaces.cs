// Namespaces the services import (temporary list while the types are declared).
namespace Constants { }
namespace DataAccess.Bulders { }
namespace DataAccess.Cache { }
namespace DataTransfer.Events { }
namespace DataTransfer.Proxy { }
namespace DataTransfer.Requests { }
namespace Domain.Compras { }
namespace Domain.ContabilidadeGerencial { }
namespace Domain.ControleAgricola { }
namespace Domain.Estoques { }
namespace Domain.Evento { }
namespace Domain.Financeiro { }
namespace Domain.Frotas { }
namespace Domain.IRPF { }
namespace Domain.PlanejamentoAgricola { }
namespace Domain.Vendas { }
namespace Infra.CodigoDeBarras { }
namespace Infra.ImageHelper { }
namespace Infra.NFe { }
namespace RemoteMobileDataTransfer.Events { }
namespace nfe400 { }
namespace RemoteMobileDataTransfer.DTO { public partial class AplicacoesDeInsumosMDTO { } public partial class OrdensDeServicosMDTO { } }
