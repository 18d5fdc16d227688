/*
 * Carry purchasing data between layers: requisitions with their items, filters, approval requests
 * naming target users, purchase orders whose items record the requisition items they came from,
 * order summaries, and the order items still awaiting delivery with their deliveries. The types
 * only hold values, except for the balance to receive, which is derived from the ordered and
 * delivered quantities. Nested Item classes keep each document's lines inside it, so an order
 * travels as one object.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	public class RequisicaoDeCompraDTO
	{
		public int Id { get; set; }
		public int IdEmpresa { get; set; }
		public DateTime Data { get; set; }
		public string Solicitante { get; set; }
		public string Observacoes { get; set; }
		public string SituacaoDaRequisicao { get; set; }
		public int NumeroDaVersao { get; set; }
		public bool Aprovar { get; set; }
		/// <summary>
		/// Starts as an empty list, so a requisition built in code can take items without creating
		/// the list first.
		/// </summary>
		public List<Item> Itens { get; set; } = new List<Item>();

		public class Item
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Descricao { get; set; }
			public decimal Quantidade { get; set; }
		}
	}

	public class FiltroDeRequisicoesDeComprasDTO
	{
		public int? IdEmpresa { get; set; }
		public DateTime? DataInicial { get; set; }
		public DateTime? DataFinal { get; set; }
		public string SituacaoDaRequisicao { get; set; }
	}

	public class RequisicoesDeComprasDTO
	{
		public List<RequisicaoDeCompraDTO> Requisicoes { get; set; }
	}

	/// <summary>
	/// Adds no members: it has the same single list as its base.
	/// </summary>
	public class RequisicoesDeComprasProxyDTO : RequisicoesDeComprasDTO
	{
	}

	public class SolicitacaoDePreAprovacaoDeRequisicaoDeCompraDTO
	{
		public int IdRequisicao { get; set; }
		public List<int> IdsUsuariosDeDestino { get; set; } = new List<int>();
	}

	/// <summary>
	/// Adds no members, so it carries the same requisition id and target user ids as the
	/// pre-approval request.
	/// </summary>
	public class SolicitacaoDeAprovacaoDeRequisicaoDeCompraDTO : SolicitacaoDePreAprovacaoDeRequisicaoDeCompraDTO
	{
	}

	public class SolicitacaoDeAprovacaoDeOrdemDeCompraDTO
	{
		public int IdOrdem { get; set; }
		public List<int> IdsUsuariosDeDestino { get; set; } = new List<int>();
	}

	public class OrdemDeCompraDTO
	{
		public int IdOrdem { get; set; }
		public int IdEmpresa { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdFornecedor { get; set; }
		public string NomeDoFornecedor { get; set; }
		/// <summary>
		/// Starts at 1 when the sender leaves it unset.
		/// </summary>
		public int IdMoeda { get; set; } = 1;
		public decimal Cotacao { get; set; }
		public decimal ValorDoDesconto { get; set; }
		public decimal ValorLiquido { get; set; }
		public string Observacoes { get; set; }
		public bool IsServicoAgricola { get; set; }
		public bool IsFrotas { get; set; }
		public string Situacao { get; set; }
		public bool Aprovar { get; set; }
		public List<Item> Itens { get; set; } = new List<Item>();

		public class Item
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Descricao { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorUnitario { get; set; }
			/// <summary>
			/// Ties an order item to the requisition items it serves. GeraOrdemDeCompra in
			/// MapaDeCotacoesBO fills exactly one origin, whose requisitioned quantity equals the
			/// item's quantity.
			/// </summary>
			public List<OrigemDeItem> Origens { get; set; } = new List<OrigemDeItem>();
		}

		public class OrigemDeItem
		{
			public int IdRequisicao { get; set; }
			public int IdItemDeRequisicao { get; set; }
			public decimal QuantidadeRequisitada { get; set; }
		}
	}

	public class OrdensDeComprasDTO
	{
		public List<OrdemDeCompraDTO> Ordens { get; set; }
	}

	public class OrdemDeCompraFrotasDTO
	{
		public int IdOrdem { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public string NomeDoFornecedor { get; set; }
		public decimal ValorLiquido { get; set; }
	}

	public class OrdemDeCompraComSaldoAReceberDTO : OrdemDeCompraFrotasDTO
	{
		public int IdEmpresa { get; set; }
		public decimal ValorAReceber { get; set; }
	}

	public class ItensDeOrdensDeCompraAVincularDTO
	{
		public List<Item> Itens { get; set; }

		public class Item
		{
			public int IdOrdem { get; set; }
			public int NumeroDaOrdem { get; set; }
			public int IdItemDeOrdemDeCompra { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Descricao { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorUnitario { get; set; }
			public decimal QuantidadeEntregue { get; set; }
			/// <summary>
			/// Derived on each read: Quantidade 10 and QuantidadeEntregue 4 give 6, and if more was
			/// delivered than ordered the result is negative.
			/// </summary>
			public decimal SaldoAReceber => Quantidade - QuantidadeEntregue;
		}
	}

	/// <summary>
	/// Inherits an order item's fields, SaldoAReceber included, and adds its deliveries. Entregas
	/// has no initializer, so it stays null until set.
	/// </summary>
	public class DetalhamentoDeEntregasDTO : ItensDeOrdensDeCompraAVincularDTO.Item
	{
		public List<EntregaDTO> Entregas { get; set; }

		public class EntregaDTO
		{
			public int Id { get; set; }
			public DateTime Data { get; set; }
			public decimal Quantidade { get; set; }
			public string Documento { get; set; }
		}
	}
}
