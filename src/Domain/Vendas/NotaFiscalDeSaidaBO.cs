/*
 * Models an invoice, outgoing or entry type, and derives the stock movements and accounting
 * entries it causes. Atualiza copies a DTO in, and Valida checks references, numbering and values.
 * GeraSaidasDeEstoque and GeraEntradasEmEstoque build movements for items with a storage place.
 * The Contabiliza methods build entries under three origins: the note itself, the stock write-off
 * read back from stored movements, and direct shipment from a crop. Every entry starts from
 * NovoLancamento, dated at issue and naming note and client. NotasFiscaisDeSaidaRepositorio
 * numbers notes, detects duplicate numbers and lists notes by access key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Constants.VO;
using DataAccess.Context;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Newtonsoft.Json;

namespace Domain.Vendas
{
	public partial class NotaFiscalDeSaidaBO : Registro
	{
		/// <summary>
		/// Origem also tags the note's stock movements, which is how MovimentosGerados finds them
		/// again.
		/// </summary>
		public const string Origem = "Nota Fiscal de Saída";
		public const string OrigemBaixaDeEstoque = "Baixa de Estoque NF Saída";
		public const string OrigemEmbarqueDireto = "Embarque Direto NF Saída";

		public int IdEmpresa { get; set; }
		public int? IdInscricaoEstadual { get; set; }
		public int IdCliente { get; set; }
		public int IdNaturezaDeOperacao { get; set; }
		public string NumeroNotaFiscal { get; set; }
		public string SerieNotaFiscal { get; set; }
		public int TipoDeNotaFiscal { get; set; }
		public int? Finalidade { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public DateTime DataDeSaida { get; set; }
		public string SituacaoNFe { get; set; }
		public string ChaveDeAcesso { get; set; }
		public string InformacoesComplementares { get; set; }
		public int? IdTransportadora { get; set; }
		public int? ModalidadeFrete { get; set; }
		public string PlacaDoVeiculo { get; set; }
		public int? IdUnidadeDaFederacaoDoVeiculo { get; set; }
		public string PlacaDoReboque { get; set; }
		public int? IdUnidadeDaFederacaoDoReboque { get; set; }
		public List<Item> Itens { get; set; } = new List<Item>();
		public List<Volume> Volumes { get; set; } = new List<Volume>();
		public List<Duplicata> Duplicatas { get; set; } = new List<Duplicata>();
		public List<NotaReferenciada> NotasReferenciadas { get; set; } = new List<NotaReferenciada>();

		[JsonIgnore] public EmpresaBO Empresa => RepositorioAtual.Empresas.Consulta(IdEmpresa);
		[JsonIgnore] public InscricaoEstadualBO InscricaoEstadual => IdInscricaoEstadual.HasValue ? RepositorioAtual.InscricoesEstaduais.Consulta(IdInscricaoEstadual.Value) : null;
		[JsonIgnore] public ClienteFornecedorBO Cliente => RepositorioAtual.ClientesFornecedores.Consulta(IdCliente);
		[JsonIgnore] public ClienteFornecedorBO Transportadora => IdTransportadora.HasValue ? RepositorioAtual.ClientesFornecedores.Consulta(IdTransportadora.Value) : null;
		[JsonIgnore] public EstadoBO UnidadeDaFederacaoDoVeiculo => IdUnidadeDaFederacaoDoVeiculo.HasValue ? RepositorioAtual.Estados.Consulta(IdUnidadeDaFederacaoDoVeiculo.Value) : null;
		[JsonIgnore] public EstadoBO UnidadeDaFederacaoDoReboque => IdUnidadeDaFederacaoDoReboque.HasValue ? RepositorioAtual.Estados.Consulta(IdUnidadeDaFederacaoDoReboque.Value) : null;
		[JsonIgnore] public NaturezaDeOperacaoBO NaturezaDeOperacao => RepositorioAtual.NaturezasDeOperacoes.Consulta(IdNaturezaDeOperacao);

		/// <summary>
		/// The party-side split of every entry below uses this sum, so it equals the per-item
		/// splits it balances.
		/// </summary>
		public decimal ValorLiquido => Itens.Sum(i => i.ValorLiquido);
		public bool IsSaida => TipoDeNotaFiscal == TipoDeNotaFiscalVO.Saida.Id;
		/// <summary>
		/// Type 0 counts as entry; Valida admits only 0 and 1.
		/// </summary>
		public bool IsEntrada => TipoDeNotaFiscal == 0;
		public bool IsDevolucao => Finalidade == FinalidadeDeNFeVO.Devolucao.Codigo;
		/// <summary>
		/// Matches on the last three CFOP digits: 5553 and 6553 both give 553, and an item without
		/// CfopSaida never matches.
		/// </summary>
		public bool IsDevolucaoDeAtivoImobilizado => IsDevolucao && Itens.Any(i => i.CfopSaida % 1000 == 553);
		/// <summary>
		/// One installment is enough to make the note an invoice.
		/// </summary>
		public bool IsNotaFiscalFatura => Duplicatas.Any();
		public List<Item> ItensComIndicacaoDeLocalDeArmazenagem => Itens.Where(i => i.IdLocalDeArmazenagem.HasValue).ToList();
		public List<Item> ItensComIndicacaoDeLavouraDeOrigem => Itens.Where(i => i.IdLavouraDeOrigem.HasValue).ToList();

		public partial class Item
		{
			public int Id { get; set; }
			public int IdItemDeEstoque { get; set; }
			public string Especificacoes { get; set; }
			public int? CfopSaida { get; set; }
			public decimal Quantidade { get; set; }
			public decimal ValorUnitario { get; set; }
			public decimal ValorTotal { get; set; }
			public decimal ValorDesconto { get; set; }
			public int? IdLocalDeArmazenagem { get; set; }
			public int? IdLavouraDeOrigem { get; set; }
			/// <summary>
			/// Net value: a total of 1000, a discount of 50, freight of 30 and IPI of 20 give 1000.
			/// </summary>
			public decimal ValorLiquido => ValorTotal - ValorDesconto + ValorFrete + ValorSeguro + ValorOutrasDespesas + ValorIpi;
			/// <summary>
			/// Opens a new Repositorio on every access, and Valida and the posting methods read it
			/// repeatedly.
			/// </summary>
			[JsonIgnore] public ItemDeEstoqueBO ItemDeEstoque => new Repositorio().ItensDeEstoque.Consulta(IdItemDeEstoque);
		}

		public partial class Volume
		{
			public int Id { get; set; }
			public string Especie { get; set; }
			public decimal? Quantidade { get; set; }
			public decimal? PesoBruto { get; set; }
			public decimal? PesoLiquido { get; set; }
		}

		public partial class Duplicata
		{
			public int Id { get; set; }
			public string NumeroParcela { get; set; }
			public DateTime DataVencimento { get; set; }
			public decimal ValorPrincipal { get; set; }
			public decimal ValorDasRetencoes { get; set; }
		}

		public partial class NotaReferenciada
		{
			public int Id { get; set; }
			public string ChaveDeAcesso { get; set; }
		}

		public void Atualiza(NotaFiscalDeSaidaDTO dto)
		{
			Copia(dto);
		}

		public void Valida()
		{
			// Each reference is read from the repository again, and the first failing check throws
			// its message.
			if (Empresa == null) throw new Exception("Empresa não encontrada!");
			// Also rejects a note without IdInscricaoEstadual, since InscricaoEstadual is then
			// null; that is what lets .Value be read further down.
			if (InscricaoEstadual == null || InscricaoEstadual.IdEmpresa != IdEmpresa) throw new Exception("Inscrição estadual não pertence à empresa!");
			if (Cliente == null) throw new Exception("Cliente não encontrado!");
			if (NaturezaDeOperacao == null) throw new Exception("Natureza de operação não encontrada!");
			if (TipoDeNotaFiscal != 0 && TipoDeNotaFiscal != 1) throw new Exception("Tipo de nota fiscal inválido!");
			if (string.IsNullOrWhiteSpace(NumeroNotaFiscal)) throw new Exception("Número da nota fiscal não informado!");
			if (DataDeEmissao == DateTime.MinValue) throw new Exception("Data de emissão não informada!");
			if (IdTransportadora.HasValue && Transportadora == null) throw new Exception("Transportadora não encontrada!");
			if (!Itens.Any()) throw new Exception("Nota fiscal sem itens!");
			// Runs before the item checks; the comparison rules are those of ExisteNumero.
			if (RepositorioAtual.NotasFiscaisDeSaida.ExisteNumero(Id, IdInscricaoEstadual.Value, SerieNotaFiscal, NumeroNotaFiscal)) throw new Exception(string.Format("Nota fiscal {0} já cadastrada para a inscrição estadual!", NumeroNotaFiscal));
			foreach (Item item in Itens)
			{
				if (item.ItemDeEstoque == null) throw new Exception(string.Format("Item de estoque {0} não encontrado!", item.IdItemDeEstoque));
				if (item.Quantidade <= 0) throw new Exception(string.Format("Item {0} - quantidade deve ser maior que zero!", item.ItemDeEstoque.Nome));
				// The discount may equal the total (net 0) but not exceed it.
				if (item.ValorTotal < 0 || item.ValorDesconto < 0 || item.ValorDesconto > item.ValorTotal) throw new Exception(string.Format("Item {0} - valores inválidos!", item.ItemDeEstoque.Nome));
				if (item.IdLocalDeArmazenagem.HasValue && RepositorioAtual.LocaisDeArmazenagem.Consulta(item.IdLocalDeArmazenagem.Value) == null) throw new Exception(string.Format("Item {0} - local de armazenagem não encontrado!", item.ItemDeEstoque.Nome));
			}
			// A note with no installments passes; each installment present needs a value above
			// zero.
			if (Duplicatas.Any(d => d.ValorPrincipal <= 0)) throw new Exception("Duplicata com valor inválido!");
		}

		public List<MovimentoDeEstoqueBO> GeraSaidasDeEstoque() => GeraMovimentos(false);

		public List<MovimentoDeEstoqueBO> GeraEntradasEmEstoque() => GeraMovimentos(true);

		/// <summary>
		/// Movements are dated by DataDeSaida, or by DataDeEmissao when no exit date is set. They
		/// carry Origem and Id so MovimentosGerados finds them again. An entry that is not a return
		/// is valued at the item's net value. Other movements are valued at quantity times the
		/// average cost at that place, rounded to cents: 3 × 12.345 = 37.035 gives 37.04.
		/// </summary>
		private List<MovimentoDeEstoqueBO> GeraMovimentos(bool isEntrada)
		{
			SaldosDeEstoqueRepositorio saldos = RepositorioAtual.SaldosDeEstoque;
			// Only items with a storage place move stock; the rest yield no movement.
			return ItensComIndicacaoDeLocalDeArmazenagem.Select(i => new MovimentoDeEstoqueBO
			{
				IdItemDeEstoque = i.IdItemDeEstoque,
				IdLocalDeArmazenagem = i.IdLocalDeArmazenagem.Value,
				Data = DataDeSaida == DateTime.MinValue ? DataDeEmissao : DataDeSaida,
				IsEntrada = isEntrada,
				Quantidade = i.Quantidade,
				Valor = isEntrada && !IsDevolucao ? i.ValorLiquido : decimal.Round(i.Quantidade * saldos.ConsultaCustoMedio(i.IdItemDeEstoque, i.IdLocalDeArmazenagem.Value), 2),
				Origem = Origem,
				IdOrigem = Id,
				Historico = string.Format("NF {0} - {1}", NumeroNotaFiscal, Cliente?.Nome)
			}).ToList();
		}

		/// <summary>
		/// Reads the stored movements of this note instead of generating new ones, so posting
		/// follows what was saved.
		/// </summary>
		private List<MovimentoDeEstoqueBO> MovimentosGerados => RepositorioAtual.MovimentosDeEstoque.ListaMovimentos(Origem, Id);

		private LancamentoContabilBO NovoLancamento(string origem, string historico) => new LancamentoContabilBO { IdEmpresa = IdEmpresa, DataReferencia = DataDeEmissao, Origem = origem, IdOrigem = Id, Historico = string.Format("{0} NF {1} - {2}", historico, NumeroNotaFiscal, Cliente?.Nome) };

		/// <summary>
		/// A missing account becomes an error naming what is missing and, when an item is passed,
		/// which item.
		/// </summary>
		private static int Conta(int? conta, string descricao, ItemDeEstoqueBO item) => conta ?? throw new Exception(string.Format("Conta contábil de {0} não informada{1}!", descricao, item == null ? "" : " para o item " + item.Nome));

		private int ContaDoCliente => Conta(Cliente.IdContaContabil, "cliente/fornecedor " + Cliente.Nome, null);

		private LancamentoContabilBO ContabilizaMovimentos(string historico, bool isEntrada)
		{
			LancamentoContabilBO lancamento = NovoLancamento(OrigemBaixaDeEstoque, historico);
			// One pair of splits per item: movements of 40 and 60 for the same item post 100 once;
			// entries move value from cost to stock, write-offs the reverse.
			foreach (IGrouping<int, MovimentoDeEstoqueBO> movimentos in MovimentosGerados.GroupBy(m => m.IdItemDeEstoque))
			{
				ItemDeEstoqueBO item = movimentos.First().ItemDeEstoque;
				decimal valor = movimentos.Sum(m => m.Valor);
				int estoque = Conta(item.IdContaDeEstoque, "estoque", item), custo = Conta(item.IdContaDeCusto, "custo", item);
				if (isEntrada) lancamento.Debita(estoque, valor).Credita(custo, valor);
				else lancamento.Debita(custo, valor).Credita(estoque, valor);
			}
			return lancamento;
		}

		public LancamentoContabilBO ContabilizaSaidasDeEstoque() => ContabilizaMovimentos("Baixa de estoque", false);

		public LancamentoContabilBO ContabilizaEntradasEmEstoque() => ContabilizaMovimentos("Reversão de estoque", true);

		// Goods shipped straight from the field, not through stock: their average cost passes from the crop of origin to the item's cost.
		private LancamentoContabilBO ContabilizaEmbarque(string historico, bool isDevolucao)
		{
			LancamentoContabilBO lancamento = NovoLancamento(OrigemEmbarqueDireto, historico);
			foreach (Item i in ItensComIndicacaoDeLavouraDeOrigem)
			{
				ItemDeEstoqueBO item = i.ItemDeEstoque;
				// The item's average cost is taken with no place, times quantity, rounded to
				// cents.
				decimal valor = decimal.Round(i.Quantidade * RepositorioAtual.SaldosDeEstoque.ConsultaCustoMedio(i.IdItemDeEstoque), 2);
				// A crop that is not on file and a crop without a cost account end in the same
				// error.
				int lavoura = Conta(RepositorioAtual.Lavouras.Consulta(i.IdLavouraDeOrigem.Value)?.IdContaDeCusto, "custo da lavoura de origem", item), custo = Conta(item.IdContaDeCusto, "custo", item);
				// A return moves the value from the item's cost back to the crop.
				if (isDevolucao) lancamento.Debita(lavoura, valor).Credita(custo, valor);
				else lancamento.Debita(custo, valor).Credita(lavoura, valor);
			}
			return lancamento;
		}

		public LancamentoContabilBO ContabilizaEmbarqueDireto() => ContabilizaEmbarque("Embarque direto", false);

		public LancamentoContabilBO ContabilizaDevolucaoDeEmbarqueDireto() => ContabilizaEmbarque("Devolução de embarque direto", true);

		public LancamentoContabilBO ContabilizaVenda()
		{
			LancamentoContabilBO lancamento = NovoLancamento(Origem, "Venda");
			// The client is debited with the total, and each item's revenue account is credited
			// with that item's net value; the credits add up to the debit.
			lancamento.Debita(ContaDoCliente, ValorLiquido);
			foreach (Item i in Itens) lancamento.Credita(Conta(i.ItemDeEstoque.IdContaDeReceita, "receita", i.ItemDeEstoque), i.ValorLiquido);
			return lancamento;
		}

		// An outgoing return sends back goods bought: the party is debited and the stock (the cost, for
		// items outside stock) is credited with the note's value.
		public LancamentoContabilBO ContabilizaDevolucaoDeCompra()
		{
			LancamentoContabilBO lancamento = NovoLancamento(Origem, "Devolução");
			lancamento.Debita(ContaDoCliente, ValorLiquido);
			// Items with a storage place credit their stock account, the rest their cost account.
			foreach (Item i in Itens) lancamento.Credita(i.IdLocalDeArmazenagem.HasValue ? Conta(i.ItemDeEstoque.IdContaDeEstoque, "estoque", i.ItemDeEstoque) : Conta(i.ItemDeEstoque.IdContaDeCusto, "custo", i.ItemDeEstoque), i.ValorLiquido);
			return lancamento;
		}

		// The stock itself is posted by ContabilizaEntradasEmEstoque (stock against cost), so an entry
		// note debits the cost (a return debits the revenue back) against the party.
		public LancamentoContabilBO ContabilizaEntradas()
		{
			LancamentoContabilBO lancamento = NovoLancamento(Origem, IsDevolucao ? "Devolução de venda" : "Entrada");
			// Debits go per item, then one credit to the party for the total.
			foreach (Item i in Itens) lancamento.Debita(IsDevolucao ? Conta(i.ItemDeEstoque.IdContaDeReceita, "receita", i.ItemDeEstoque) : Conta(i.ItemDeEstoque.IdContaDeCusto, "custo", i.ItemDeEstoque), i.ValorLiquido);
			lancamento.Credita(ContaDoCliente, ValorLiquido);
			return lancamento;
		}
	}
}

namespace DataAccess.Context
{
	using Domain.Vendas;

	public partial class Repositorio
	{
		public NotasFiscaisDeSaidaRepositorio NotasFiscaisDeSaida => new NotasFiscaisDeSaidaRepositorio();
	}

	public partial class NotasFiscaisDeSaidaRepositorio : RepositorioDe<NotaFiscalDeSaidaBO>
	{
		/// <summary>
		/// Non-numeric numbers count as 0, and an inscription with no notes gives 0.
		/// </summary>
		public int ConsultaNumeroDaUltimaNota(int idInscricaoEstadual) => Tabela.Where(n => n.IdInscricaoEstadual == idInscricaoEstadual).Select(n => int.TryParse(n.NumeroNotaFiscal, out int numero) ? numero : 0).DefaultIfEmpty(0).Max();

		/// <summary>
		/// Spaces and leading zeros are ignored, so "00123 " clashes with "123"; a stored null
		/// number compares as empty, and the note's own Id is skipped so an edit does not clash
		/// with itself.
		/// </summary>
		public bool ExisteNumero(int id, int idInscricaoEstadual, string serie, string numero) => Tabela.Any(n => n.Id != id && n.IdInscricaoEstadual == idInscricaoEstadual && n.SerieNotaFiscal == serie && (n.NumeroNotaFiscal ?? "").Trim().TrimStart('0') == numero.Trim().TrimStart('0'));

		public List<NotaFiscalDeSaidaBO> Lista(IEnumerable<string> chavesDeAcesso)
		{
			// Duplicate keys collapse, and notes without an access key are never returned.
			HashSet<string> chaves = new HashSet<string>(chavesDeAcesso);
			return Tabela.Where(n => n.ChaveDeAcesso != null && chaves.Contains(n.ChaveDeAcesso)).ToList();
		}
	}
}
