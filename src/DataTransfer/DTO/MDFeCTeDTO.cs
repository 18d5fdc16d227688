/*
 * Shapes for transport documents, MDFe and CTe. There are date-range filters and full documents
 * built on an abstract base with the transmission-status fields. Each type also has list rows.
 * Notices report transmission, rejection, authorization, adding a driver and e-mail sending, each
 * keyed by document id. The notices use inheritance to share fields, so a handler can accept the
 * base type.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
	public class FiltroDeDocumentosDeTransporteDTO
	{
		/// <summary>
		/// Nullable, unlike the two dates. Those are value types, so a filter deserialized without
		/// them gets DateTime.MinValue rather than null.
		/// </summary>
		public int? IdInscricaoEstadual { get; set; }
		public DateTime DataInicial { get; set; }
		public DateTime DataFinal { get; set; }
	}

	/// <summary>
	/// Empty subclasses give MDFe and CTe separate filter types with identical fields.
	/// </summary>
	public class FiltroDeMDFesDTO : FiltroDeDocumentosDeTransporteDTO { }

	public class FiltroDeCTesDTO : FiltroDeDocumentosDeTransporteDTO { }

	/// <summary>
	/// Abstract base holding the status, receipt, access key, protocol and XML text shared by
	/// MDFeDTO and CTeDTO.
	/// </summary>
	public abstract class DocumentoDeTransporteDTO
	{
		public int Id { get; set; }
		public int IdInscricaoEstadual { get; set; }
		public string Situacao { get; set; }
		public string NumeroDoRecibo { get; set; }
		public string ChaveDeAcesso { get; set; }
		public string NumeroDoProtocolo { get; set; }
		public string ArquivoXml { get; set; }
	}

	public class MDFeDTO : DocumentoDeTransporteDTO
	{
		public string NumeroDoManifesto { get; set; }
		public string Serie { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public string UfDeCarregamento { get; set; }
		public string UfDeDescarregamento { get; set; }
		public string PlacaDoVeiculo { get; set; }
		public decimal PesoDaCarga { get; set; }
		public decimal ValorDaCarga { get; set; }
		/// <summary>
		/// Both lists start empty, so a manifest with no drivers or CTes serializes as empty arrays
		/// and callers can add directly.
		/// </summary>
		public List<int> IdsDosCondutores { get; set; } = new List<int>();
		public List<int> IdsDosCTes { get; set; } = new List<int>();
	}

	public class MDFesDTO
	{
		public List<ItemDTO> MDFes { get; set; }

		public class ItemDTO
		{
			public int Id { get; set; }
			public int IdInscricaoEstadual { get; set; }
			public string NumeroDoManifesto { get; set; }
			public string Serie { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public string UfDeCarregamento { get; set; }
			public string UfDeDescarregamento { get; set; }
			public string Situacao { get; set; }
			public string ChaveDeAcesso { get; set; }
			/// <summary>
			/// Not initialized here, unlike MDFeDTO.IdsDosCTes, so it stays null unless set.
			/// </summary>
			public List<int> IdsDosCTes { get; set; }
		}
	}

	public class CTeDTO : DocumentoDeTransporteDTO
	{
		public IdentificacaoDTO Identificacao { get; set; }
		public ParticipanteDTO Remetente { get; set; }
		public ParticipanteDTO Destinatario { get; set; }
		public decimal ValorDaPrestacao { get; set; }
		public int IdContaDeReceita { get; set; }
		public CargaDTO Carga { get; set; }
		public DocumentosDTO Documentos { get; set; }
		public CobrancaDTO Cobranca { get; set; }

		public class IdentificacaoDTO
		{
			public string NumeroDoCTe { get; set; }
			public string Serie { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public int Cfop { get; set; }
			public string NaturezaDaOperacao { get; set; }
			/// <summary>Who pays the freight, as in the CTe: 0 the sender, 3 the recipient.</summary>
			public int Tomador { get; set; }
			public int IdMunicipioDeInicio { get; set; }
			public int IdMunicipioDeFim { get; set; }
		}

		public class ParticipanteDTO
		{
			public int Id { get; set; }
			public string Nome { get; set; }
			public string Cnpj { get; set; }
			public string Cpf { get; set; }
			public string InscricaoEstadual { get; set; }
			public string Logradouro { get; set; }
			public string Numero { get; set; }
			public string Complemento { get; set; }
			public string Bairro { get; set; }
			public string Cep { get; set; }
			public int IdMunicipio { get; set; }
			public string Telefone { get; set; }
			/// <summary>
			/// Nullable, so a participant may have no ledger account.
			/// </summary>
			public int? IdContaContabil { get; set; }
		}

		public class CargaDTO
		{
			public string ProdutoPredominante { get; set; }
			public decimal ValorDaCarga { get; set; }
			public decimal Quantidade { get; set; }
			public string Unidade { get; set; }
		}

		public class DocumentosDTO
		{
			/// <summary>
			/// Starts empty, so a CTe with no referenced NFes carries an empty list.
			/// </summary>
			public List<string> ChavesDasNFes { get; set; } = new List<string>();
		}

		public class CobrancaDTO
		{
			/// <summary>
			/// Fatura may be null, while Duplicatas always starts as a list.
			/// </summary>
			public FaturaDTO Fatura { get; set; }
			public List<DuplicataDTO> Duplicatas { get; set; } = new List<DuplicataDTO>();
		}

		public class FaturaDTO
		{
			public string Numero { get; set; }
			public decimal ValorOriginal { get; set; }
			public decimal ValorDoDesconto { get; set; }
			/// <summary>
			/// Stored, not derived: ValorOriginal 100 and ValorDoDesconto 10 give 90 only if the
			/// sender sets it.
			/// </summary>
			public decimal ValorLiquido { get; set; }
		}

		public class DuplicataDTO
		{
			public int Id { get; set; }
			public string NumeroDaParcela { get; set; }
			public DateTime DataDeVencimento { get; set; }
			public decimal Valor { get; set; }
			/// <summary>
			/// Each installment carries the id of its receivable.
			/// </summary>
			public int IdContaAReceber { get; set; }
		}
	}

	public class CTesDTO
	{
		public List<ItemDTO> CTes { get; set; }

		public class ItemDTO
		{
			public int Id { get; set; }
			public int IdInscricaoEstadual { get; set; }
			/// <summary>
			/// Nullable, so a CTe row may belong to no MDFe.
			/// </summary>
			public int? IdMDFe { get; set; }
			public string NumeroDoCTe { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public string NomeDoRemetente { get; set; }
			public string NomeDoDestinatario { get; set; }
			public decimal ValorDaPrestacao { get; set; }
			public string Situacao { get; set; }
			public string ChaveDeAcesso { get; set; }
		}
	}

	public class AvisoDeTransmissaoDeMDFeDTO
	{
		public int IdMDFe { get; set; }
		public string NumeroReciboSefaz { get; set; }
	}

	public class AvisoDeRejeicaoDeMDFeDTO
	{
		public int IdMDFe { get; set; }
		public string Motivo { get; set; }
	}

	/// <summary>
	/// Adds the event name to an MDFe rejection, so code typed on AvisoDeRejeicaoDeMDFeDTO also
	/// accepts event rejections.
	/// </summary>
	public class AvisoDeRejeicaoDeEventoDeMDFeDTO : AvisoDeRejeicaoDeMDFeDTO
	{
		public string Evento { get; set; }
	}

	public class AvisoDeAutorizacaoDeUsoDeMDFeDTO
	{
		public int IdMDFe { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public string ChaveDeAcesso { get; set; }
		public string NumeroProtocoloAutorizacao { get; set; }
		public string ArquivoXml { get; set; }
	}

	public class AdicaoDeCondutorEmMDFeDTO
	{
		public int IdMDFe { get; set; }
		public int IdCondutor { get; set; }
		/// <summary>
		/// The authorization XML is held as text.
		/// </summary>
		public string XmlDaAutorizacao { get; set; }
	}

	public class AvisoDeTransmissaoDeCTeDTO
	{
		public int IdCTe { get; set; }
		public string ChaveDeAcesso { get; set; }
	}

	/// <summary>
	/// Inherits IdCTe and ChaveDeAcesso and adds the returned XML and the reason.
	/// </summary>
	public class AvisoDeRejeicaoDeCTeDTO : AvisoDeTransmissaoDeCTeDTO
	{
		public string ArquivoXml { get; set; }
		public string Motivo { get; set; }
	}

	/// <summary>
	/// Inherits IdCTe and ChaveDeAcesso and adds the authorization protocol and XML.
	/// </summary>
	public class AvisoDeAutorizacaoDeUsoDeCTeDTO : AvisoDeTransmissaoDeCTeDTO
	{
		public string NumeroProtocoloAutorizacao { get; set; }
		public string ArquivoXml { get; set; }
	}

	public class AvisoDeEnvioDeCTePorEmailDTO
	{
		public int IdCTe { get; set; }
		public string Email { get; set; }
	}
}
