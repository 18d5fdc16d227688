using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using Domain.Evento;

namespace Domain.Estoques
{
	/// <summary>
	/// The stock card of one item at one storage location from a date, built on the stock movements: the balance
	/// before the date and the movements from it in date order. Outgoing movements are valued at the moving average
	/// cost, so a change revalues every outgoing movement after it; the other documents whose movements change value
	/// are returned as events. A balance that would fall below zero is refused.
	/// </summary>
	public class FichaDeEstoqueBO
	{
		public FichaDeEstoqueBO(int idLocalDeArmazenagem, int idItemDeEstoque, DateTime? dataFinal)
		{
			IdLocalDeArmazenagem = idLocalDeArmazenagem;
			IdItemDeEstoque = idItemDeEstoque;
			this.dataFinal = dataFinal;
			List<MovimentoDeEstoqueBO> gravados = Gravados.ToList();
			quantidadeAnterior = gravados.Sum(m => m.QuantidadeComSinal);
			valorAnterior = gravados.Sum(m => m.ValorComSinal);
		}

		public Repositorio Repositorio { get; set; }

		public int IdLocalDeArmazenagem { get; }

		public int IdItemDeEstoque { get; }

		private readonly DateTime? dataFinal;

		private DateTime dataInicial = DateTime.MaxValue;

		private decimal quantidadeAnterior, valorAnterior;

		private List<MovimentoDeEstoqueBO> movimentos = new List<MovimentoDeEstoqueBO>();

		internal List<MovimentoDeEstoqueBO> Alterados { get; } = new List<MovimentoDeEstoqueBO>();

		internal List<int> Excluidos { get; } = new List<int>();

		private IEnumerable<MovimentoDeEstoqueBO> Gravados => (Repositorio ?? new Repositorio()).MovimentosDeEstoque.ListaMovimentos(IdItemDeEstoque, IdLocalDeArmazenagem).Where(m => !Excluidos.Contains(m.Id) && (dataFinal == null || m.Data.Date <= dataFinal.Value.Date));

		/// <summary>Opens the card from an earlier date: the stored movements from it leave the previous balance and join the card.</summary>
		public FichaDeEstoqueBO Amplia(DateTime data)
		{
			if (data.Date >= dataInicial) return this;
			List<MovimentoDeEstoqueBO> anteriores = Gravados.Where(m => m.Data.Date >= data.Date && m.Data.Date < dataInicial).ToList();
			quantidadeAnterior -= anteriores.Sum(m => m.QuantidadeComSinal);
			valorAnterior -= anteriores.Sum(m => m.ValorComSinal);
			movimentos.AddRange(anteriores);
			dataInicial = data.Date;
			return this;
		}

		public MovimentoDeEstoqueBO RecuperaItem(string origem, int idOrigem) => movimentos.FirstOrDefault(m => m.Origem == origem && m.IdOrigem == idOrigem);

		/// <summary>Writes off (or moves to another date and quantity) the outgoing movement of the document.</summary>
		public List<EventoBO> Baixa(string origem, int idOrigem, DateTime data, decimal quantidade, string historico)
		{
			MovimentoDeEstoqueBO movimento = Recupera(origem, idOrigem) ?? new MovimentoDeEstoqueBO { IdItemDeEstoque = IdItemDeEstoque, IdLocalDeArmazenagem = IdLocalDeArmazenagem, Origem = origem, IdOrigem = idOrigem };
			Amplia(data);
			if (!movimentos.Contains(movimento)) movimentos.Add(movimento);
			movimento.Data = data.Date;
			movimento.Quantidade = quantidade;
			movimento.Historico = historico;
			return Recalcula(movimento);
		}

		public List<EventoBO> Remove(string origem, int idOrigem)
		{
			MovimentoDeEstoqueBO movimento = Recupera(origem, idOrigem);
			if (movimento == null) return new List<EventoBO>();
			movimentos.Remove(movimento);
			Alterados.Remove(movimento);
			if (movimento.Id > 0) Excluidos.Add(movimento.Id);
			return Recalcula(movimento);
		}

		private MovimentoDeEstoqueBO Recupera(string origem, int idOrigem)
		{
			MovimentoDeEstoqueBO gravado = Gravados.FirstOrDefault(m => m.Origem == origem && m.IdOrigem == idOrigem);
			if (gravado != null) Amplia(gravado.Data);
			return RecuperaItem(origem, idOrigem);
		}

		private List<EventoBO> Recalcula(MovimentoDeEstoqueBO alterado)
		{
			List<EventoBO> eventos = new List<EventoBO>();
			decimal quantidade = quantidadeAnterior, valor = valorAnterior;
			movimentos = movimentos.OrderBy(m => m.Data).ThenBy(m => m.Id == 0 ? int.MaxValue : m.Id).ToList();
			foreach (MovimentoDeEstoqueBO movimento in movimentos)
			{
				if (!movimento.IsEntrada)
				{
					if (movimento.Quantidade > quantidade) throw new Exception(string.Format("Saldo insuficiente de {0} em {1} no dia {2:dd/MM/yyyy}!", movimento.ItemDeEstoque?.Nome, movimento.LocalDeArmazenagem?.Nome, movimento.Data));
					decimal custo = movimento.Quantidade == quantidade ? valor : Math.Round(valor * movimento.Quantidade / quantidade, 2);
					if (movimento == alterado || custo != movimento.Valor)
					{
						if (movimento != alterado && movimento.Id > 0) eventos.Add(new EventoBO { IdMovimento = movimento.Id, Origem = movimento.Origem, IdOrigem = movimento.IdOrigem, Valor = custo });
						movimento.Valor = custo;
						if (!Alterados.Contains(movimento)) Alterados.Add(movimento);
					}
				}
				quantidade += movimento.QuantidadeComSinal;
				valor += movimento.ValorComSinal;
			}
			return eventos;
		}
	}
}
