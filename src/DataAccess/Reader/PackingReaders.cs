/*
 * Packing house readers: packing houses, packing machines, technical sheets, production orders,
 * pallets, boxes, shipments, delivery confirmations and discards, each converted to its DTO. The
 * production report joins each box to its pallet and each pallet to the weight of its technical
 * sheet. Pallet DTOs take their sheet weight the same way. Single lookups search the stored
 * records by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Packing;
using static DataAccess.Reader.ConversaoDeRegistros;

namespace DataAccess.Reader
{
	public class PackingHouseReader
	{
		public List<PackingHouseDTO> ListaPackingHouses() => Registros<PackingHouseBO>().OrderBy(p => p.Nome).Select(r => r.ComoDTO<PackingHouseDTO>()).ToList();

		public PackingHouseDTO ConsultaPacking(int id) => Registros<PackingHouseBO>().FirstOrDefault(p => p.Id == id).ComoDTO<PackingHouseDTO>();
	}

	public class EmbaladeiraReader
	{
		public List<EmbaladeiraDTO> ListaEmbaladeiras() => Registros<EmbaladeiraBO>().OrderBy(e => e.Descricao).Select(r => r.ComoDTO<EmbaladeiraDTO>()).ToList();

		public EmbaladeiraDTO ConsultaEmbaladeira(int id) => Registros<EmbaladeiraBO>().FirstOrDefault(e => e.Id == id).ComoDTO<EmbaladeiraDTO>();
	}

	/// <summary>Boxes packed by each machine of the packing house in the period (by the box's date), with the weight of their sheets.</summary>
	public class ProducaoPorEmbaladeiraReader
	{
		/// <summary>
		/// Same rows as the reconciled report, converted to the plain DTO.
		/// </summary>
		public List<ProducaoPorEmbaladeiraDTO> ListaProducao(FiltroDaProducaoPorEmbaladeiraDTO filtro) => ListaProducaoConciliada(filtro).Select(r => r.ComoDTO<ProducaoPorEmbaladeiraDTO>()).ToList();

		/// <summary>The production set against the confirmations: boxes whose pallet has its delivery confirmed.</summary>
		public List<ProducaoConciliadaPorEmbaladeiraDTO> ListaProducaoConciliada(FiltroDaProducaoPorEmbaladeiraDTO filtro)
		{
			// Pallets by Id and sheet weights by sheet Id, each read once for the whole report.
			Dictionary<int, PalletDaProducaoPackingBO> pallets = Registros<PalletDaProducaoPackingBO>().ToDictionary(p => p.Id);
			Dictionary<int, decimal> pesos = Registros<FichaTecnicaPackingBO>().ToDictionary(f => f.Id, f => f.Peso);
			// Boxes in the period whose pallet exists, grouped by machine. Each box stands as its
			// pallet, so a pallet holding several boxes appears once per box.
			ILookup<int, PalletDaProducaoPackingBO> palletsDasCaixasPorEmbaladeira = Registros<CaixaDaProducaoPackingBO>()
				.Where(c => c.DataEHora.NoPeriodo(filtro.DataInicial, filtro.DataFinal) && pallets.ContainsKey(c.IdPalletDaProducao))
				.ToLookup(c => c.IdEmbaladeira, c => pallets[c.IdPalletDaProducao]);
			// Weight is added once per box, using the weight of its pallet's sheet, or 0 when the
			// sheet is missing. A machine with two boxes on a confirmed pallet of weight 12 and
			// one on an unconfirmed pallet of weight 10 gives 3 boxes, weight 34, 2 confirmed
			// boxes and confirmed weight 24.
			decimal Peso(IEnumerable<PalletDaProducaoPackingBO> palletsDasCaixas) => palletsDasCaixas.Sum(p => pesos.TryGetValue(p.IdFichaTecnica, out decimal peso) ? peso : 0);
			// Every machine of the packing house is listed, sorted by description, even one with
			// no boxes in the period.
			return Registros<EmbaladeiraBO>().Where(e => e.IdPackingHouse == filtro.IdPackingHouse).OrderBy(e => e.Descricao).Select(e =>
			{
				List<PalletDaProducaoPackingBO> palletsDasCaixas = palletsDasCaixasPorEmbaladeira[e.Id].ToList();
				// Here a pallet counts as confirmed when it has a confirmation date.
				List<PalletDaProducaoPackingBO> confirmados = palletsDasCaixas.Where(p => p.DataDaConfirmacao != null).ToList();
				return new ProducaoConciliadaPorEmbaladeiraDTO { IdEmbaladeira = e.Id, Descricao = e.Descricao, Caixas = palletsDasCaixas.Count, Peso = Peso(palletsDasCaixas), CaixasConfirmadas = confirmados.Count, PesoConfirmado = Peso(confirmados) };
			}).ToList();
		}
	}

	public class OrdemDeProducaoPackingReader
	{
		/// <summary>The order with its intakes and its pallets whose delivery was confirmed (those an invoice can be linked to).</summary>
		public OrdemDeProducaoPackingDTO ConsultaOrdem(int id)
		{
			OrdemDeProducaoPackingDTO ordem = Registros<OrdemDeProducaoPackingBO>().FirstOrDefault(o => o.Id == id).ComoDTO<OrdemDeProducaoPackingDTO>();
			// An unknown order returns null before its intakes and pallets are read.
			if (ordem == null) return null;
			ordem.Entradas = Registros<EntradaDeMateriaPrimaPackingBO>().Where(e => e.IdOrdemDeProducao == id).OrderBy(e => e.Data).Select(r => r.ComoDTO<EntradaDeMateriaPrimaPackingDTO>()).ToList();
			// Keeps the order's pallets that have a last event Id, each with its sheet weight.
			ordem.PalletsConfirmados = new PalletDaProducaoPackingReader().ListaPalletsDaProducao(id).Where(p => p.IdUltimoEvento != null).ToList();
			return ordem;
		}
	}

	public class OrdensDeProducaoPackingReader
	{
		/// <summary>Packing houses, then the years and months that have orders.</summary>
		public List<ArvoreDeOrdensDeProducaoPackingDTO> ListaArvore()
		{
			List<OrdemDeProducaoPackingBO> ordens = Registros<OrdemDeProducaoPackingBO>().ToList();
			// Every packing house appears, even one without orders, whose year list is then empty.
			// Years are ascending, and each year lists its distinct months in ascending order.
			return Registros<PackingHouseBO>().OrderBy(p => p.Nome).Select(p => new ArvoreDeOrdensDeProducaoPackingDTO
			{
				IdPackingHouse = p.Id,
				Nome = p.Nome,
				Anos = ordens.Where(o => o.IdPackingHouse == p.Id).GroupBy(o => o.Data.Year).OrderBy(g => g.Key)
					.Select(g => new AnoDaArvoreDeOrdensDTO { Ano = g.Key, Meses = g.Select(o => o.Data.Month).Distinct().OrderBy(m => m).ToList() }).ToList()
			}).ToList();
		}

		/// <summary>
		/// A zero ano or mes drops that condition, so mes alone matches that month in every year.
		/// </summary>
		public List<OrdemDeProducaoPackingDTO> ListaOrdens(int idPacking, int ano = 0, int mes = 0) => Registros<OrdemDeProducaoPackingBO>()
			.Where(o => o.IdPackingHouse == idPacking && (ano == 0 || o.Data.Year == ano) && (mes == 0 || o.Data.Month == mes))
			.OrderBy(o => o.Data).ThenBy(o => o.Numero).Select(r => r.ComoDTO<OrdemDeProducaoPackingDTO>()).ToList();
	}

	public class FichaTecnicaPackingReader
	{
		/// <summary>
		/// Shared filter, sorted by description.
		/// </summary>
		private static List<FichaTecnicaPackingDTO> Lista(Func<FichaTecnicaPackingBO, bool> filtro) => Registros<FichaTecnicaPackingBO>().Where(filtro).OrderBy(f => f.Descricao).Select(r => r.ComoDTO<FichaTecnicaPackingDTO>()).ToList();

		public List<FichaTecnicaPackingDTO> ListaFichasTecnicas() => Lista(f => true);

		public List<FichaTecnicaPackingDTO> ListaFichasTecnicasPeloProduto(int idProduto) => Lista(f => f.IdProduto == idProduto);

		public List<FichaTecnicaPackingDTO> ListaFichasTecnicasDaOrdem(int idOrdem)
		{
			// An unknown order, or one without sheets, gives an empty id list and so no sheets.
			List<int> ids = Registros<OrdemDeProducaoPackingBO>().FirstOrDefault(o => o.Id == idOrdem)?.IdsDasFichasTecnicas ?? new List<int>();
			return Lista(f => ids.Contains(f.Id));
		}

		public FichaTecnicaPackingDTO ConsultaFichaTecnica(int id) => Lista(f => f.Id == id).FirstOrDefault();

		/// <summary>
		/// Matches the whole description, ignoring case; if several sheets match, the first in
		/// description order wins.
		/// </summary>
		public FichaTecnicaPackingDTO ConsultaFichaTecnicaPelaDescricao(string descricao) => Lista(f => string.Equals(f.Descricao, descricao, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
	}

	public class PalletDaProducaoPackingReader
	{
		/// <summary>
		/// The weight comes from the pallet's technical sheet, or 0 when the sheet is missing; the
		/// shipping note is referenced only by its Id.
		/// </summary>
		private static PalletDaProducaoPackingDTO Dto(PalletDaProducaoPackingBO pallet, Dictionary<int, decimal> pesos)
		{
			PalletDaProducaoPackingDTO dto = pallet.ComoDTO<PalletDaProducaoPackingDTO>();
			dto.PesoDaFichaTecnica = pesos.TryGetValue(pallet.IdFichaTecnica, out decimal peso) ? peso : 0;
			dto.NotaFiscalDeRemessa = pallet.IdNotaFiscalDeRemessa == null ? null : new IdentificadorDTO { Id = pallet.IdNotaFiscalDeRemessa.Value };
			return dto;
		}

		private static Dictionary<int, decimal> Pesos() => Registros<FichaTecnicaPackingBO>().ToDictionary(f => f.Id, f => f.Peso);

		public List<PalletDaProducaoPackingDTO> ListaPalletsDaProducao(int idOrdem)
		{
			Dictionary<int, decimal> pesos = Pesos();
			// The order's pallets in number order, all sharing one weight table.
			return Registros<PalletDaProducaoPackingBO>().Where(p => p.IdOrdemDeProducao == idOrdem).OrderBy(p => p.Numero).Select(p => Dto(p, pesos)).ToList();
		}

		public PalletDaProducaoPackingDTO ConsultaPalletDaProducao(int id)
		{
			PalletDaProducaoPackingBO pallet = Registros<PalletDaProducaoPackingBO>().FirstOrDefault(p => p.Id == id);
			// An unknown pallet returns null; otherwise its boxes are attached in Id order.
			if (pallet == null) return null;
			PalletDaProducaoPackingDTO dto = Dto(pallet, Pesos());
			dto.CaixasDetalhadas = Registros<CaixaDaProducaoPackingBO>().Where(c => c.IdPalletDaProducao == id).OrderBy(c => c.Id).Select(r => r.ComoDTO<CaixaDaProducaoPackingDTO>()).ToList();
			return dto;
		}

		public int ConsultaMaiorNumeroDoPallet(int idPackingHouse)
		{
			HashSet<int> ordens = new HashSet<int>(Registros<OrdemDeProducaoPackingBO>().Where(o => o.IdPackingHouse == idPackingHouse).Select(o => o.Id));
			// Highest pallet number across all orders of the packing house, or 0 when there are
			// none; DefaultIfEmpty keeps Max from throwing on an empty sequence.
			return Registros<PalletDaProducaoPackingBO>().Where(p => ordens.Contains(p.IdOrdemDeProducao)).Select(p => p.Numero).DefaultIfEmpty(0).Max();
		}
	}

	public class ExpedicaoPackingReader
	{
		public ExpedicaoPackingDTO ConsultaExpedicao(int id) => Registros<ExpedicaoPackingBO>().FirstOrDefault(e => e.Id == id).ComoDTO<ExpedicaoPackingDTO>();
	}

	public class ConfirmacaoDeEntregaPackingReader
	{
		public List<ConfirmacaoDeEntregaPackingDTO> ListaConfirmacoesDeEntrega(int idOrdem)
		{
			// Confirmations are matched through the ids of the order's pallets and sorted by time.
			HashSet<int> pallets = new HashSet<int>(Registros<PalletDaProducaoPackingBO>().Where(p => p.IdOrdemDeProducao == idOrdem).Select(p => p.Id));
			return Registros<ConfirmacaoDeEntregaPackingBO>().Where(c => pallets.Contains(c.IdPalletDaProducao)).OrderBy(c => c.DataEHora).Select(r => r.ComoDTO<ConfirmacaoDeEntregaPackingDTO>()).ToList();
		}
	}

	public class DescarteDeMateriaPrimaPackingReader
	{
		/// <summary>
		/// The order's discards, sorted by date.
		/// </summary>
		public List<DescarteDeMateriaPrimaPackingDTO> ConsultaDescarte(int idOrdem) => Registros<DescarteDeMateriaPrimaPackingBO>().Where(d => d.IdOrdemDeProducao == idOrdem).OrderBy(d => d.Data).Select(r => r.ComoDTO<DescarteDeMateriaPrimaPackingDTO>()).ToList();
	}
}
