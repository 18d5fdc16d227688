/*
 * Plain sales records for grain contracts, delivery confirmations, sales freight, orders with
 * their lines, and invoices. Each derives from Registro and holds only settable properties, with
 * no checks. Records point at their company, customer, carrier, crop year and stock item through
 * integer Id properties, not object references, so loading the referenced rows is left to the
 * caller.
 */
using System;
using System.Collections.Generic;

namespace Domain.Vendas
{
	public class ContratoDeVendaDeGraosBO : Registro
	{
		public string Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public int IdAnoAgricola { get; set; }
		public int IdItemDeEstoque { get; set; }
		public decimal Quantidade { get; set; }
		public decimal PrecoUnitario { get; set; }
		public decimal QuantidadeEntregue { get; set; }
		public bool IsEntregaAutorizada { get; set; }
	}

	public class ConfirmacaoDeEntregaBO : Registro
	{
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public string NumeroDaNotaFiscal { get; set; }
		public decimal Quantidade { get; set; }
		public string Recebedor { get; set; }
	}

	public class FreteDeVendaBO : Registro
	{
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdTransportadora { get; set; }
		public string NumeroDoConhecimento { get; set; }
		public string NumeroDaNotaFiscal { get; set; }
		public decimal Valor { get; set; }
		/// <summary>
		/// Null means the freight has no settlement date yet, which DateTime? keeps apart from
		/// DateTime.MinValue.
		/// </summary>
		public DateTime? DataDeLiquidacao { get; set; }
	}

	public class PedidoDeVendaBO : Registro
	{
		public string NumeroDoPedido { get; set; }
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public string Observacao { get; set; }
		/// <summary>
		/// Starts as an empty list, so a new order can take lines with Add without a null check.
		/// </summary>
		public List<Item> Itens { get; set; } = new List<Item>();

		/// <summary>
		/// Order line nested in the order; its own Id is separate from the order's Id.
		/// </summary>
		public class Item
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public decimal Quantidade { get; set; }
			public decimal PrecoUnitario { get; set; }
		}
	}

	public class FaturaDeVendaBO : Registro
	{
		public string Numero { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public DateTime DataDeVencimento { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public decimal Valor { get; set; }
	}
}
