/*
 * Models a packing production order and the stock and accounting effects of each of its pallets.
 * For a pallet, the technical sheet gives three things: the raw material consumed (the pallet's
 * volume), the packaging consumed (each packaging's quantity per box times the boxes), and the
 * finished product made (one unit per box). All these movements use the packing house's storage
 * location and the pallet's date. Outputs are priced at the current average cost, while the
 * product's cost is passed in by the caller. ContabilizaProducao turns the movements into one
 * accounting entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Newtonsoft.Json;

namespace Domain.Packing
{
	public class OrdemDeProducaoPackingBO : Registro
	{
		/// <summary>
		/// Shared by the pallet's movements and its entry; their IdOrigem is the pallet id, not the
		/// order id.
		/// </summary>
		public const string OrigemDoPallet = "Pallet de produção packing";

		public int IdPackingHouse { get; set; }
		public int Numero { get; set; }
		public DateTime Data { get; set; }
		public string Descricao { get; set; }
		public List<int> IdsDasFichasTecnicas { get; set; } = new List<int>();
		public List<int> IdsDasNotasFiscaisDeSaida { get; set; } = new List<int>();

		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Numero.ToString() };

		/// <summary>
		/// Looked up on every access; a missing packing house throws.
		/// </summary>
		[JsonIgnore]
		public PackingHouseBO PackingHouse => RepositorioAtual.PackingHouses.Consulta(IdPackingHouse) ?? throw new Exception("Packing house da ordem de produção não encontrado!");

		public void Atualiza(OrdemDeProducaoPackingDTO dto) => Copia(dto);

		/// <summary>
		/// Throws when the pallet's technical sheet is not found.
		/// </summary>
		private FichaTecnicaPackingBO Ficha(PalletDaProducaoPackingBO pallet) => RepositorioAtual.FichasTecnicasPacking.ConsultaFicha(pallet.IdFichaTecnica) ?? throw new Exception("Ficha técnica do pallet não encontrada!");

		/// <summary>A movement of the pallet in the packing house's stock; outputs are valued at the average cost.</summary>
		private MovimentoDeEstoqueBO Movimento(PalletDaProducaoPackingBO pallet, int idItem, bool isEntrada, decimal quantidade, decimal? valor = null)
		{
			int local = PackingHouse.IdLocalDeArmazenagem;
			// When no value is given, the value is quantity times average cost, rounded to cents.
			// Example: 40 units at 2.345678 give 93.82712, which rounds to 93.83. The average
			// covers all stored movements at the location, regardless of date.
			return new MovimentoDeEstoqueBO
			{
				IdItemDeEstoque = idItem,
				IdLocalDeArmazenagem = local,
				Data = pallet.Data,
				IsEntrada = isEntrada,
				Quantidade = quantidade,
				Valor = valor ?? decimal.Round(quantidade * RepositorioAtual.SaldosDeEstoque.ConsultaCustoMedio(idItem, local), 2),
				Origem = OrigemDoPallet,
				IdOrigem = pallet.Id,
				Historico = string.Format("Pallet {0} da OP {1}", pallet.Numero, Numero)
			};
		}

		/// <summary>The raw material of the sheet: the pallet's volume (sheet weight per box times boxes).</summary>
		public MovimentoDeEstoqueBO BaixaEstoqueDeMateriaPrima(PalletDaProducaoPackingBO pallet) => Movimento(pallet, Ficha(pallet).IdMateriaPrima, false, pallet.Volume);

		/// <summary>
		/// Example: a sheet with 2 labels per box on a 60-box pallet gives an output of 120 labels.
		/// A sheet with no packaging gives an empty list.
		/// </summary>
		public List<MovimentoDeEstoqueBO> BaixaEstoqueDeEmbalagens(PalletDaProducaoPackingBO pallet) => Ficha(pallet).Embalagens.Select(e => Movimento(pallet, e.IdEmbalagem, false, e.Quantidade * pallet.Caixas)).ToList();

		/// <summary>
		/// The product enters one unit per box, and custo is taken as the total value of the entry,
		/// not a per-box cost.
		/// </summary>
		public MovimentoDeEstoqueBO GeraEstoqueDeProdutoElaborado(PalletDaProducaoPackingBO pallet, decimal custo) => Movimento(pallet, Ficha(pallet).IdProduto, true, pallet.Caixas, custo);

		/// <summary>The finished product's stock debited, the raw material's and packaging's stock credited.</summary>
		public LancamentoContabilBO ContabilizaProducao(PalletDaProducaoPackingBO pallet, MovimentoDeEstoqueBO produto, MovimentoDeEstoqueBO materiaPrima, List<MovimentoDeEstoqueBO> embalagens)
		{
			// The entry carries the pallet's origin and id, and the product movement's history
			// text.
			LancamentoContabilBO lancamento = new LancamentoContabilBO { IdEmpresa = PackingHouse.IdEmpresa, DataReferencia = pallet.Data, Origem = OrigemDoPallet, IdOrigem = pallet.Id, Historico = produto.Historico };
			lancamento.Debita(ContaDeEstoque(produto), produto.Valor);
			// Prepend places the raw material credit before the packaging credits. The debit
			// equals the credits only when the product's cost equals the sum of the output values.
			foreach (MovimentoDeEstoqueBO baixa in embalagens.Prepend(materiaPrima)) lancamento.Credita(ContaDeEstoque(baixa), baixa.Valor);
			return lancamento;
		}

		internal static int ContaDeEstoque(MovimentoDeEstoqueBO movimento) => Conta(movimento, movimento.ItemDeEstoque?.IdContaDeEstoque, "estoque");

		internal static int ContaDeCusto(MovimentoDeEstoqueBO movimento) => Conta(movimento, movimento.ItemDeEstoque?.IdContaDeCusto, "custo");

		/// <summary>
		/// When the item has no account, the message names the item, or gives its id when the item
		/// itself is not found.
		/// </summary>
		private static int Conta(MovimentoDeEstoqueBO movimento, int? conta, string descricao) => conta ?? throw new Exception(string.Format("Conta contábil de {0} não informada para o item {1}!", descricao, movimento.ItemDeEstoque?.Nome ?? movimento.IdItemDeEstoque.ToString()));
	}
}
