/*
 * Purchase-side shapes. Quote maps set requisition items against supplier quotes, and a year/month
 * tree counts them. There are also service measurements against purchase-order items and transport
 * bills that may link to an order item. They hold data only.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	public class MapaDeCotacoesDTO
	{
		public int Id { get; set; }
		public int IdEmpresa { get; set; }
		public DateTime Data { get; set; }
		public string Descricao { get; set; }
		/// <summary>
		/// Both lists start empty, so a new map can take items and suppliers without null checks.
		/// </summary>
		public List<ItemDTO> Itens { get; set; } = new List<ItemDTO>();
		public List<FornecedorDTO> Fornecedores { get; set; } = new List<FornecedorDTO>();

		public class ItemDTO
		{
			public int IdRequisicao { get; set; }
			public int IdItemDeRequisicao { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Descricao { get; set; }
			public decimal Quantidade { get; set; }
		}

		public class FornecedorDTO
		{
			public int IdMapa { get; set; }
			public int IdFornecedor { get; set; }
			public string NomeDoFornecedor { get; set; }
			public List<CotacaoDTO> Cotacoes { get; set; } = new List<CotacaoDTO>();
		}

		public class CotacaoDTO
		{
			/// <summary>
			/// A quote reaches its item through IdItemDeRequisicao, not through its position in the
			/// list.
			/// </summary>
			public int IdItemDeRequisicao { get; set; }
			public decimal ValorUnitario { get; set; }
			/// <summary>
			/// Marks a quote as chosen; nothing in this class limits it to one per item.
			/// </summary>
			public bool IsEscolhida { get; set; }
		}
	}

	public class MapasDeCotacoesDTO
	{
		public List<MapaDeCotacoesDTO> Mapas { get; set; }
	}

	public class ArvoreDeMapasDeCotacoesDTO
	{
		/// <summary>
		/// Tree nodes run from year to months, and each month carries a Quantidade.
		/// </summary>
		public List<AnoDTO> Anos { get; set; }

		public class AnoDTO
		{
			public int Ano { get; set; }
			public List<MesDTO> Meses { get; set; }
		}

		public class MesDTO
		{
			public int Mes { get; set; }
			public int Quantidade { get; set; }
		}
	}

	public class MedicaoDeServicoDTO
	{
		public int Id { get; set; }
		public byte[] TimeStamp { get; set; }
		public int IdOrdemDeCompra { get; set; }
		public int IdItemDeOrdemDeCompra { get; set; }
		public DateTime Data { get; set; }
		public decimal Quantidade { get; set; }
		public string Observacoes { get; set; }
		/// <summary>
		/// Three quantities travel separately, and none is derived from the others here.
		/// </summary>
		public decimal QuantidadeContratada { get; set; }
		public decimal QuantidadeMedida { get; set; }
		/// <summary>
		/// Starts empty, so a measurement with no note items serializes as an empty array.
		/// </summary>
		public List<ItemDeNotaFiscalDTO> ItensDeNotasFiscais { get; set; } = new List<ItemDeNotaFiscalDTO>();

		public class ItemDeNotaFiscalDTO
		{
			public int IdNotaFiscal { get; set; }
			public int IdItemDeNotaFiscal { get; set; }
			public decimal Quantidade { get; set; }
		}
	}

	public class ConhecimentoDeTransporteDTO
	{
		public int Id { get; set; }
		public int IdEmpresa { get; set; }
		public int IdTransportadora { get; set; }
		public int Numero { get; set; }
		public string Serie { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public decimal Valor { get; set; }
		/// <summary>
		/// Both ids are nullable, so a bill need not point to a purchase order or one of its items.
		/// </summary>
		public int? IdOrdemDeCompra { get; set; }
		public int? IdItemDeOrdemDeCompra { get; set; }
		public decimal QuantidadeTransportada { get; set; }
		public int ClassificacaoContabil { get; set; }
	}
}
