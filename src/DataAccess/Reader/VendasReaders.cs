/*
 * Read-side queries for sales: grain contracts, delivery confirmations, operation natures,
 * freights, orders, sales per order, invoices and tax codes. ConversaoDeRegistros.Registros hands
 * out each table as IEnumerable, so every Where, OrderBy and Select chained on it runs as LINQ to
 * Objects in memory. ComoDTO turns each record into its DTO with a Newtonsoft JSON round trip,
 * pairing properties by name. PedidosDeVendaReader.Pedidos is reused by VendasPorPedidoReader, so
 * both lists apply the same period and company/client rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using DataTransfer.Proxy;
using Domain;
using Domain.Vendas;
using Newtonsoft.Json;

namespace DataAccess.Reader
{
	internal static class ConversaoDeRegistros
	{
		/// <summary>
		/// Serializes the source and deserializes the JSON into T, so nested collections come out
		/// as new objects. Properties T lacks are dropped, and those the source lacks keep T's
		/// defaults.
		/// </summary>
		internal static T ComoDTO<T>(this object origem) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(origem));

		/// <summary>
		/// The return type is IEnumerable rather than a query type, which is why every filter built
		/// on it runs in memory.
		/// </summary>
		internal static IEnumerable<T> Registros<T>() where T : Registro => WorkingUnit.GetDb().Tabela<T>();

		/// <summary>
		/// Inclusive on both ends and compares dates only. With inicio 01/03 and fim 31/03, a
		/// record from 31/03 at 18:00 is inside the period.
		/// </summary>
		internal static bool NoPeriodo(this DateTime data, DateTime inicio, DateTime fim) => data.Date >= inicio.Date && data.Date <= fim.Date;
	}

	public class ContratosDeVendaDeGraosReader
	{
		/// <summary>
		/// Passes only the crop-year condition to the shared contract listing; company, client and
		/// item are not filtered.
		/// </summary>
		public ContratosDeVendaDeGraosDTO ListaContratosDoAno(int idAnoAgricola) => new ContratosDeVendaDeGraosDTO { Contratos = new ContratoDeVendaDeGraosReader().Lista(c => c.IdAnoAgricola == idAnoAgricola) };
	}

	public class ContratoDeVendaDeGraosReader
	{
		/// <summary>
		/// Shared by the list methods below. The filter is a Func evaluated per record, and results
		/// are ordered by contract date.
		/// </summary>
		internal List<ContratoDeVendaDeGraosProxy> Lista(Func<ContratoDeVendaDeGraosBO, bool> filtro) => ConversaoDeRegistros.Registros<ContratoDeVendaDeGraosBO>().Where(filtro).OrderBy(c => c.Data).Select(c => c.ComoDTO<ContratoDeVendaDeGraosProxy>()).ToList();

		public List<ContratoDeVendaDeGraosProxy> ListaContratos(int idEmpresa, int idCliente, int idAnoAgricola, int idItemDeEstoque) => Lista(c => c.IdEmpresa == idEmpresa && c.IdCliente == idCliente && c.IdAnoAgricola == idAnoAgricola && c.IdItemDeEstoque == idItemDeEstoque);

		public List<ContratoDeVendaDeGraosProxy> ListaContratosComEntregaAutorizada(int idItemDeEstoque, int idCliente, int idAnoAgricola) => Lista(c => c.IsEntregaAutorizada && c.IdItemDeEstoque == idItemDeEstoque && c.IdCliente == idCliente && c.IdAnoAgricola == idAnoAgricola);

		public List<ContratoDeVendaDeGraosProxy> ListaContratosDaEmpresaECliente(int idEmpresa, int idCliente) => Lista(c => c.IdEmpresa == idEmpresa && c.IdCliente == idCliente);
	}

	public class ConfirmacoesDeEntregaReader
	{
		/// <summary>
		/// The period is always applied through NoPeriodo, while a null company or client means no
		/// restriction on that field. Rows are ordered by date.
		/// </summary>
		public ConfirmacoesDeEntregaDTO ListaConfirmacoes(FiltroDeConfirmacoesDeEntregaDTO filtro) => new ConfirmacoesDeEntregaDTO
		{
			Confirmacoes = ConversaoDeRegistros.Registros<ConfirmacaoDeEntregaBO>()
				.Where(c => c.Data.NoPeriodo(filtro.DataInicial, filtro.DataFinal) && (filtro.IdEmpresa == null || c.IdEmpresa == filtro.IdEmpresa) && (filtro.IdCliente == null || c.IdCliente == filtro.IdCliente))
				.OrderBy(c => c.Data).Select(c => c.ComoDTO<ConfirmacoesDeEntregaDTO.ConfirmacaoDTO>()).ToList()
		};
	}

	public class NaturezaDeOperacaoReader
	{
		public List<NaturezaDeOperacaoDTO> Lista() => ConversaoDeRegistros.Registros<NaturezaDeOperacaoBO>().OrderBy(n => n.Descricao).Select(n => n.ComoDTO<NaturezaDeOperacaoDTO>()).ToList();

		/// <summary>
		/// Throws when the id is not found, unlike PedidoDeVendaReader.ConsultaPedido, which
		/// returns null.
		/// </summary>
		public NaturezaDeOperacaoDTO Consulta(int id) => (WorkingUnit.GetDb().Consulta<NaturezaDeOperacaoBO>(id) ?? throw new Exception("Natureza de operação não encontrada!")).ComoDTO<NaturezaDeOperacaoDTO>();
	}

	public class FretesDeVendasReader
	{
		private static FretesDeVendasDTO Lista(Func<FreteDeVendaBO, bool> filtro) => new FretesDeVendasDTO { Fretes = ConversaoDeRegistros.Registros<FreteDeVendaBO>().Where(filtro).OrderBy(f => f.Data).Select(f => f.ComoDTO<FretesDeVendasDTO.FreteDTO>()).ToList() };

		/// <summary>
		/// A freight counts as settled when DataDeLiquidacao has a value. Both flags false give an
		/// empty list, and both true give every freight.
		/// </summary>
		public FretesDeVendasDTO ListaFretes(bool incluirFretesALiquidar, bool incluirFretesLiquidados) => Lista(f => f.DataDeLiquidacao.HasValue ? incluirFretesLiquidados : incluirFretesALiquidar);

		/// <summary>
		/// The list is searched once per freight, and a null list throws as soon as the first
		/// record is tested.
		/// </summary>
		public FretesDeVendasDTO ListaFretes(List<int> ids) => Lista(f => ids.Contains(f.Id));
	}

	public class PedidosDeVendaReader
	{
		/// <summary>
		/// Lazy and internal. VendasPorPedidoReader passes its own filter type here, so
		/// FiltroDeVendasPorPedidoDTO must convert to FiltroDePedidosDeVendaDTO. The period is
		/// inclusive by day, and a null company or client matches all.
		/// </summary>
		internal static IEnumerable<PedidoDeVendaBO> Pedidos(FiltroDePedidosDeVendaDTO filtro) => ConversaoDeRegistros.Registros<PedidoDeVendaBO>()
			.Where(p => p.Data.NoPeriodo(filtro.DataInicial, filtro.DataFinal) && (filtro.IdEmpresa == null || p.IdEmpresa == filtro.IdEmpresa) && (filtro.IdCliente == null || p.IdCliente == filtro.IdCliente))
			.OrderBy(p => p.Data);

		public PedidosDeVendaDTO ListaPedidosDeVenda(FiltroDePedidosDeVendaDTO filtro) => new PedidosDeVendaDTO { Pedidos = Pedidos(filtro).Select(p => p.ComoDTO<PedidoDeVendaDTO>()).ToList() };
	}

	public class VendasPorPedidoReader
	{
		/// <summary>
		/// Produces one row per order and stock item. For example, an order with two lines of item
		/// 7 (3 at 10 and 2 at 12) gives Quantidade 5 and Valor 54. Orders with no matching items
		/// add no row, and rows keep the order-date sequence.
		/// </summary>
		public VendasPorPedidoDTO ListaVendasPorPedido(FiltroDeVendasPorPedidoDTO filtro) => new VendasPorPedidoDTO
		{
			Vendas = PedidosDeVendaReader.Pedidos(filtro)
				.SelectMany(p => p.Itens.Where(i => filtro.IdItemDeEstoque == null || i.IdItemDeEstoque == filtro.IdItemDeEstoque).GroupBy(i => i.IdItemDeEstoque)
				.Select(g => new VendasPorPedidoDTO.VendaDTO { IdPedido = p.Id, NumeroDoPedido = p.NumeroDoPedido, Data = p.Data, IdCliente = p.IdCliente, IdItemDeEstoque = g.Key, Quantidade = g.Sum(i => i.Quantidade), Valor = g.Sum(i => i.Quantidade * i.PrecoUnitario) }))
				.ToList()
		};
	}

	public class PedidoDeVendaReader
	{
		/// <summary>
		/// Returns null when the id is not found.
		/// </summary>
		public PedidoDeVendaDTO ConsultaPedido(int id) => WorkingUnit.GetDb().Consulta<PedidoDeVendaBO>(id)?.ComoDTO<PedidoDeVendaDTO>();

		/// <summary>
		/// The order number is compared as an exact string; if several orders match, the first one
		/// in table order is returned.
		/// </summary>
		public PedidoDeVendaDTO ConsultaPedido(int idEmpresa, string numeroDoPedido) => ConversaoDeRegistros.Registros<PedidoDeVendaBO>().FirstOrDefault(p => p.IdEmpresa == idEmpresa && p.NumeroDoPedido == numeroDoPedido)?.ComoDTO<PedidoDeVendaDTO>();
	}

	public class FaturasReader
	{
		/// <summary>
		/// Matches on the calendar year and month of the emission date, with mes running 1 to 12,
		/// and sorts by emission date.
		/// </summary>
		public FaturasDTO ListaFaturas(int ano, int mes) => new FaturasDTO { Faturas = ConversaoDeRegistros.Registros<FaturaDeVendaBO>().Where(f => f.DataDeEmissao.Year == ano && f.DataDeEmissao.Month == mes).OrderBy(f => f.DataDeEmissao).Select(f => f.ComoDTO<FaturasDTO.FaturaDTO>()).ToList() };
	}

	public class SituacaoTributariaReader
	{
		public List<SituacaoTributariaDTO> ListaSituacoesTributarias() => ConversaoDeRegistros.Registros<SituacaoTributariaBO>().OrderBy(s => s.Cst).Select(s => s.ComoDTO<SituacaoTributariaDTO>()).ToList();
	}

	public class ClasseTributariaReader
	{
		public List<ClasseTributariaDTO> ListaClassesTributarias() => ConversaoDeRegistros.Registros<ClasseTributariaBO>().OrderBy(c => c.Codigo).Select(c => c.ComoDTO<ClasseTributariaDTO>()).ToList();
	}
}
