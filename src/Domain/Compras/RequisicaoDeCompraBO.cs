/*
 * Tracks a purchase requisition through an ordered list of situations, from awaiting the
 * pre-approval request to purchase closed. Atualiza copies edited data but keeps the situation.
 * PreAprova and Aprova move the situation only forward, through Muda, and the closing pair
 * switches it between Aprovada and Compra encerrada. GeraVersao saves a numbered DTO snapshot.
 * Request e-mails go through SolicitacoesPorEMail, which builds one HTML message per user who has
 * an address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Infra.Email;
using Newtonsoft.Json;

namespace Domain.Compras
{
	public class RequisicaoDeCompraBO : Registro
	{
		/// <summary>
		/// The order of this array is the order of the workflow. Aprovada, CompraEncerrada,
		/// IsAguardandoProvidenciasParaAprovacao and Muda all rely on positions, so inserting or
		/// moving an entry changes them all.
		/// </summary>
		public static readonly string[] Situacoes = { "Aguardando solicitação de pré-aprovação", "Aguardando providências para pré-aprovação", "Aguardando pré-aprovação", "Aguardando providências para aprovação", "Aguardando aprovação", "Aprovada", "Compra encerrada" };
		public static string Aprovada => Situacoes[5];
		public static string CompraEncerrada => Situacoes[6];

		public Guid Uid { get; set; }
		public int IdEmpresa { get; set; }
		public DateTime Data { get; set; }
		public string Solicitante { get; set; }
		public string Observacoes { get; set; }
		public string SituacaoDaRequisicao { get; set; }
		public List<Item> Itens { get; set; } = new List<Item>();

		public bool IsAprovada => SituacaoDaRequisicao == Aprovada;
		public bool IsAguardandoProvidenciasParaAprovacao => SituacaoDaRequisicao == Situacoes[3];
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Descricao };
		private string Descricao => $"Requisição de compra {Id} de {Data:dd/MM/yyyy}";

		public void Atualiza(RequisicaoDeCompraDTO dto)
		{
			// The situation is saved before Copia so the DTO cannot change it; a new requisition
			// starts at the first situation.
			string situacao = SituacaoDaRequisicao;
			Copia(dto);
			SituacaoDaRequisicao = situacao ?? Situacoes[0];
			// Aprova goes through Muda, so approving a requisition whose purchase is closed
			// throws.
			if (dto.Aprovar && !IsAprovada) Aprova();
		}

		public VersaoDeRequisicaoDeCompraBO GeraVersao()
		{
			// Version numbers run per requisition, one past the last stored for this Id.
			int numero = RepositorioAtual.VersoesDeRequisicoesDeCompras.UltimoNumero(Id) + 1;
			// The JSON round trip builds a separate DTO, so later changes to this requisition do
			// not reach the version.
			RequisicaoDeCompraDTO copia = JsonConvert.DeserializeObject<RequisicaoDeCompraDTO>(JsonConvert.SerializeObject(this));
			copia.NumeroDaVersao = numero;
			return new VersaoDeRequisicaoDeCompraBO { IdRequisicao = Id, NumeroDaVersao = numero, DataEHora = DateTime.Now, Requisicao = copia };
		}

		/// <summary>
		/// Moves to Aguardando providências para aprovação (index 3), not to Aguardando
		/// pré-aprovação.
		/// </summary>
		public void PreAprova() => Muda(3);

		public void Aprova() => Muda(5);

		public void AtribuiSituacaoDeCompraEncerrada()
		{
			if (!IsAprovada) throw new Exception($"{Descricao} não está aprovada!");
			SituacaoDaRequisicao = CompraEncerrada;
		}

		public void DesfazSituacaoDeCompraEncerrada()
		{
			if (SituacaoDaRequisicao != CompraEncerrada) throw new Exception($"{Descricao} não está com a compra encerrada!");
			SituacaoDaRequisicao = Aprovada;
		}

		public List<ParametrosParaEMail> GeraSolicitacoesDePreAprovacao(List<int> idsUsuarios) => GeraSolicitacoes(idsUsuarios, "pré-aprovação");

		public List<ParametrosParaEMail> GeraSolicitacoesDeAprovacao(List<int> idsUsuarios) => GeraSolicitacoes(idsUsuarios, "aprovação");

		private List<ParametrosParaEMail> GeraSolicitacoes(List<int> idsUsuarios, string etapa) => SolicitacoesPorEMail.Gera(RepositorioAtual, idsUsuarios, etapa, Descricao, $"solicitante {Solicitante}. {Observacoes}", new[] { "Item", "Quantidade" }, Itens.Select(i => new[] { i.Descricao, $"{i.Quantidade:N2}" }));

		// Any situation before the new one (in the order of Situacoes) may move to it.
		private void Muda(int nova)
		{
			// Example: from index 2, PreAprova (3) is allowed, and calling it again at 3 throws. A
			// situation missing from the array gives -1, so any move is allowed.
			if (Array.IndexOf(Situacoes, SituacaoDaRequisicao) >= nova) throw new Exception($"Operação não permitida para requisição na situação {SituacaoDaRequisicao}!");
			SituacaoDaRequisicao = Situacoes[nova];
		}

		public class Item
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Descricao { get; set; }
			public decimal Quantidade { get; set; }
		}
	}

	public class VersaoDeRequisicaoDeCompraBO : Registro
	{
		public int IdRequisicao { get; set; }
		public int NumeroDaVersao { get; set; }
		public DateTime DataEHora { get; set; }
		public RequisicaoDeCompraDTO Requisicao { get; set; }
	}

	/// <summary>One request e-mail per destination user with an e-mail address, naming the document and its items.</summary>
	public static class SolicitacoesPorEMail
	{
		public static List<ParametrosParaEMail> Gera(Repositorio repositorio, IEnumerable<int> idsUsuarios, string etapa, string documento, string detalhes, string[] cabecalho, IEnumerable<string[]> linhas)
		{
			// The header is the first row. Every cell, header included, is a td, and values are
			// inserted as given.
			string tabela = string.Concat(new[] { cabecalho }.Concat(linhas).Select(l => $"<tr>{string.Concat(l.Select(c => $"<td>{c}</td>"))}</tr>"));
			// Users without an e-mail address get no message, so the list can be shorter than
			// idsUsuarios, or empty.
			return repositorio.Usuarios.Lista(idsUsuarios).Where(u => !string.IsNullOrWhiteSpace(u.Email)).Select(u => new ParametrosParaEMail { Destinatarios = new List<string> { u.Email }, Assunto = $"Solicitação de {etapa}: {documento}", Corpo = $"<p>Prezado(a) {u.Nome},</p><p>Solicitamos a {etapa}: {documento}, {detalhes}</p><table>{tabela}</table>" }).ToList();
		}
	}
}
