/*
 * Models an electronic freight document (CTe) and its storage. Atualiza copies a DTO in, and the
 * tax authority's answers move Situacao through the inherited life cycle. Contabiliza turns each
 * installment into a receivable of the taker, then builds an entry that debits the taker and
 * credits the revenue account with the service value. The entry is looked up by Origem and this
 * CTe's Id. CTesRepositorio numbers CTes, deletes a CTe with its receivables and entry, and frees
 * CTes from a manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Financeiro;
using Newtonsoft.Json;

namespace Domain.Vendas
{
	public class CTeBO : DocumentoDeTransporteBO
	{
		/// <summary>
		/// Origin tag under which the CTe's accounting entry is stored, read by Contabiliza and
		/// removed by ExcluiCTe.
		/// </summary>
		public const string Origem = "CTe";

		public int? IdMDFe { get; set; }
		public IdentificacaoBO Identificacao { get; set; }
		public ParticipanteBO Remetente { get; set; }
		public ParticipanteBO Destinatario { get; set; }
		public decimal ValorDaPrestacao { get; set; }
		public int IdContaDeReceita { get; set; }
		public CargaBO Carga { get; set; }
		public DocumentosBO Documentos { get; set; }
		public CobrancaBO Cobranca { get; set; }

		/// <summary>
		/// InscricaoEstadual is queried on every access, and only the exact string "Produção"
		/// counts as production.
		/// </summary>
		public override bool IsAmbienteProducao => InscricaoEstadual.AmbienteCTe == "Produção";
		protected override string Documento => "CTe";
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Identificacao?.NumeroDoCTe };
		/// <summary>
		/// Tomador code 3 picks the recipient, and every other value picks the sender; unlike
		/// Identificador, this reads Identificacao without a null check.
		/// </summary>
		[JsonIgnore] public ParticipanteBO Tomador => Identificacao.Tomador == 3 ? Destinatario : Remetente;

		public class IdentificacaoBO
		{
			public string NumeroDoCTe { get; set; }
			public string Serie { get; set; }
			public DateTime DataDeEmissao { get; set; }
			public int Cfop { get; set; }
			public string NaturezaDaOperacao { get; set; }
			public int Tomador { get; set; }
			public int IdMunicipioDeInicio { get; set; }
			public int IdMunicipioDeFim { get; set; }
		}

		public class ParticipanteBO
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
		}

		public class CargaBO
		{
			public string ProdutoPredominante { get; set; }
			public decimal ValorDaCarga { get; set; }
			public decimal Quantidade { get; set; }
			public string Unidade { get; set; }
		}

		public class DocumentosBO
		{
			public List<string> ChavesDasNFes { get; set; } = new List<string>();
		}

		public class CobrancaBO
		{
			public FaturaBO Fatura { get; set; }
			public List<DuplicataBO> Duplicatas { get; set; } = new List<DuplicataBO>();
		}

		public class FaturaBO
		{
			public string Numero { get; set; }
			public decimal ValorOriginal { get; set; }
			public decimal ValorDoDesconto { get; set; }
			public decimal ValorLiquido { get; set; }
		}

		public class DuplicataBO
		{
			public int Id { get; set; }
			public string NumeroDaParcela { get; set; }
			public DateTime DataDeVencimento { get; set; }
			public decimal Valor { get; set; }
			public int IdContaAReceber { get; set; }
		}

		/// <summary>Takes the DTO; the receivables of installments the edit drops are deleted with them.</summary>
		public void Atualiza(CTeDTO dto)
		{
			// Read before Copia, because Copia replaces the Duplicatas list whole; installments
			// with no receivable yet (id 0) are left out.
			List<int> contasAnteriores = Cobranca.Duplicatas.Where(d => d.IdContaAReceber > 0).Select(d => d.IdContaAReceber).ToList();
			Copia(dto);
			// Receivables the new installments no longer reference are deleted: with 5 and 7
			// before and installments carrying 5 and 0 after, Except yields 7.
			RepositorioAtual.ContasAReceber.Exclui(contasAnteriores.Except(Cobranca.Duplicatas.Select(d => d.IdContaAReceber)));
		}

		public void RegistraTransmissao(string chaveDeAcesso)
		{
			ChaveDeAcesso = chaveDeAcesso;
			Situacao = Transmitido;
		}

		public void RegistraRejeicao(string chaveDeAcesso, string arquivoXml)
		{
			ChaveDeAcesso = chaveDeAcesso;
			ArquivoXml = arquivoXml;
			Situacao = Rejeitado;
		}

		/// <summary>
		/// Takes the protocol first and hands it to the base in the base's order: key, protocol,
		/// XML.
		/// </summary>
		public void RegistraAutorizacaoDeUso(string numeroDoProtocolo, string chaveDeAcesso, string arquivoXml) => RegistraAutorizacao(chaveDeAcesso, numeroDoProtocolo, arquivoXml);

		/// <summary>
		/// Posts the freight sale: the taker's account is debited and the revenue account credited
		/// with the service value; each installment becomes (or updates) a receivable of the taker.
		/// An edited CTe keeps its entry, rebuilt.
		/// </summary>
		public LancamentoContabilBO Contabiliza()
		{
			// Throws before anything is saved when the taker is not on file.
			ClienteFornecedorBO tomador = RepositorioAtual.ClientesFornecedores.Consulta(Tomador.Id) ?? throw new Exception("Tomador do CTe não encontrado!");
			int idEmpresa = InscricaoEstadual.IdEmpresa;
			List<ContaAReceberBO> contas = Cobranca.Duplicatas.Select(d =>
			{
				// A posted installment reuses its receivable, while a new one, or one whose
				// receivable is gone, gets a fresh title; every field below is rewritten, so
				// edited dates and values reach it.
				ContaAReceberBO conta = (d.IdContaAReceber > 0 ? RepositorioAtual.ContasAReceber.Consulta(d.IdContaAReceber) : null) ?? new ContaAReceberBO { Tipo = "Titulo" };
				conta.IdEmpresa = idEmpresa;
				conta.IdCliente = tomador.Id;
				conta.DataDeVencimento = d.DataDeVencimento;
				conta.ValorPrincipal = d.Valor;
				conta.Descricao = string.Format("CTe {0} parcela {1}", Identificacao.NumeroDoCTe, d.NumeroDaParcela);
				return conta;
			}).ToList();
			// With no installments nothing is saved here and the CTe is not saved again.
			if (contas.Any())
			{
				RepositorioAtual.ContasAReceber.Salva(contas);
				// Submitted now so that new receivables have their Ids before those are copied to
				// the installments.
				RepositorioAtual.SubmitChanges();
				// Pairs by position: Select keeps the Duplicatas order, so contas[i] belongs to
				// Duplicatas[i].
				for (int i = 0; i < contas.Count; i++) Cobranca.Duplicatas[i].IdContaAReceber = contas[i].Id;
				RepositorioAtual.CTes.SalvaCTe(this);
			}

			// Reusing this CTe's stored entry makes reposting rebuild it instead of adding a
			// second one.
			LancamentoContabilBO lancamento = RepositorioAtual.LancamentosContabeis.Consulta(Origem, Id) ?? new LancamentoContabilBO { Origem = Origem, IdOrigem = Id };
			lancamento.IdEmpresa = idEmpresa;
			lancamento.DataReferencia = Identificacao.DataDeEmissao;
			lancamento.Historico = string.Format("Frete CTe {0} - {1}", Identificacao.NumeroDoCTe, tomador.Nome);
			// Cleared so the rebuilt entry holds only the two splits below.
			lancamento.Partidas = new List<LancamentoContabilBO.Partida>();
			int contaDoTomador = tomador.IdContaContabil ?? throw new Exception(string.Format("Conta contábil do cliente {0} não informada!", tomador.Nome));
			// Balanced by construction: a service value of 1500 debits 1500 on the taker's account
			// and credits 1500 on IdContaDeReceita.
			return lancamento.Debita(contaDoTomador, ValorDaPrestacao).Credita(IdContaDeReceita, ValorDaPrestacao);
		}
	}
}

namespace DataAccess.Context
{
	using Domain.Vendas;

	public partial class Repositorio
	{
		public CTesRepositorio CTes => new CTesRepositorio();
	}

	public class CTesRepositorio : RepositorioDe<CTeBO>
	{
		public CTeBO ConsultaCTe(int id) => Consulta(id);

		/// <summary>
		/// Missing or non-numeric numbers count as 0, and an inscription with no CTe yields 0;
		/// "000123" counts as 123.
		/// </summary>
		public int ConsultaNumeroDoUltimoCTe(int idInscricaoEstadual) => Tabela.Where(c => c.IdInscricaoEstadual == idInscricaoEstadual).Select(c => DocumentoDeTransporteBO.Numero(c.Identificacao?.NumeroDoCTe)).DefaultIfEmpty(0).Max();

		public void SalvaCTe(CTeBO cTe) => Salva(cTe);

		/// <summary>Removes the CTe with its receivables and its accounting entry.</summary>
		public void ExcluiCTe(int id)
		{
			Repositorio repositorio = new Repositorio();
			// Receivable ids are read from the stored CTe before it is deleted, taking only
			// installments with a receivable.
			repositorio.ContasAReceber.Exclui(Consulta(id).Cobranca.Duplicatas.Where(d => d.IdContaAReceber > 0).Select(d => d.IdContaAReceber));
			repositorio.LancamentosContabeis.Exclui(CTeBO.Origem, id);
			Exclui(id);
		}

		/// <summary>Frees the CTes of a manifest (but those it still carries), so another manifest can take them.</summary>
		public void DesvinculaCTesDeMDFe(int idMDFe, IEnumerable<int> idsMantidos = null)
		{
			// A null idsMantidos frees every CTe of the manifest; otherwise the listed ones stay
			// linked.
			foreach (CTeBO cTe in Tabela.Where(c => c.IdMDFe == idMDFe && (idsMantidos == null || !idsMantidos.Contains(c.Id))))
			{
				cTe.IdMDFe = null;
				Salva(cTe);
			}
		}
	}
}
