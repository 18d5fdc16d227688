/*
 * NFe-specific half of the partial NotaFiscalDeSaidaDTO, holding consumer, delivery, tax-office
 * text and agricultural data. Each item gets the IBS/CBS group, and ItemDTO inherits the classic
 * taxes from TributosDoItemDTO. The compiler merges this file with NotaFiscalDeSaidaDTO.cs, so one
 * JSON object carries both halves.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	/// <summary>The NFe data of an outgoing note the client sends with it.</summary>
	public partial class NotaFiscalDeSaidaDTO
	{
		/// <summary>
		/// An int? rather than bool, so a code can be sent or the field left null.
		/// </summary>
		public int? IsConsumidorFinal { get; set; }
		public DateTime? DataPrevistaDeEntrega { get; set; }
		public int? IdLocalDeEntrega { get; set; }
		public string InformacoesAdicionaisFisco { get; set; }
		/// <summary>
		/// Null when the note has no agricultural data.
		/// </summary>
		public DadosAgropecuariosNFeDTO DadosAgropecuarios { get; set; }

		public partial class ItemDTO : TributosDoItemDTO
		{
			/// <summary>
			/// Null unless the client sends the group. The ICMS, IPI, PIS and COFINS fields come
			/// from the base class.
			/// </summary>
			public IbsCbsDTO IbsCbs { get; set; }
		}

		public class DadosAgropecuariosNFeDTO
		{
			/// <summary>
			/// Starts empty, so a note with no pesticide data carries an empty list.
			/// </summary>
			public List<DefensivoDTO> Defensivos { get; set; } = new List<DefensivoDTO>();
			public GuiaDeTransitoDTO GuiaDeTransito { get; set; }
		}

		public class DefensivoDTO
		{
			public string NumeroDoReceituario { get; set; }
			public string CpfDoResponsavel { get; set; }
		}

		public class GuiaDeTransitoDTO
		{
			public string Tipo { get; set; }
			public string UFDeEmissao { get; set; }
			public string Serie { get; set; }
			public string Numero { get; set; }
		}
	}

	/// <summary>The taxes of a note's item as the NFe writes them (ICMS, ICMS ST, partilha, IPI, PIS, COFINS).</summary>
	public class TributosDoItemDTO
	{
		/// <summary>
		/// Nullable, so an item may omit its unit.
		/// </summary>
		public int? IdUnidadeDeMedida { get; set; }
		public string InformacoesAdicionais { get; set; }
		public string CodigoBeneficioFiscalUF { get; set; }
		/// <summary>
		/// Taxable quantity and unit value are carried apart from the item's own Quantidade and
		/// ValorUnitario.
		/// </summary>
		public decimal QuantidadeTributavel { get; set; }
		public decimal ValorUnitarioDeTributacao { get; set; }
		public decimal ValorFrete { get; set; }
		public decimal ValorSeguro { get; set; }
		public decimal ValorOutrasDespesas { get; set; }
		public decimal ValorDosTributos { get; set; }
		/// <summary>
		/// Both CstIcms and Csosn are strings; this class does not choose between them.
		/// </summary>
		public string CstIcms { get; set; }
		public string Csosn { get; set; }
		/// <summary>
		/// Base modalities are nullable codes, while every amount below is a non-nullable decimal,
		/// unlike IbsCbsDTO, so a tax that is not sent arrives as 0.
		/// </summary>
		public int? ModalidadeBcIcms { get; set; }
		public decimal PercReducaoBcIcms { get; set; }
		public decimal ValorBcIcms { get; set; }
		public decimal AliquotaIcms { get; set; }
		public decimal ValorIcms { get; set; }
		public decimal PercDiferimentoIcms { get; set; }
		public decimal ValorIcmsDiferido { get; set; }
		public string MotivoDesoneracaoIcms { get; set; }
		public decimal ValorIcmsDesonerado { get; set; }
		public int? ModalidadeBcIcmsSt { get; set; }
		public decimal ValorBcIcmsSt { get; set; }
		public decimal AliquotaIcmsSt { get; set; }
		public decimal ValorIcmsSt { get; set; }
		/// <summary>
		/// Fields for the ICMS split with the destination state: base, destination rate, interstate
		/// rate and value.
		/// </summary>
		public decimal ValorBcIcmsUfDestino { get; set; }
		public decimal AliquotaIcmsUfDestino { get; set; }
		public decimal AliquotaIcmsInterestadual { get; set; }
		public decimal ValorIcmsUfDestino { get; set; }
		public string CstIpi { get; set; }
		public string CEnqIpi { get; set; }
		public decimal AliquotaIpi { get; set; }
		public decimal ValorIpi { get; set; }
		public string CstPis { get; set; }
		public decimal ValorBcPis { get; set; }
		public decimal AliquotaPis { get; set; }
		public decimal ValorPis { get; set; }
		public decimal ValorBcPisSt { get; set; }
		public decimal AliquotaPisSt { get; set; }
		public decimal ValorPisSt { get; set; }
		public string CstCofins { get; set; }
		public decimal ValorBcCofins { get; set; }
		public decimal AliquotaCofins { get; set; }
		public decimal ValorCofins { get; set; }
		public decimal ValorBcCofinsSt { get; set; }
		public decimal AliquotaCofinsSt { get; set; }
		public decimal ValorCofinsSt { get; set; }
	}
}
