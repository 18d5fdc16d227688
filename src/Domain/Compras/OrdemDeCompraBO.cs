/*
 * Models a purchase order from a supplier, with its items, currency, discount and approval state.
 * Atualiza takes the edited data but keeps the stored situation and number, and it prepares a
 * foreign-currency record when the currency is not 1. Aprova then checks the approval limit, and
 * ValidaEmpenho checks each item against approved purchase requisitions, whose list is built from
 * the items' origins. Approval request e-mails are built through SolicitacoesPorEMail. Each
 * delivery of an item is an EntregaDeCompraBO, and the delivered total is checked against the
 * ordered quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.Administracao;
using Domain.ContabilidadeGerencial;
using Domain.Financeiro;
using Infra.Email;
using Newtonsoft.Json;

namespace Domain.Compras
{
	public class OrdemDeCompraBO : Registro
	{
		/// <summary>
		/// Origem is also the key used in Atualiza to look up the order's foreign-currency
		/// document; the other two are the values Situacao takes.
		/// </summary>
		public const string Origem = "Ordem de Compra", AguardandoAprovacao = "Aguardando aprovação", Aprovada = "Aprovada";
		private List<RequisicaoDeCompraBO> requisicoes;

		public Guid Uid { get; set; }
		public int IdEmpresa { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdFornecedor { get; set; }
		/// <summary>
		/// 1 is the local currency: every check below treats only an IdMoeda above 1 as foreign.
		/// </summary>
		public int IdMoeda { get; set; } = 1;
		public decimal Cotacao { get; set; }
		public decimal ValorDoDesconto { get; set; }
		public string Observacoes { get; set; }
		public bool IsServicoAgricola { get; set; }
		public bool IsFrotas { get; set; }
		public string Situacao { get; set; }
		public int? IdUsuarioAprovador { get; set; }
		public DateTime? DataDaAprovacao { get; set; }
		public List<Item> Itens { get; set; } = new List<Item>();

		[JsonIgnore] public int IdMoedaOriginal { get; private set; }
		[JsonIgnore] public DocumentoEmMoedaEstrangeiraBO DocumentoEmMoedaEstrangeira { get; private set; }
		[JsonIgnore] public EmpresaBO Empresa => RepositorioAtual.Empresas.Consulta(IdEmpresa);
		[JsonIgnore] public ClienteFornecedorBO Fornecedor => RepositorioAtual.ClientesFornecedores.Consulta(IdFornecedor);
		/// <summary>
		/// The list is loaded on first access and then kept, so origins added to Itens afterwards
		/// are not seen by this instance.
		/// </summary>
		[JsonIgnore] public List<RequisicaoDeCompraBO> Requisicoes => requisicoes ?? (requisicoes = RepositorioAtual.RequisicoesDeCompras.Lista(Itens.SelectMany(i => i.Origens).Select(o => o.IdRequisicao)));

		/// <summary>
		/// Example: items of 2 × 10.00 and 3 × 5.00 with a discount of 5.00 give 30.00.
		/// </summary>
		public decimal ValorLiquido => Itens.Sum(i => i.Quantidade * i.ValorUnitario) - ValorDoDesconto;
		/// <summary>
		/// With IdMoeda 2 and Cotacao 5.20, a net value of 30.00 becomes 156.00; in the local
		/// currency the value is left as is.
		/// </summary>
		public decimal ValorLiquidoEmMoedaCorrente => IdMoeda > 1 ? ValorLiquido * Cotacao : ValorLiquido;
		public bool IsAprovada => Situacao == Aprovada;
		public bool IsAprovacaoPorAlcada => RepositorioAtual.ParametrosDeSistema.ValorDeParametroAsBool("APROVACAO_DE_COMPRAS_POR_ALCADA");
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Descricao };
		private string Descricao => $"Ordem de compra {Numero} de {Data:dd/MM/yyyy}";

		public void Atualiza(OrdemDeCompraDTO dto)
		{
			// Recorded before Copia, so the currency held before the edit is still available after
			// the DTO overwrites IdMoeda.
			IdMoedaOriginal = IdMoeda;
			string situacao = Situacao;
			int numero = Numero;
			Copia(dto);
			// Approving through the DTO sets Aprovada directly. Otherwise a saved situation is
			// kept, and a new order starts as awaiting approval.
			Situacao = dto.Aprovar ? Aprovada : situacao ?? AguardandoAprovacao;
			// A saved number is kept. A new order gets the company's last number plus one, using
			// the IdEmpresa just copied from the DTO.
			Numero = numero > 0 ? numero : RepositorioAtual.OrdensDeCompras.UltimoNumero(IdEmpresa) + 1;
			// Carries over the Id of any document already stored for this origin and order, or 0
			// when there is none.
			if (IdMoeda > 1) DocumentoEmMoedaEstrangeira = new DocumentoEmMoedaEstrangeiraBO { Id = RepositorioAtual.DocumentosEmMoedaEstrangeira.ConsultaDocumento(Origem, Id)?.Id ?? 0, Origem = Origem, Data = Data, IdMoeda = IdMoeda, Cotacao = Cotacao, Valor = ValorLiquido };
		}

		public void Aprova(UsuarioBO usuario)
		{
			// The limit is checked only when the system parameter is on, and the comparison is in
			// the local currency; a user whose limit equals the value may approve.
			if (IsAprovacaoPorAlcada && usuario.ValorAlcadaCompras < ValorLiquidoEmMoedaCorrente) throw new Exception("Alçada insuficiente!");
			Situacao = Aprovada;
			IdUsuarioAprovador = usuario.Id;
			DataDaAprovacao = DateTime.Now;
		}

		// With purchases controlled by commitment every item must come from approved requisitions
		// and stay within the quantity they requested.
		public void ValidaEmpenho()
		{
			foreach (Item item in Itens)
			{
				// Only items of approved requisitions are matched, by requisition item Id. The
				// limit is the requisition items' own Quantidade, not
				// OrigemDeItem.QuantidadeRequisitada. Example: origins requesting 4 and 6 allow up
				// to 10, and 11 throws.
				List<RequisicaoDeCompraBO.Item> origens = Requisicoes.Where(r => r.IsAprovada).SelectMany(r => r.Itens).Where(i => item.Origens.Any(o => o.IdItemDeRequisicao == i.Id)).ToList();
				if (!origens.Any() || item.Quantidade > origens.Sum(i => i.Quantidade)) throw new Exception($"O item {item.Descricao} não está empenhado em requisição de compra aprovada!");
			}
		}

		/// <summary>
		/// The supplier name is empty when the supplier is not found; amounts use two decimals in
		/// the current culture.
		/// </summary>
		public List<ParametrosParaEMail> GeraSolicitacoesDeAprovacao(List<int> idsUsuarios) => SolicitacoesPorEMail.Gera(RepositorioAtual, idsUsuarios, "aprovação", Descricao, $"fornecedor {Fornecedor?.Nome}, valor líquido {ValorLiquidoEmMoedaCorrente:N2}. {Observacoes}", new[] { "Item", "Quantidade", "Valor unitário" }, Itens.Select(i => new[] { i.Descricao, $"{i.Quantidade:N2}", $"{i.ValorUnitario:N2}" }));

		public class Item
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Descricao { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorUnitario { get; set; }
			public List<OrigemDeItem> Origens { get; set; } = new List<OrigemDeItem>();

			public void ValidaQuantidadeEntregue()
			{
				// A delivered total equal to the ordered quantity passes; only an excess throws.
				if (new Repositorio().EntregasDeCompras.QuantidadeEntregue(Id) > Quantidade) throw new Exception($"A quantidade entregue do item {Descricao} passa a quantidade da ordem de compra!");
			}
		}

		public class OrigemDeItem
		{
			public int IdRequisicao { get; set; }
			public int IdItemDeRequisicao { get; set; }
			public decimal QuantidadeRequisitada { get; set; }
		}
	}

	/// <summary>A delivery of an order item, made by a transport document.</summary>
	public class EntregaDeCompraBO : Registro
	{
		public int IdOrdemDeCompra { get; set; }
		public int IdItemDeOrdemDeCompra { get; set; }
		public int? IdConhecimentoDeTransporte { get; set; }
		public DateTime Data { get; set; }
		public decimal Quantidade { get; set; }
		public string Documento { get; set; }

		/// <summary>
		/// Throws instead of returning null when the order item is not found.
		/// </summary>
		[JsonIgnore] public OrdemDeCompraBO.Item ItemDeOrdemDeCompra => RepositorioAtual.OrdensDeCompras.ConsultaItem(IdOrdemDeCompra, IdItemDeOrdemDeCompra) ?? throw new Exception("Item da ordem de compra não encontrado!");
	}
}
