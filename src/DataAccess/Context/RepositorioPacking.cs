/*
 * Packing house repositories plus IRPF entries. The pallet repository stores a pallet's boxes as a
 * separate class and deletes the boxes its list no longer holds. It reserves new box ids through a
 * stored sequence. Per data context, it remembers pallets whose boxes were removed, so a later
 * detailed save keeps them empty. Its id reservation and new-pallet paths submit during the call,
 * which writes all pending work of the context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Domain.IRPF;
using Domain.Packing;

namespace DataAccess.Context
{
	public partial class Repositorio
	{
		public RepositorioDe<PackingHouseBO> PackingHouses => new RepositorioDe<PackingHouseBO>();
		public EmbaladeirasRepositorio Embaladeiras => new EmbaladeirasRepositorio();
		public OrdemDeProducaoPackingRepositorio OrdemDeProducaoPacking => new OrdemDeProducaoPackingRepositorio();
		public EntradaDeMateriaPrimaPackingRepositorio EntradaDeMateriaPrimaPacking => new EntradaDeMateriaPrimaPackingRepositorio();
		public FichasTecnicasPackingRepositorio FichasTecnicasPacking => new FichasTecnicasPackingRepositorio();
		public PalletDaProducaoPackingRepositorio PalletDaProducaoPacking => new PalletDaProducaoPackingRepositorio();
		public ExpedicaoPackingRepositorio ExpedicaoPacking => new ExpedicaoPackingRepositorio();
		public ConfirmacaoDeEntregaPackingRepositorio ConfirmacaoDeEntregaPacking => new ConfirmacaoDeEntregaPackingRepositorio();
		public DescarteDeMateriaPrimaPackingRepositorio DescarteDeMateriaPrimaPacking => new DescarteDeMateriaPrimaPackingRepositorio();
		public LancamentosIRPFRepositorio LancamentosIRPF => new LancamentosIRPFRepositorio();
	}

	public class EmbaladeirasRepositorio : RepositorioDe<EmbaladeiraBO>
	{
		public EmbaladeiraBO ConsultaEmbaladeira(int id) => Consulta(id);
		public List<EmbaladeiraBO> ListaEmbaladeiras(IEnumerable<int> ids) => Lista(ids);
		public void SalvaEmbaladeira(EmbaladeiraBO embaladeira) => Salva(embaladeira);
		public void ExcluiEmbaladeira(int id) => Exclui(id);
	}

	public class OrdemDeProducaoPackingRepositorio : RepositorioDe<OrdemDeProducaoPackingBO>
	{
		public OrdemDeProducaoPackingBO ConsultaOrdem(int id) => Consulta(id);
		public List<OrdemDeProducaoPackingBO> ListaOrdens(IEnumerable<int> ids) => Lista(ids);
		/// <summary>
		/// Orders whose technical-card id list holds the given id.
		/// </summary>
		public List<OrdemDeProducaoPackingBO> OrdensDeFicha(int idFicha) => Tabela.Where(o => o.IdsDasFichasTecnicas.Contains(idFicha)).ToList();
		public void SalvaOrdem(OrdemDeProducaoPackingBO ordem) => Salva(ordem);
		public void ExcluiOrdens(IEnumerable<int> ids) => Exclui(ids);

		/// <summary>Stores only the order's links to outgoing invoices (the whole order when it is new).</summary>
		public void SalvaRelacaoNotasFiscaisDeSaida(OrdemDeProducaoPackingBO ordem)
		{
			// For a stored order, only the outgoing invoice ids are copied onto the stored copy,
			// and any other change in the argument is dropped. When no stored order exists, the
			// argument is saved whole.
			OrdemDeProducaoPackingBO gravada = Consulta(ordem.Id) ?? ordem;
			gravada.IdsDasNotasFiscaisDeSaida = ordem.IdsDasNotasFiscaisDeSaida;
			Salva(gravada);
		}
	}

	public class EntradaDeMateriaPrimaPackingRepositorio : RepositorioDe<EntradaDeMateriaPrimaPackingBO>
	{
		public EntradaDeMateriaPrimaPackingBO ConsultaEntrada(int id) => Consulta(id);
		public void SalvaEntrada(EntradaDeMateriaPrimaPackingBO entrada) => Salva(entrada);
		public void ExcluiEntrada(int id) => Exclui(id);
	}

	public class FichasTecnicasPackingRepositorio : RepositorioDe<FichaTecnicaPackingBO>
	{
		public FichaTecnicaPackingBO ConsultaFicha(int id) => Consulta(id);
		public List<FichaTecnicaPackingBO> ListaFichas(IEnumerable<int> ids) => Lista(ids);
		public void SalvaFicha(FichaTecnicaPackingBO ficha) => Salva(ficha);
		public void ExcluiFicha(int id) => Exclui(id);
	}

	public class PalletDaProducaoPackingRepositorio : RepositorioDe<PalletDaProducaoPackingBO>
	{
		private IEnumerable<CaixaDaProducaoPackingBO> Caixas => Db.Tabela<CaixaDaProducaoPackingBO>();

		public PalletDaProducaoPackingBO ConsultaPalletDaProducao(int id) => Consulta(id);

		public List<PalletDaProducaoPackingBO> ListaPalletsDaOrdem(int idOrdem) => Tabela.Where(p => p.IdOrdemDeProducao == idOrdem).ToList();

		/// <summary>
		/// ids is checked for each box; an empty list gives no boxes.
		/// </summary>
		public List<CaixaDaProducaoPackingBO> ListaCaixas(IEnumerable<int> ids) => Caixas.Where(c => ids.Contains(c.Id)).ToList();

		private List<CaixaDaProducaoPackingBO> ListaCaixasDoPallet(int idPallet) => Caixas.Where(c => c.IdPalletDaProducao == idPallet).ToList();

		public List<CaixaDaProducaoPackingBO> ListaCaixasDeEmbaladeira(int idEmbaladeira) => Caixas.Where(c => c.IdEmbaladeira == idEmbaladeira).ToList();

		/// <summary>Pallets whose boxes the request removed: their detailed save stores no boxes.</summary>
		private static readonly ConditionalWeakTable<DataContext, HashSet<int>> palletsSemCaixas = new ConditionalWeakTable<DataContext, HashSet<int>>();

		public void ExcluiCaixasDoPallet(int idPallet)
		{
			ListaCaixasDoPallet(idPallet).ForEach(c => Db.Exclui<CaixaDaProducaoPackingBO>(c.Id));
			// The mark lives in a table keyed by the data context object itself. It lasts as long
			// as that context and is shared by every repository instance using it.
			palletsSemCaixas.GetOrCreateValue(Db).Add(idPallet);
		}

		public void SalvaPalletDaProducaoCabecalho(PalletDaProducaoPackingBO pallet) => Salva(pallet);

		public void SalvaPalletsDaProducaoCabecalho(IEnumerable<PalletDaProducaoPackingBO> pallets) => Salva(pallets);

		/// <summary>The header and the boxes of the pallet: boxes left out of the list are removed, boxes without an id get new ones; a pallet whose boxes were removed keeps none.</summary>
		public void SalvaPalletDaProducaoDetalhado(PalletDaProducaoPackingBO pallet)
		{
			// A pallet emptied earlier on this context is saved with no boxes, whatever its list
			// holds.
			if (palletsSemCaixas.TryGetValue(Db, out HashSet<int> esvaziados) && esvaziados.Contains(pallet.Id)) pallet.CaixasDetalhadas.Clear();
			Salva(pallet);
			// A pallet with id 0 is submitted before its boxes are handled, since each box stores
			// pallet.Id.
			if (pallet.Id == 0) Db.SubmitChanges();
			List<CaixaDaProducaoPackingBO> novas = pallet.CaixasDetalhadas.Where(c => c.Id == 0).ToList();
			// New boxes get consecutive ids in list order: with 40 as the last id, two new boxes
			// become 41 and 42.
			List<int> ids = GeraIdsDeNovasCaixas(novas.Count);
			for (int i = 0; i < novas.Count; i++) novas[i].Id = ids[i];
			HashSet<int> mantidas = new HashSet<int>(pallet.CaixasDetalhadas.Select(c => c.Id));
			// Stored boxes of the pallet that are missing from the list are deleted; for a new
			// pallet none are found.
			ListaCaixasDoPallet(pallet.Id).Where(c => !mantidas.Contains(c.Id)).ToList().ForEach(c => Db.Exclui<CaixaDaProducaoPackingBO>(c.Id));
			foreach (CaixaDaProducaoPackingBO caixa in pallet.CaixasDetalhadas)
			{
				// Every listed box is pointed at this pallet, so a box taken from another pallet
				// moves here.
				caixa.IdPalletDaProducao = pallet.Id;
				Db.Salva(caixa);
			}
		}

		/// <summary>Reserves and stores the next box ids, so that none is handed out twice.</summary>
		public List<int> GeraIdsDeNovasCaixas(int numeroDeIds)
		{
			// Zero or a negative count reserves nothing and writes nothing.
			if (numeroDeIds <= 0) return new List<int>();
			SequenciaDeCaixasPackingBO sequencia = Db.Tabela<SequenciaDeCaixasPackingBO>().FirstOrDefault() ?? new SequenciaDeCaixasPackingBO();
			int ultimo = Caixas.Select(c => c.Id).DefaultIfEmpty(0).Max();
			// The start is the larger of the highest stored box id and the sequence's last
			// reserved id, so reserved but unused ids are not handed out again.
			if (sequencia.UltimoId > ultimo) ultimo = sequencia.UltimoId;
			sequencia.UltimoId = ultimo + numeroDeIds;
			Db.Salva(sequencia);
			Db.SubmitChanges();
			// Example: highest box 40, sequence at 45, three ids wanted; the sequence becomes 48,
			// and 46, 47 and 48 are returned. The submit before this writes the sequence together
			// with any other pending changes.
			return Enumerable.Range(ultimo + 1, numeroDeIds).ToList();
		}
	}

	public class ExpedicaoPackingRepositorio : RepositorioDe<ExpedicaoPackingBO>
	{
		public ExpedicaoPackingBO ConsultaExpedicao(int id) => Consulta(id);
		public void SalvaExpedicao(ExpedicaoPackingBO expedicao) => Salva(expedicao);
	}

	public class ConfirmacaoDeEntregaPackingRepositorio : RepositorioDe<ConfirmacaoDeEntregaPackingBO>
	{
		public ConfirmacaoDeEntregaPackingBO ConsultaConfirmacaoDeEntrega(int id) => Consulta(id);
		public void SalvaConfirmacaoDeEntrega(ConfirmacaoDeEntregaPackingBO confirmacao) => Salva(confirmacao);
	}

	public class DescarteDeMateriaPrimaPackingRepositorio : RepositorioDe<DescarteDeMateriaPrimaPackingBO>
	{
		public DescarteDeMateriaPrimaPackingBO ConsultaDescarte(int id) => Consulta(id);
		public void SalvaDescarte(DescarteDeMateriaPrimaPackingBO descarte) => Salva(descarte);
	}

	public class LancamentosIRPFRepositorio : RepositorioDe<LancamentoIRPFBO>
	{
		/// <summary>
		/// Deletes every IRPF entry created from the given accounting entry.
		/// </summary>
		public void ExcluiLancamentoDaOrigem(int idLancamentoContabil) => Exclui(Tabela.Where(l => l.IdLancamentoContabil == idLancamentoContabil).Select(l => l.Id).ToList());
	}
}
