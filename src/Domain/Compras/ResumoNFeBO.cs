using System;
using Constants.VO;
using DataTransfer.DTO;
using Infra.TypeExtension;
using Newtonsoft.Json;

namespace Domain.Compras
{
	/// <summary>A received NFe: its DF-e summary, completed by the full XML when it comes.</summary>
	public class ResumoNFeBO : Registro
	{
		private static readonly JsonSerializerSettings soInformados = new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore };

		public Guid Uid { get; set; }
		public string Nsu { get; set; }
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

		public bool IsContemNFe => !string.IsNullOrWhiteSpace(ArquivoXml);

		/// <summary>
		/// Takes a downloaded document of this key: a summary or full NFe brings the data it carries
		/// (what it leaves empty is kept), a cancellation or a manifestation event changes only that.
		/// The NSU kept is the highest seen.
		/// </summary>
		public void Atualiza(ResumoNFeDTO dto)
		{
			int id = Id;
			string nsu = Nsu;
			if (dto.TipoDeEvento == null) JsonConvert.PopulateObject(JsonConvert.SerializeObject(dto, soInformados), this);
			else if (dto.TipoDeEvento == TipoDeEventoNFeVO.Cancelamento.Codigo) SituacaoNFe = SituacaoNFeVO.Cancelada.Codigo;
			else if (int.TryParse(dto.TipoDeEvento, out int codigo) && TipoDeManifestacaoDoDestinatarioVO.Existe(codigo)) CodigoManifestacao = codigo;
			Id = id;
			Nsu = nsu != null && nsu.ToLong() > dto.Nsu.ToLong() ? nsu : dto.Nsu;
			if (Uid == Guid.Empty) Uid = Guid.NewGuid();
		}

		public void RegistraManifestacao(int codigoManifestacao)
		{
			if (!TipoDeManifestacaoDoDestinatarioVO.Existe(codigoManifestacao)) throw new Exception("Manifestação do destinatário inválida!");
			CodigoManifestacao = codigoManifestacao;
		}
	}

	/// <summary>One document (NSU) received by the DF-e distribution for a recipient.</summary>
	public class EventoDFeBO : Registro
	{
		public string Nsu { get; set; }
		public string CnpjCpfDestinatario { get; set; }

		public void Atualiza(ResumoNFeDTO dto)
		{
			Nsu = dto.Nsu;
			CnpjCpfDestinatario = dto.CnpjCpfDestinatario;
		}
	}

	/// <summary>The last NSU downloaded for a recipient's CNPJ/CPF, 15 digits.</summary>
	public class ControleNsuBO : Registro
	{
		public string CnpjCpfDestinatario { get; set; }
		public string UltimoNsu { get; set; } = new string('0', 15);
	}
}
