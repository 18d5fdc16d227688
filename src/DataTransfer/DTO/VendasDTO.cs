/*
 * Carry sales data: grain sale contracts, delivery confirmations, operation natures, sale
 * freights, sales orders with items, sales per order, invoices and tax codes. The filters make
 * company and client optional, but their date range is always a plain DateTime, which is
 * DateTime.MinValue when a sender leaves it out.
 */
using System;
using System.Collections.Generic;
using DataTransfer.Proxy;

namespace DataTransfer.DTO
{
	public class ContratosDeVendaDeGraosDTO
	{
		/// <summary>
		/// Holds proxy objects from DataTransfer.Proxy rather than a DTO type, which is why that
		/// namespace is imported.
		/// </summary>
		public List<ContratoDeVendaDeGraosProxy> Contratos { get; set; }
	}

	public class FiltroDeConfirmacoesDeEntregaDTO
	{
		public int? IdEmpresa { get; set; }
		public int? IdCliente { get; set; }
		public DateTime DataInicial { get; set; }
		public DateTime DataFinal { get; set; }
	}

	public class ConfirmacoesDeEntregaDTO
	{
		/// <summary>
		/// No initializer: Confirmacoes stays null until set.
		/// </summary>
		public List<ConfirmacaoDTO> Confirmacoes { get; set; }

		public class ConfirmacaoDTO
		{
			public int Id { get; set; }
			public DateTime Data { get; set; }
			public int IdEmpresa { get; set; }
			public int IdCliente { get; set; }
			public string NumeroDaNotaFiscal { get; set; }
			public decimal Quantidade { get; set; }
			public string Recebedor { get; set; }
		}
	}

	public class NaturezaDeOperacaoDTO
	{
		public int Id { get; set; }
		public string Descricao { get; set; }
		public string Cfop { get; set; }
		public bool IsContabilizavel { get; set; }
	}

	public class FretesDeVendasDTO
	{
		public List<FreteDTO> Fretes { get; set; }

		public class FreteDTO
		{
			public int Id { get; set; }
			public DateTime Data { get; set; }
			public int IdEmpresa { get; set; }
			public int IdTransportadora { get; set; }
			public string NumeroDoConhecimento { get; set; }
			public string NumeroDaNotaFiscal { get; set; }
			public decimal Valor { get; set; }
			/// <summary>
			/// Nullable, so a freight may carry no settlement date.
			/// </summary>
			public DateTime? DataDeLiquidacao { get; set; }
		}
	}

	public class FiltroDePedidosDeVendaDTO
	{
		public int? IdEmpresa { get; set; }
		public int? IdCliente { get; set; }
		public DateTime DataInicial { get; set; }
		public DateTime DataFinal { get; set; }
	}

	public class PedidosDeVendaDTO
	{
		public List<PedidoDeVendaDTO> Pedidos { get; set; }
	}

	public class PedidoDeVendaDTO
	{
		public int Id { get; set; }
		public string NumeroDoPedido { get; set; }
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public string Observacao { get; set; }
		/// <summary>
		/// No initializer: Itens is null until set.
		/// </summary>
		public List<ItemDTO> Itens { get; set; }

		public class ItemDTO
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public decimal Quantidade { get; set; }
			public decimal PrecoUnitario { get; set; }
		}
	}

	/// <summary>
	/// Reuses the order filter's company, client and dates, and adds an optional stock item.
	/// </summary>
	public class FiltroDeVendasPorPedidoDTO : FiltroDePedidosDeVendaDTO
	{
		public int? IdItemDeEstoque { get; set; }
	}

	public class VendasPorPedidoDTO
	{
		public List<VendaDTO> Vendas { get; set; }

		/// <summary>
		/// A flat row: the order's id, number, date and client stand beside one stock item's
		/// quantity and value.
		/// </summary>
		public class VendaDTO
		{
			public int IdPedido { get; set; }
			public string NumeroDoPedido { get; set; }
			public DateTime Data { get; set; }
			public int IdCliente { get; set; }
			public int IdItemDeEstoque { get; set; }
			public decimal Quantidade { get; set; }
			public decimal Valor { get; set; }
		}
	}

	public class FaturasDTO
	{
		public List<FaturaDTO> Faturas { get; set; }

		public class FaturaDTO
		{
			public int Id { get; set; }
			public string Numero { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public DateTime DataDeVencimento { get; set; }
			public int IdEmpresa { get; set; }
			public int IdCliente { get; set; }
			public decimal Valor { get; set; }
		}
	}

	public class SituacaoTributariaDTO
	{
		public int Id { get; set; }
		/// <summary>
		/// Cst is text rather than a number, so leading zeros are kept.
		/// </summary>
		public string Cst { get; set; }
		public string Descricao { get; set; }
	}

	public class ClasseTributariaDTO
	{
		public int Id { get; set; }
		public string Codigo { get; set; }
		public string Descricao { get; set; }
	}
}
