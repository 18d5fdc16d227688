/*
 * Carry NFe distribution results: single documents, a batch with the highest NSU seen, a filter by
 * recipient and period, a recipient-manifestation record and a base64 file envelope.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DataTransfer.DTO
{
	/// <summary>A document of the DF-e distribution (summary, full NFe or event) or a stored summary.</summary>
	public class ResumoNFeDTO
	{
		public int Id { get; set; }
		public string Nsu { get; set; }
		public string TipoDeSchema { get; set; }
		public string TipoDeEvento { get; set; }
		public string DescricaoDoEvento { get; set; }
		public string NumeroProtocolo { get; set; }
		public bool IsContemNFe { get; set; }
		public string ChaveDeAcesso { get; set; }
		public string CnpjCpfDestinatario { get; set; }
		public string Cnpj { get; set; }
		public string Cpf { get; set; }
		public string RazaoSocial { get; set; }
		public string InscricaoEstadual { get; set; }
		public DateTime? DataDeEmissao { get; set; }
		public int TipoDeOperacao { get; set; }
		public decimal Valor { get; set; }
		public string DigestValue { get; set; }
		public DateTime? DataDoRecebimento { get; set; }
		public int SituacaoNFe { get; set; }
		public int CodigoManifestacao { get; set; }
		public string ArquivoXml { get; set; }
		public string NumeroNotaFiscal { get; set; }
		public string SerieNotaFiscal { get; set; }
		public string InscricaoEstadualDestinatario { get; set; }
		public string NaturezaDaOperacao { get; set; }
	}

	public class ResumosNFeDTO
	{
		/// <summary>
		/// MaxNSU is a long, while each document's Nsu is a string.
		/// </summary>
		public long MaxNSU { get; set; }
		public List<ResumoNFeDTO> Resumos { get; set; } = new List<ResumoNFeDTO>();
	}

	public class FiltroResumosNFesDTO
	{
		public string CnpjCpfDestinatario { get; set; }
		public DateTime? DataInicial { get; set; }
		public DateTime? DataFinal { get; set; }
	}

	public class RegistroDeManifestacaoDoDestinatarioDTO
	{
		public int IdResumo { get; set; }
		/// <summary>
		/// The same code field as on ResumoNFeDTO, paired here with the stored summary's id.
		/// </summary>
		public int CodigoManifestacao { get; set; }
	}

	/// <summary>A file sent as base64 text (ArmazenaXmls: a zip of NFe XML files).</summary>
	public class EnvelopeDTO
	{
		public string Dados { get; set; }

		/// <summary>
		/// JsonIgnore keeps the decoded bytes out of serialized output. Convert.FromBase64String
		/// runs on every read and throws on text that is not valid base64 or on a null Dados.
		/// </summary>
		[JsonIgnore]
		public byte[] DadosAsByteArray => Convert.FromBase64String(Dados);
	}
}
