/*
 * Shapes for purchasing screens: fleet service-order filters and lists, fleet purchases, incoming
 * invoices and purchase freights. It also has supplier value equivalences and generic search,
 * deletion and justification payloads. They carry data only and do no computation. Where a list is
 * initialized, callers can add items without a null check.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	public class FiltroDeOrdensDeServicosFrotasDTO
	{
		/// <summary>
		/// Both dates are nullable, so either end of the range can be left open.
		/// </summary>
		public DateTime? DataInicial { get; set; }
		public DateTime? DataFinal { get; set; }
		public string Situacao { get; set; }
	}

	public class OrdensDeServicosFrotasDTO
	{
		public List<OrdemDTO> Ordens { get; set; }

		public class OrdemDTO
		{
			public int Id { get; set; }
			public string Numero { get; set; }
			public DateTime Data { get; set; }
			public int IdEmpresa { get; set; }
			public int IdCliente { get; set; }
			public string Cliente { get; set; }
			public int IdFornecedor { get; set; }
			public string Fornecedor { get; set; }
			public string Placa { get; set; }
			public string Descricao { get; set; }
			public decimal Valor { get; set; }
			/// <summary>
			/// The rebate is a separate amount; nothing in this class ties it to Valor.
			/// </summary>
			public decimal ValorDoRebate { get; set; }
			public string Situacao { get; set; }
			public DateTime? DataDeFaturamento { get; set; }
		}
	}

	public class NotificacaoDeOrdemDeServicoJMKDTO
	{
		public string Email { get; set; }
		public string Assunto { get; set; }
		public string Corpo { get; set; }
	}

	public class CompraFrotasDTO
	{
		public int Id { get; set; }
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdFornecedor { get; set; }
		public string Fornecedor { get; set; }
		public string NumeroDocumento { get; set; }
		public string Placa { get; set; }
		public string Descricao { get; set; }
		public decimal Valor { get; set; }
	}

	public class NotasFiscaisDeEntradaDTO
	{
		public List<NotaFiscalDTO> Notas { get; set; }

		public class NotaFiscalDTO
		{
			public int Id { get; set; }
			public int IdEmpresa { get; set; }
			public int IdFornecedor { get; set; }
			public string Fornecedor { get; set; }
			public string NumeroNotaFiscal { get; set; }
			public string SerieNotaFiscal { get; set; }
			public string ChaveDeAcesso { get; set; }
			/// <summary>
			/// Marks a coupon rather than a note; nothing here checks that the number, series or
			/// access key are consistent with it.
			/// </summary>
			public bool IsCupomFiscal { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public DateTime DataDeEntrada { get; set; }
			public decimal Valor { get; set; }
			public string Observacoes { get; set; }
			/// <summary>
			/// Nullable, so a note may point to no other note.
			/// </summary>
			public int? IdNotaFiscalDeAcobertamento { get; set; }
			public bool IsLancadaEmContasAPagar { get; set; }
		}
	}

	public class ArgumentosParaBuscaDTO
	{
		public string Texto { get; set; }
	}

	public class ExclusaoDTO
	{
		/// <summary>
		/// Starts as an empty list, so a request deserialized without Ids gives an empty list and
		/// not null.
		/// </summary>
		public List<int> Ids { get; set; } = new List<int>();
		/// <summary>
		/// Not initialized, so it stays null unless it is sent.
		/// </summary>
		public JustificativaDTO Justificativa { get; set; }
	}

	public class JustificativaDTO
	{
		public string Texto { get; set; }
	}

	public class FretesDeComprasDTO
	{
		public List<FreteDTO> Fretes { get; set; }

		public class FreteDTO
		{
			public int Id { get; set; }
			public DateTime Data { get; set; }
			public int IdEmpresa { get; set; }
			public int IdTransportadora { get; set; }
			public string Transportadora { get; set; }
			public string NumeroDoConhecimento { get; set; }
			public string NumeroDaNotaFiscal { get; set; }
			public decimal Valor { get; set; }
			/// <summary>
			/// Nullable, so a freight can exist without a settlement date.
			/// </summary>
			public DateTime? DataDeLiquidacao { get; set; }
		}
	}

	public class EquivalenciaFornecedorDTO
	{
		/// <summary>
		/// Each row pairs a Valor with its ValorEquivalente for one supplier under a Classe, all
		/// held as text.
		/// </summary>
		public int Id { get; set; }
		public int IdFornecedor { get; set; }
		public string Classe { get; set; }
		public string Valor { get; set; }
		public string ValorEquivalente { get; set; }
	}
}
