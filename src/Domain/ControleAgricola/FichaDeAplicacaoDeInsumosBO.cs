/*
 * Keeps a sheet of input applications. Each application becomes a stock write-off, and the sheet
 * as a whole becomes one accounting entry. Applications are added and removed by Uid. The stock
 * methods work on a stock card under the origin OrigemDaBaixa, keyed by the application's Id, and
 * Contabiliza later reads the movements of that same origin and Id to value the consumption. The
 * factory fills a new sheet's header from a field and an application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Domain.ContabilidadeGerencial;
using Domain.Estoques;
using Domain.Evento;
using Domain.PlanejamentoAgricola;
using Newtonsoft.Json;
using RemoteMobileDataTransfer.Events;

namespace Domain.ControleAgricola
{
	/// <summary>The input applications of one agricultural year, farm, storage location and date; each writes its input off the location's stock.</summary>
	public class FichaDeAplicacaoDeInsumosBO : Registro
	{
		public const string OrigemDaBaixa = "Aplicação de Insumos";

		public int IdAnoAgricola { get; set; }

		public int IdFazenda { get; set; }

		public int IdLocalDeArmazenagem { get; set; }

		public DateTime DataDaAplicacao { get; set; }

		public string Responsavel { get; set; }

		public List<Aplicacao> Aplicacoes { get; set; } = new List<Aplicacao>();

		public class Aplicacao : Registro
		{
			public string Uid { get; set; }

			public int IdItemDeEstoque { get; set; }

			public int IdLavoura { get; set; }

			public decimal Area { get; set; }

			public decimal Dose { get; set; }

			public decimal QuantidadeTotal { get; set; }

			[JsonIgnore]
			public int IdFicha { get; set; }
		}

		public void AdicionaAplicacao(Aplicacao aplicacao)
		{
			// Duplicates are found by Uid only; two applications with a null Uid also count as
			// duplicates.
			if (Aplicacoes.Any(a => a.Uid == aplicacao.Uid)) throw new Exception("Aplicação já incluída na ficha!");
			Aplicacoes.Add(aplicacao);
		}

		/// <summary>
		/// Removing a Uid that is not on the sheet changes nothing and does not throw.
		/// </summary>
		public void RemoveAplicacao(string uid) => Aplicacoes.RemoveAll(a => a.Uid == uid);

		public List<EventoBO> BaixaEstoque(FichaDeEstoqueBO fichaDeEstoque, Aplicacao aplicacao) => fichaDeEstoque.Baixa(OrigemDaBaixa, aplicacao.Id, DataDaAplicacao, aplicacao.QuantidadeTotal, "Aplicação de insumos - ficha " + Id);

		/// <summary>Moves the application's write-off to this sheet's date and quantity, on the new card when the location or the item changed.</summary>
		public List<EventoBO> AlteraBaixaDeEstoque(FichaDeEstoqueBO fichaOriginal, FichaDeEstoqueBO fichaNova, Aplicacao aplicacao) => fichaNova == null ? BaixaEstoque(fichaOriginal, aplicacao) : ExcluiBaixaDeEstoque(fichaOriginal, aplicacao).Concat(BaixaEstoque(fichaNova, aplicacao)).ToList();

		public List<EventoBO> ExcluiBaixaDeEstoque(FichaDeEstoqueBO fichaDeEstoque, Aplicacao aplicacao) => fichaDeEstoque.Remove(OrigemDaBaixa, aplicacao.Id);

		/// <summary>The sheet's entry (replacing the previous one): the value written off for each application, charged to its field's crop.</summary>
		public List<LancamentoContabilBO> Contabiliza()
		{
			LancamentoContabilBO lancamento = LancamentoContabilBO.Substitui(RepositorioAtual, "Ficha de Aplicação de Insumos", Id, IdLocalDeArmazenagem, DataDaAplicacao, "Aplicação de insumos - ficha " + Id);
			foreach (Aplicacao aplicacao in Aplicacoes)
			{
				// The value is the sum of the stock movements written off for this application, so
				// the write-off must exist before Contabiliza runs.
				decimal valor = RepositorioAtual.MovimentosDeEstoque.ListaMovimentos(OrigemDaBaixa, aplicacao.Id).Sum(m => m.Valor);
				lancamento.LancaConsumo(RepositorioAtual.ItensDeEstoque.Consulta(aplicacao.IdItemDeEstoque), RepositorioAtual.Lavouras.Consulta(aplicacao.IdLavoura), valor);
			}
			// Applications with zero value add no lines. If every value is zero, no entry is
			// returned, though Substitui has already deleted the previous one.
			return lancamento.Partidas.Any() ? new List<LancamentoContabilBO> { lancamento } : new List<LancamentoContabilBO>();
		}
	}

	public class FichaDeAplicacaoDeInsumosFactory
	{
		/// <summary>
		/// The year and farm come from the field, and the location and date (with its time dropped)
		/// from the application; Aplicacoes starts empty.
		/// </summary>
		public FichaDeAplicacaoDeInsumosBO CriaFicha(string responsavel, LavouraBO lavoura, AplicacaoDeInsumoIncluida aplicacao) => new FichaDeAplicacaoDeInsumosBO
		{
			IdAnoAgricola = lavoura.IdAnoAgricola,
			IdFazenda = lavoura.IdFazenda,
			IdLocalDeArmazenagem = aplicacao.IdLocalDeArmazenagem,
			DataDaAplicacao = aplicacao.Data.Date,
			Responsavel = responsavel,
		};
	}
}
