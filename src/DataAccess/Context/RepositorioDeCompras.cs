/*
 * Purchasing repositories: requisitions and their versions, purchase orders, foreign-currency
 * documents, deliveries, service measurements, transport documents and quotation maps. Each
 * property returns a new wrapper over RepositorioDe, so all of them read and queue writes through
 * the same WorkingUnit context, and nothing is stored until SubmitChanges. Most members only
 * rename the inherited Consulta, Lista, Salva and Exclui.
 */
using System.Collections.Generic;
using System.Linq;
using Domain.Compras;
using Domain.Financeiro;

namespace DataAccess.Context
{
	public partial class Repositorio
	{
		public RequisicoesDeComprasRepositorio RequisicoesDeCompras => new RequisicoesDeComprasRepositorio();
		public VersoesDeRequisicoesDeComprasRepositorio VersoesDeRequisicoesDeCompras => new VersoesDeRequisicoesDeComprasRepositorio();
		public OrdensDeComprasRepositorio OrdensDeCompras => new OrdensDeComprasRepositorio();
		public DocumentosEmMoedaEstrangeiraRepositorio DocumentosEmMoedaEstrangeira => new DocumentosEmMoedaEstrangeiraRepositorio();
		public EntregasDeComprasRepositorio EntregasDeCompras => new EntregasDeComprasRepositorio();
		public MedicoesDeServicosRepositorio MedicoesDeServicos => new MedicoesDeServicosRepositorio();
		public ConhecimentosDeTransporteRepositorio ConhecimentosDeTransporte => new ConhecimentosDeTransporteRepositorio();
		public MapasDeCotacoesRepositorio MapasDeCotacoes => new MapasDeCotacoesRepositorio();
	}

	public class RequisicoesDeComprasRepositorio : RepositorioDe<RequisicaoDeCompraBO>
	{
		public RequisicaoDeCompraBO ConsultaRequisicao(int id) => Consulta(id);
		public List<RequisicaoDeCompraBO> ListaRequisicoes(IEnumerable<int> ids) => Lista(ids);
		public void SalvaRequisicao(RequisicaoDeCompraBO requisicao) => Salva(requisicao);
		public void SalvaRequisicoes(IEnumerable<RequisicaoDeCompraBO> requisicoes) => Salva(requisicoes);
	}

	public class VersoesDeRequisicoesDeComprasRepositorio : RepositorioDe<VersaoDeRequisicaoDeCompraBO>
	{
		/// <summary>
		/// Highest version number of the requisition, or 0 when it has none, so adding one gives 1
		/// for the first version. It is a maximum, not a count, so gaps are not filled.
		/// </summary>
		public int UltimoNumero(int idRequisicao) => Tabela.Where(v => v.IdRequisicao == idRequisicao).Select(v => v.NumeroDaVersao).DefaultIfEmpty(0).Max();
		public void SalvaVersao(VersaoDeRequisicaoDeCompraBO versao) => Salva(versao);
	}

	public class OrdensDeComprasRepositorio : RepositorioDe<OrdemDeCompraBO>
	{
		/// <summary>
		/// Same rule per company: orders numbered 3 and 7 give 7, and a company with no orders
		/// gives 0.
		/// </summary>
		public int UltimoNumero(int idEmpresa) => Tabela.Where(o => o.IdEmpresa == idEmpresa).Select(o => o.Numero).DefaultIfEmpty(0).Max();
		/// <summary>
		/// Null when either the order or the item is missing.
		/// </summary>
		public OrdemDeCompraBO.Item ConsultaItem(int idOrdem, int idItem) => Consulta(idOrdem)?.Itens.FirstOrDefault(i => i.Id == idItem);
		public List<OrdemDeCompraBO> ListaOrdens(IEnumerable<int> ids) => Lista(ids);
		public void ExcluiOrdem(int id) => Exclui(id);
	}

	public class DocumentosEmMoedaEstrangeiraRepositorio : RepositorioDe<DocumentoEmMoedaEstrangeiraBO>
	{
		public DocumentoEmMoedaEstrangeiraBO ConsultaDocumento(string origem, int idDocumento) => Tabela.FirstOrDefault(d => d.Origem == origem && d.IdDocumento == idDocumento);
		/// <summary>
		/// The ids are gathered with ToList, so the query is finished before the first deletion.
		/// Every document matching origin and id is removed, not only the first.
		/// </summary>
		public void Exclui(string origem, int idDocumento) => Exclui(Tabela.Where(d => d.Origem == origem && d.IdDocumento == idDocumento).Select(d => d.Id).ToList());
	}

	public class EntregasDeComprasRepositorio : RepositorioDe<EntregaDeCompraBO>
	{
		/// <summary>
		/// Sums every delivery of the purchase order item and gives 0 when there are none;
		/// deliveries of 3 and 2.5 give 5.5.
		/// </summary>
		public decimal QuantidadeEntregue(int idItemDeOrdemDeCompra) => Tabela.Where(e => e.IdItemDeOrdemDeCompra == idItemDeOrdemDeCompra).Sum(e => e.Quantidade);
		/// <summary>
		/// Removes every delivery tied to the transport document, with the ids collected before
		/// deleting.
		/// </summary>
		public void ExcluiEntregasDoConhecimentoDeTransporte(int idConhecimento) => Exclui(Tabela.Where(e => e.IdConhecimentoDeTransporte == idConhecimento).Select(e => e.Id).ToList());
	}

	public class MedicoesDeServicosRepositorio : RepositorioDe<MedicaoDeServicoBO>
	{
		public MedicaoDeServicoBO ConsultaMedicao(int id) => Consulta(id);
		/// <summary>
		/// Same sum over the service measurements of the item.
		/// </summary>
		public decimal QuantidadeMedida(int idItemDeOrdemDeCompra) => Tabela.Where(m => m.IdItemDeOrdemDeCompra == idItemDeOrdemDeCompra).Sum(m => m.Quantidade);
		public void SalvaMedicao(MedicaoDeServicoBO medicao) => Salva(medicao);
		public void ExcluiMedicoes(IEnumerable<int> ids) => Exclui(ids);
	}

	public class ConhecimentosDeTransporteRepositorio : RepositorioDe<ConhecimentoDeTransporteBO>
	{
		public ConhecimentoDeTransporteBO ConsultaConhecimento(int id) => Consulta(id);
		public void SalvaConhecimento(ConhecimentoDeTransporteBO conhecimento) => Salva(conhecimento);
	}

	public class MapasDeCotacoesRepositorio : RepositorioDe<MapaDeCotacoesBO>
	{
		public MapaDeCotacoesBO ConsultaMapa(int id) => Consulta(id);
		public void SalvaMapa(MapaDeCotacoesBO mapa) => Salva(mapa);
		public void ExcluiMapa(int id) => Exclui(id);
	}
}
