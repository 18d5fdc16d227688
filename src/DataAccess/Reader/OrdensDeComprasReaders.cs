/*
 * Purchase requisition and purchase order readers. Requisitions pass through
 * RequisicaoDeCompraReader.Converte, which adds the latest version number. Orders pass through
 * OrdemDeCompraReader.Converte, which adds the Id and supplier name. The delivery readers sum the
 * stored deliveries per order item and build items with DetalhamentoDeEntregasReader.Converte,
 * whose SaldoAReceber decides which items and orders still count as to be received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Compras;

namespace DataAccess.Reader
{
	public class RequisicaoDeCompraReader
	{
		public static RequisicaoDeCompraDTO Converte(RequisicaoDeCompraBO requisicao)
		{
			RequisicaoDeCompraDTO dto = requisicao.ComoDTO<RequisicaoDeCompraDTO>();
			// A new repository is created for each converted requisition, so a list of n
			// requisitions asks for the last version n times.
			dto.NumeroDaVersao = new Repositorio().VersoesDeRequisicoesDeCompras.UltimoNumero(requisicao.Id);
			return dto;
		}

		public static IEnumerable<RequisicaoDeCompraBO> Requisicoes => ConversaoDeRegistros.Registros<RequisicaoDeCompraBO>();

		/// <summary>
		/// Throws when no requisition has the Id.
		/// </summary>
		public RequisicaoDeCompraDTO ConsultaRequisicao(int id) => Converte(Requisicoes.FirstOrDefault(r => r.Id == id) ?? throw new Exception("Requisição não encontrada!"));

		/// <summary>
		/// Lists only the approved requisitions of the company, in record order.
		/// </summary>
		public List<RequisicaoDeCompraDTO> ListaRequisicoesEmAberto(int idEmpresa) => Requisicoes.Where(r => r.IdEmpresa == idEmpresa && r.IsAprovada).Select(Converte).ToList();
	}

	public class RequisicoesDeComprasReader
	{
		/// <summary>
		/// Company, dates and situation are each optional; dates compare by day and are inclusive,
		/// and an empty situation means any.
		/// </summary>
		public RequisicoesDeComprasDTO ListaRequisicoes(FiltroDeRequisicoesDeComprasDTO filtro) => new RequisicoesDeComprasDTO
		{
			Requisicoes = RequisicaoDeCompraReader.Requisicoes.Where(r => (filtro.IdEmpresa == null || r.IdEmpresa == filtro.IdEmpresa) && (filtro.DataInicial == null || r.Data.Date >= filtro.DataInicial.Value.Date) && (filtro.DataFinal == null || r.Data.Date <= filtro.DataFinal.Value.Date) && (string.IsNullOrEmpty(filtro.SituacaoDaRequisicao) || r.SituacaoDaRequisicao == filtro.SituacaoDaRequisicao)).OrderBy(r => r.Data).ThenBy(r => r.Id).Select(RequisicaoDeCompraReader.Converte).ToList()
		};
	}

	public class RequisicoesDeComprasProxyReader
	{
		public RequisicoesDeComprasProxyDTO ListaRequisicoesSemMapa()
		{
			// Ids of requisitions already used by an item of any quotation map; the set is built
			// once, so each requisition check is a lookup.
			HashSet<int> comMapa = new HashSet<int>(ConversaoDeRegistros.Registros<MapaDeCotacoesBO>().SelectMany(m => m.Itens).Select(i => i.IdRequisicao));
			// Lists approved requisitions whose Id appears in no map item.
			return new RequisicoesDeComprasProxyDTO { Requisicoes = RequisicaoDeCompraReader.Requisicoes.Where(r => r.IsAprovada && !comMapa.Contains(r.Id)).Select(RequisicaoDeCompraReader.Converte).ToList() };
		}
	}

	public class VersaoDeRequisicaoDeCompraReader
	{
		/// <summary>
		/// Throws both when no version has that number and when the version found holds no
		/// requisition.
		/// </summary>
		public RequisicaoDeCompraDTO ConsultaVersaoDeRequisicao(int idRequisicao, int numeroDaVersao) => ConversaoDeRegistros.Registros<VersaoDeRequisicaoDeCompraBO>().FirstOrDefault(v => v.IdRequisicao == idRequisicao && v.NumeroDaVersao == numeroDaVersao)?.Requisicao ?? throw new Exception("Versão da requisição não encontrada!");
	}

	public class OrdemDeCompraReader
	{
		public static IEnumerable<OrdemDeCompraBO> Ordens => ConversaoDeRegistros.Registros<OrdemDeCompraBO>();

		public static OrdemDeCompraDTO Converte(OrdemDeCompraBO ordem)
		{
			OrdemDeCompraDTO dto = ordem.ComoDTO<OrdemDeCompraDTO>();
			// IdOrdem carries the order's Id; a missing supplier leaves the name null.
			dto.IdOrdem = ordem.Id;
			dto.NomeDoFornecedor = ordem.Fornecedor?.Nome;
			return dto;
		}

		public OrdemDeCompraDTO ConsultaOrdem(int id) => Converte(Ordens.FirstOrDefault(o => o.Id == id) ?? throw new Exception("Ordem não encontrada!"));

		/// <summary>
		/// Returns the company's order with the highest Numero, or null when it has none.
		/// </summary>
		public OrdemDeCompraDTO ConsultaUltimaOrdem(int idEmpresa) => Ordens.Where(o => o.IdEmpresa == idEmpresa).OrderByDescending(o => o.Numero).Select(Converte).FirstOrDefault();
	}

	public class OrdensDeComprasReader
	{
		/// <summary>
		/// Sorted by date then number, each order with its supplier name.
		/// </summary>
		private static OrdensDeComprasDTO Lista(Func<OrdemDeCompraBO, bool> filtro) => new OrdensDeComprasDTO { Ordens = OrdemDeCompraReader.Ordens.Where(filtro).OrderBy(o => o.Data).ThenBy(o => o.Numero).Select(OrdemDeCompraReader.Converte).ToList() };

		public OrdensDeComprasDTO ListaOrdens(DateTime dataInicial, DateTime dataFinal) => Lista(o => o.Data.Date >= dataInicial.Date && o.Data.Date <= dataFinal.Date);

		public OrdensDeComprasDTO ListaOrdens(int idFornecedor) => Lista(o => o.IdFornecedor == idFornecedor);

		/// <summary>
		/// Only approved orders flagged as agricultural services.
		/// </summary>
		public OrdensDeComprasDTO ListaOrdensDeComprasDeServicosAgricolas() => Lista(o => o.IsServicoAgricola && o.IsAprovada);
	}

	public class OrdemDeCompraFrotasReader
	{
		public List<OrdemDeCompraFrotasDTO> ListaOrdensAVincular(string opcaoDeBusca, string argumentoBusca)
		{
			// A null or blank argument becomes empty, which lists every approved fleet order.
			string argumento = argumentoBusca?.Trim() ?? "";
			// With the option "FORNECEDOR" in any case, the argument is a case-insensitive
			// substring of the supplier name. Any other option needs the whole number, so "12"
			// finds order 12 but not 120.
			return OrdemDeCompraReader.Ordens.Where(o => o.IsFrotas && o.IsAprovada).Select(o => new OrdemDeCompraFrotasDTO { IdOrdem = o.Id, Numero = o.Numero, Data = o.Data, NomeDoFornecedor = o.Fornecedor?.Nome, ValorLiquido = o.ValorLiquido })
				.Where(o => argumento == "" || (opcaoDeBusca?.ToUpper() == "FORNECEDOR" ? (o.NomeDoFornecedor ?? "").IndexOf(argumento, StringComparison.OrdinalIgnoreCase) >= 0 : o.Numero.ToString() == argumento)).OrderBy(o => o.Numero).ToList();
		}
	}

	public class ItensDeOrdensDeCompraAVincularReader
	{
		public static IEnumerable<ItensDeOrdensDeCompraAVincularDTO.Item> ItensComSaldo(int idFornecedor, int? idEmpresa)
		{
			// Delivered quantity per order item, summed over all its deliveries; an item with no
			// deliveries is read as 0 below.
			Dictionary<int, decimal> entregues = ConversaoDeRegistros.Registros<EntregaDeCompraBO>().GroupBy(e => e.IdItemDeOrdemDeCompra).ToDictionary(g => g.Key, g => g.Sum(e => e.Quantidade));
			// The deliveries are summed when the method is called, but the returned sequence stays
			// lazy over the orders. Only items whose SaldoAReceber is above zero pass.
			return OrdemDeCompraReader.Ordens.Where(o => o.IdFornecedor == idFornecedor && (idEmpresa == null || o.IdEmpresa == idEmpresa) && o.IsAprovada)
				.SelectMany(o => o.Itens.Select(i => DetalhamentoDeEntregasReader.Converte<ItensDeOrdensDeCompraAVincularDTO.Item>(o, i, entregues.TryGetValue(i.Id, out decimal entregue) ? entregue : 0)))
				.Where(i => i.SaldoAReceber > 0);
		}

		/// <summary>
		/// Adds an optional stock item filter on top of the supplier's approved orders with an open
		/// balance.
		/// </summary>
		public ItensDeOrdensDeCompraAVincularDTO Lista(int idFornecedor, int? idItemDeEstoque, int? idEmpresa) => new ItensDeOrdensDeCompraAVincularDTO { Itens = ItensComSaldo(idFornecedor, idEmpresa).Where(i => idItemDeEstoque == null || i.IdItemDeEstoque == idItemDeEstoque).ToList() };
	}

	public class OrdemDeCompraComSaldoAReceberReader
	{
		public List<OrdemDeCompraComSaldoAReceberDTO> ListaOrdens(int idFornecedor, int? idEmpresa)
		{
			// The value still to receive per order is the sum of balance times unit price over its
			// open items: balances of 3 at 10 and 2 at 5 give 40.
			Dictionary<int, decimal> aReceber = ItensDeOrdensDeCompraAVincularReader.ItensComSaldo(idFornecedor, idEmpresa).GroupBy(i => i.IdOrdem).ToDictionary(g => g.Key, g => g.Sum(i => i.SaldoAReceber * i.ValorUnitario));
			// Only orders with at least one open item appear, sorted by number.
			return OrdemDeCompraReader.Ordens.Where(o => aReceber.ContainsKey(o.Id)).OrderBy(o => o.Numero).Select(o => new OrdemDeCompraComSaldoAReceberDTO { IdOrdem = o.Id, Numero = o.Numero, Data = o.Data, IdEmpresa = o.IdEmpresa, NomeDoFornecedor = o.Fornecedor?.Nome, ValorLiquido = o.ValorLiquido, ValorAReceber = aReceber[o.Id] }).ToList();
		}
	}

	public class DetalhamentoDeEntregasReader
	{
		/// <summary>
		/// Both DTO kinds are built from the same fields here; the delivered quantity is passed in.
		/// </summary>
		public static T Converte<T>(OrdemDeCompraBO ordem, OrdemDeCompraBO.Item item, decimal entregue) where T : ItensDeOrdensDeCompraAVincularDTO.Item, new() => new T { IdOrdem = ordem.Id, NumeroDaOrdem = ordem.Numero, IdItemDeOrdemDeCompra = item.Id, IdItemDeEstoque = item.IdItemDeEstoque, Descricao = item.Descricao, Quantidade = item.Quantidade, ValorUnitario = item.ValorUnitario, QuantidadeEntregue = entregue };

		public DetalhamentoDeEntregasDTO ListaEntregasDeItem(int idItemDeOrdemDeCompra)
		{
			// Finds the order that owns the item and throws when no order has it.
			OrdemDeCompraBO ordem = OrdemDeCompraReader.Ordens.FirstOrDefault(o => o.Itens.Any(i => i.Id == idItemDeOrdemDeCompra)) ?? throw new Exception("Item da ordem de compra não encontrado!");
			List<EntregaDeCompraBO> entregas = ConversaoDeRegistros.Registros<EntregaDeCompraBO>().Where(e => e.IdItemDeOrdemDeCompra == idItemDeOrdemDeCompra).OrderBy(e => e.Data).ToList();
			// The delivered quantity is the sum of this item's deliveries, the same deliveries
			// listed below in date order.
			DetalhamentoDeEntregasDTO dto = Converte<DetalhamentoDeEntregasDTO>(ordem, ordem.Itens.First(i => i.Id == idItemDeOrdemDeCompra), entregas.Sum(e => e.Quantidade));
			dto.Entregas = entregas.Select(e => new DetalhamentoDeEntregasDTO.EntregaDTO { Id = e.Id, Data = e.Data, Quantidade = e.Quantidade, Documento = e.Documento }).ToList();
			return dto;
		}
	}
}
