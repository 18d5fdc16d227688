/*
 * Record approval requests and store them. AprovacaoBuilder turns an operation, company, user,
 * document and payload into a pending AprovacaoBO whose data is the payload as JSON.
 * AprovacoesRepositorio saves these records and finds the pending ones for a given operation and
 * document. Each area adds its own Gera methods, and the ones shown all delegate to Gera.
 */
using System.Collections.Generic;
using System.Linq;
using Constants.VO;
using DataTransfer.DTO;
using Newtonsoft.Json;

namespace Domain.Administracao
{
	/// <summary>A request waiting for someone's approval: the operation, the document and the request's data (JSON).</summary>
	public partial class AprovacaoBO : Registro
	{
		public const string Pendente = "Pendente";

		public string CodigoDaOperacao { get; set; }
		public int IdDocumento { get; set; }
		public int IdEmpresa { get; set; }
		public int IdUsuarioSolicitante { get; set; }
		public string Situacao { get; set; }
		public string Descricao { get; set; }
		public string Dados { get; set; }

		public bool IsPendente => Situacao == Pendente;
	}

	/// <summary>Builds the pending approvals; each area adds its Gera... methods in its own partial file.</summary>
	public partial class AprovacaoBuilder
	{
		/// <summary>
		/// Descricao falls back to the operation's own description when none is given. The payload
		/// is serialized with Newtonsoft's default settings.
		/// </summary>
		public AprovacaoBO Gera(OperacaoAAprovarVO operacao, int idEmpresa, int idUsuario, int idDocumento, object dados, string descricao = null) => new AprovacaoBO
		{
			CodigoDaOperacao = operacao.Codigo,
			IdDocumento = idDocumento,
			IdEmpresa = idEmpresa,
			IdUsuarioSolicitante = idUsuario,
			Situacao = AprovacaoBO.Pendente,
			Descricao = descricao ?? operacao.Descricao,
			Dados = JsonConvert.SerializeObject(dados)
		};

		/// <summary>
		/// The invoice id becomes the document id, and the justification becomes the description.
		/// </summary>
		public AprovacaoBO GeraAlteracaoDeDuplicatasDeNFDeVenda(int idEmpresa, int idUsuario, NotaFiscalDeSaidaDTO.AlteracaoDeDuplicatasDTO alteracao) => Gera(OperacaoAAprovarVO.AlteracaoDeDuplicatasDeNFDeVenda, idEmpresa, idUsuario, alteracao.IdNotaFiscal, alteracao, alteracao.Justificativa);

		public AprovacaoBO GeraSolicitacaoDeVendaAInadimplente(int idUsuario, VendaAInadimplenteDTO dto) => Gera(OperacaoAAprovarVO.VendaAInadimplente, dto.IdEmpresa, idUsuario, dto.IdOrigem, dto, dto.Justificativa);
	}
}

namespace DataAccess.Context
{
	using Domain.Administracao;

	public partial class Repositorio
	{
		/// <summary>
		/// Each access creates a new repository.
		/// </summary>
		public AprovacoesRepositorio Aprovacoes => new AprovacoesRepositorio();
	}

	public partial class AprovacoesRepositorio : RepositorioDe<AprovacaoBO>
	{
		/// <summary>
		/// Matches on operation code, document id and the Pendente situation together.
		/// </summary>
		public List<AprovacaoBO> ListaAprovacoesPendentes(string codigoDaOperacao, int idDocumento) => Tabela.Where(a => a.CodigoDaOperacao == codigoDaOperacao && a.IdDocumento == idDocumento && a.IsPendente).ToList();

		public void IncluiAprovacao(AprovacaoBO aprovacao) => Salva(aprovacao);
	}
}
