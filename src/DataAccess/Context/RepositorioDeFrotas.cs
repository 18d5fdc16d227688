/*
 * Fleet repositories for service orders, integration events and billable records. Each property is
 * a new wrapper over the WorkingUnit context, and writes wait for SubmitChanges.
 */
using System.Collections.Generic;
using Domain.Frotas;

namespace DataAccess.Context
{
	public partial class Repositorio
	{
		public OrdensDeServicosFrotasRepositorio OrdensDeServicosFrotas => new OrdensDeServicosFrotasRepositorio();

		public EventosDeIntegracaoFrotasRepositorio EventosDeIntegracaoFrotas => new EventosDeIntegracaoFrotasRepositorio();

		public RepositorioDe<FaturavelBO> Faturaveis => new RepositorioDe<FaturavelBO>();
	}

	public class OrdensDeServicosFrotasRepositorio : RepositorioDe<OrdemDeServicoFrotasBO>
	{
		/// <summary>
		/// Ids not found are left out, and a repeated id returns its order once.
		/// </summary>
		public List<OrdemDeServicoFrotasBO> ListaOrdensIdentificadas(IEnumerable<int> ids) => Lista(ids);

		public void SalvaOrdem(OrdemDeServicoFrotasBO ordem) => Salva(ordem);
	}

	public class EventosDeIntegracaoFrotasRepositorio : RepositorioDe<EventoDeIntegracaoFrotasBO>
	{
		public void SalvaEvento(EventoDeIntegracaoFrotasBO evento) => Salva(evento);
	}
}
