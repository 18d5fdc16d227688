/*
 * Core half of the partial outgoing-note DTO. It holds the header, items, volumes, installments,
 * referenced notes and an installment change request. It also holds the filters and list and
 * report shapes used around notes. Collections start empty, so deserialized input without them
 * yields empty lists and not null. The only computed member is DuplicataDTO.Valor. Report totals
 * are plain fields that whoever fills them must set.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	/// <summary>
	/// Pairs an id with a text payload.
	/// </summary>
	public class IdentificadorDTO
	{
		public int Id { get; set; }
		public string Dados { get; set; }
	}

	public partial class NotaFiscalDeSaidaDTO
	{
		public int Id { get; set; }
		public byte[] TimeStamp { get; set; }
		public int IdEmpresa { get; set; }
		/// <summary>
		/// Optional, while IdEmpresa, IdCliente and IdNaturezaDeOperacao are required ints.
		/// </summary>
		public int? IdInscricaoEstadual { get; set; }
		public int IdCliente { get; set; }
		public int IdNaturezaDeOperacao { get; set; }
		public string NumeroNotaFiscal { get; set; }
		public string SerieNotaFiscal { get; set; }
		public int TipoDeNotaFiscal { get; set; }
		/// <summary>
		/// TipoDeNotaFiscal always has a value, while Finalidade may be null.
		/// </summary>
		public int? Finalidade { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public DateTime DataDeSaida { get; set; }
		public string InformacoesComplementares { get; set; }
		public int? IdTransportadora { get; set; }
		/// <summary>
		/// Transport fields are all optional, so a note can go out without carrier, freight mode or
		/// vehicles.
		/// </summary>
		public int? ModalidadeFrete { get; set; }
		public string PlacaDoVeiculo { get; set; }
		public int? IdUnidadeDaFederacaoDoVeiculo { get; set; }
		public string PlacaDoReboque { get; set; }
		public int? IdUnidadeDaFederacaoDoReboque { get; set; }
		public List<ItemDTO> Itens { get; set; } = new List<ItemDTO>();
		public List<VolumeDTO> Volumes { get; set; } = new List<VolumeDTO>();
		public List<DuplicataDTO> Duplicatas { get; set; } = new List<DuplicataDTO>();
		public List<NotaReferenciadaDTO> NotasReferenciadas { get; set; } = new List<NotaReferenciadaDTO>();
		/// <summary>
		/// Null unless a change is requested. It repeats DuplicataDTO in its own list, so editing
		/// it leaves Duplicatas above untouched.
		/// </summary>
		public AlteracaoDeDuplicatasDTO AlteracaoDeDuplicatas { get; set; }

		public partial class ItemDTO
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Especificacoes { get; set; }
			public int? CfopSaida { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorUnitario { get; set; }
			/// <summary>
			/// Sent as is; nothing here ties it to Quantidade × ValorUnitario or to ValorDesconto.
			/// </summary>
			public decimal ValorTotal { get; set; }
			public decimal ValorDesconto { get; set; }
			public int? IdLocalDeArmazenagem { get; set; }
			public int? IdLavouraDeOrigem { get; set; }
		}

		public partial class VolumeDTO
		{
			public int Id { get; set; }
			public string Especie { get; set; }
			/// <summary>
			/// Nullable, so a volume can omit its count or weights.
			/// </summary>
			public decimal? Quantidade { get; set; }
			public decimal? PesoBruto { get; set; }
			public decimal? PesoLiquido { get; set; }
		}

		public partial class DuplicataDTO
		{
			public int Id { get; set; }
			public string NumeroParcela { get; set; }
			public DateTime DataVencimento { get; set; }
			public decimal ValorPrincipal { get; set; }
			public decimal ValorDasRetencoes { get; set; }
			/// <summary>
			/// Nullable link to a forecast record, paired with how that forecast is settled.
			/// </summary>
			public int? IdPrevisao { get; set; }
			public string FormaDeBaixaDaPrevisao { get; set; }
			/// <summary>
			/// Computed on read: principal 1000 plus retentions 50 gives 1050. Newtonsoft writes
			/// this get-only property but cannot set it on input, so callers send the two parts
			/// instead.
			/// </summary>
			public decimal Valor => ValorPrincipal + ValorDasRetencoes;
		}

		public partial class NotaReferenciadaDTO
		{
			public int Id { get; set; }
			public string ChaveDeAcesso { get; set; }
		}

		/// <summary>A request to change the due dates of a note's installments (goes to approval).</summary>
		public partial class AlteracaoDeDuplicatasDTO
		{
			/// <summary>
			/// Names the note that the due-date change applies to.
			/// </summary>
			public int IdNotaFiscal { get; set; }
			public string Justificativa { get; set; }
			public List<DuplicataDTO> Duplicatas { get; set; } = new List<DuplicataDTO>();
		}

		public partial class EventoDTO
		{
			/// <summary>
			/// One record per event, holding its status code, protocol, timestamp and returned XML
			/// as text.
			/// </summary>
			public int IdNota { get; set; }
			public string NomeEvento { get; set; }
			public string CodigoSituacao { get; set; }
			public string NumeroProtocolo { get; set; }
			public string ChaveDeAcesso { get; set; }
			public DateTime DataEHora { get; set; }
			public string ArquivoXml { get; set; }
		}
	}

	public class FiltroDeNotasFiscaisDeSaidaDTO
	{
		/// <summary>
		/// Every criterion is nullable, so each one can be left out of the filter.
		/// </summary>
		public int? IdEmpresa { get; set; }
		public int? IdCliente { get; set; }
		public DateTime? DataInicial { get; set; }
		public DateTime? DataFinal { get; set; }
		public string NumeroNotaFiscal { get; set; }
	}

	public class NotasFiscaisDeSaidaDTO
	{
		public List<NotaDTO> Notas { get; set; } = new List<NotaDTO>();
		/// <summary>
		/// A total carried beside the rows; this class does not compute it from ValorLiquido.
		/// </summary>
		public decimal ValorTotal { get; set; }

		public class NotaDTO
		{
			public int Id { get; set; }
			public int IdEmpresa { get; set; }
			public string NumeroNotaFiscal { get; set; }
			public string SerieNotaFiscal { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public string Cliente { get; set; }
			public string NaturezaDeOperacao { get; set; }
			public string SituacaoNFe { get; set; }
			public string ChaveDeAcesso { get; set; }
			public decimal ValorLiquido { get; set; }
		}
	}

	public class FiltroDoRelatorioDeItensDeNotasFiscaisDeSaidaDTO
	{
		public int? IdEmpresa { get; set; }
		public int? IdCliente { get; set; }
		public int? IdItemDeEstoque { get; set; }
		public DateTime? DataInicial { get; set; }
		public DateTime? DataFinal { get; set; }
	}

	public class RelatorioDeItensDeNotasFiscaisDeSaidaDTO
	{
		public List<LinhaDTO> Itens { get; set; } = new List<LinhaDTO>();
		/// <summary>
		/// Totals set by whoever fills the report; nothing here sums Itens.
		/// </summary>
		public decimal QuantidadeTotal { get; set; }
		public decimal ValorTotal { get; set; }

		public class LinhaDTO
		{
			public int IdNota { get; set; }
			public string NumeroNotaFiscal { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public string Cliente { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string ItemDeEstoque { get; set; }
			public string LocalDeArmazenagem { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorUnitario { get; set; }
			public decimal ValorLiquido { get; set; }
		}
	}

	public class RelatorioDeVendasDTO
	{
		/// <summary>
		/// The report echoes its period as non-nullable dates.
		/// </summary>
		public DateTime DataInicial { get; set; }
		public DateTime DataFinal { get; set; }
		public List<VendaDTO> Vendas { get; set; } = new List<VendaDTO>();
		public decimal ValorTotal { get; set; }

		public class VendaDTO
		{
			public int IdNota { get; set; }
			public string NumeroNotaFiscal { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public string Empresa { get; set; }
			public string Cliente { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorLiquido { get; set; }
		}
	}

	public class VendaAInadimplenteDTO
	{
		/// <summary>
		/// Holds the origin id, company, client, amount and a justification text.
		/// </summary>
		public int IdOrigem { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public decimal Valor { get; set; }
		public string Justificativa { get; set; }
	}
}
