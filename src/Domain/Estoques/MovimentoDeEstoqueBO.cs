/*
 * Declares the stock item, storage location and stock movement records, plus the repository
 * members that list, save and delete movements and derive balances from them. A movement stores a
 * positive quantity and value and takes its sign from IsEntrada. Balances and average cost are
 * sums of the signed values of every stored movement of an item, with no date limit, optionally
 * restricted to one location. Valida refuses when an item ends with a negative balance at a
 * location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using Newtonsoft.Json;

namespace Domain.Estoques
{
	public partial class ItemDeEstoqueBO : Registro
	{
		public string Nome { get; set; }
		/// <summary>
		/// The accounts are optional here; the packing code throws when the one it needs is
		/// missing.
		/// </summary>
		public int? IdContaDeEstoque { get; set; }
		public int? IdContaDeCusto { get; set; }
		public int? IdContaDeReceita { get; set; }
	}

	public partial class LocalDeArmazenagemBO : Registro
	{
		public string Nome { get; set; }
		public int IdEmpresa { get; set; }
	}

	/// <summary>One entry into or out of the stock of an item at a storage location; Quantidade and Valor (total) are positive.</summary>
	public partial class MovimentoDeEstoqueBO : Registro
	{
		public int IdItemDeEstoque { get; set; }
		public int IdLocalDeArmazenagem { get; set; }
		public DateTime Data { get; set; }
		public bool IsEntrada { get; set; }
		public decimal Quantidade { get; set; }
		public decimal Valor { get; set; }
		public string Origem { get; set; }
		public int IdOrigem { get; set; }
		public string Historico { get; set; }

		/// <summary>
		/// The signed forms turn balances into plain sums: an entry of 10 and an exit of 4 give 10
		/// + (−4) = 6.
		/// </summary>
		public decimal QuantidadeComSinal => IsEntrada ? Quantidade : -Quantidade;
		public decimal ValorComSinal => IsEntrada ? Valor : -Valor;
		/// <summary>
		/// Looked up through RepositorioAtual on every read. JsonIgnore keeps these lookups out of
		/// serialized output.
		/// </summary>
		[JsonIgnore] public ItemDeEstoqueBO ItemDeEstoque => RepositorioAtual.ItensDeEstoque.Consulta(IdItemDeEstoque);
		[JsonIgnore] public LocalDeArmazenagemBO LocalDeArmazenagem => RepositorioAtual.LocaisDeArmazenagem.Consulta(IdLocalDeArmazenagem);
	}
}

namespace DataAccess.Context
{
	using Domain.Estoques;

	public partial class Repositorio
	{
		/// <summary>
		/// Each property builds a new repository object on every access.
		/// </summary>
		public RepositorioDe<ItemDeEstoqueBO> ItensDeEstoque => new RepositorioDe<ItemDeEstoqueBO>();
		public RepositorioDe<LocalDeArmazenagemBO> LocaisDeArmazenagem => new RepositorioDe<LocalDeArmazenagemBO>();
		public MovimentosDeEstoqueRepositorio MovimentosDeEstoque => new MovimentosDeEstoqueRepositorio();
		public SaldosDeEstoqueRepositorio SaldosDeEstoque => new SaldosDeEstoqueRepositorio();
	}

	public partial class MovimentosDeEstoqueRepositorio : RepositorioDe<MovimentoDeEstoqueBO>
	{
		public void SalvaMovimento(MovimentoDeEstoqueBO movimento) => Salva(movimento);

		public void SalvaMovimentos(IEnumerable<MovimentoDeEstoqueBO> movimentos) => Salva(movimentos);

		public void ExcluiMovimento(int id) => Exclui(id);

		/// <summary>
		/// Finds every movement a document created, matched by its origin text and id.
		/// </summary>
		public List<MovimentoDeEstoqueBO> ListaMovimentos(string origem, int idOrigem) => Tabela.Where(m => m.Origem == origem && m.IdOrigem == idOrigem).ToList();

		public void ExcluiMovimentos(string origem, int idOrigem) => Exclui(ListaMovimentos(origem, idOrigem).Select(m => m.Id));

		/// <summary>
		/// With no location given, the item's movements at all locations are returned.
		/// </summary>
		public List<MovimentoDeEstoqueBO> ListaMovimentos(int idItemDeEstoque, int? idLocalDeArmazenagem = null) => Tabela.Where(m => m.IdItemDeEstoque == idItemDeEstoque && (!idLocalDeArmazenagem.HasValue || m.IdLocalDeArmazenagem == idLocalDeArmazenagem)).ToList();
	}

	/// <summary>Balances computed from the submitted stock movements.</summary>
	public partial class SaldosDeEstoqueRepositorio
	{
		private readonly MovimentosDeEstoqueRepositorio movimentos = new MovimentosDeEstoqueRepositorio();

		/// <summary>
		/// Sums the signed quantities of all stored movements of the item at the location, whatever
		/// their dates.
		/// </summary>
		public decimal ConsultaSaldo(int idItemDeEstoque, int idLocalDeArmazenagem) => movimentos.ListaMovimentos(idItemDeEstoque, idLocalDeArmazenagem).Sum(m => m.QuantidadeComSinal);

		/// <summary>Value of the balance over its quantity (average cost); 0 when there is no balance.</summary>
		public decimal ConsultaCustoMedio(int idItemDeEstoque, int? idLocalDeArmazenagem = null)
		{
			List<MovimentoDeEstoqueBO> lista = movimentos.ListaMovimentos(idItemDeEstoque, idLocalDeArmazenagem);
			decimal quantidade = lista.Sum(m => m.QuantidadeComSinal);
			// Example: entries of 10 for 100 and 5 for 80, then an exit of 5 for 60, give quantity
			// 10 and value 120, so the average is 12.000000. A zero or negative quantity returns 0
			// rather than dividing.
			return quantidade > 0 ? decimal.Round(lista.Sum(m => m.ValorComSinal) / quantidade, 6) : 0;
		}

		public void Valida(MovimentoDeEstoqueBO movimento) => Valida(new[] { movimento });

		/// <summary>Refuses when the item of a movement ends with a negative balance at its location.</summary>
		public void Valida(IEnumerable<MovimentoDeEstoqueBO> movimentosAValidar)
		{
			// Null movements are skipped. Grouping by item and location reads each balance only
			// once. The balance comes from the stored movements through ConsultaSaldo; the
			// movements passed in only choose which item and location pairs are checked.
			foreach (MovimentoDeEstoqueBO movimento in movimentosAValidar.Where(m => m != null).GroupBy(m => new { m.IdItemDeEstoque, m.IdLocalDeArmazenagem }).Select(g => g.First()))
			{
				decimal saldo = ConsultaSaldo(movimento.IdItemDeEstoque, movimento.IdLocalDeArmazenagem);
				if (saldo < 0) throw new Exception(string.Format("Saldo insuficiente de {0} em {1}! Saldo resultante: {2:0.####}", movimento.ItemDeEstoque?.Nome, movimento.LocalDeArmazenagem?.Nome, saldo));
			}
		}
	}
}
