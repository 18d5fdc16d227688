using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using Domain.ContabilidadeGerencial;
using Domain.ControleAgricola;

namespace Domain.Evento
{
	/// <summary>A stock movement of another document revalued by a stock card: that document's entry must follow the new value.</summary>
	public class EventoBO : Registro
	{
		public int IdMovimento { get; set; }

		public string Origem { get; set; }

		public int IdOrigem { get; set; }

		public decimal Valor { get; set; }

		public bool Processado { get; set; }
	}

	public static class EventosService
	{
		private static readonly Dictionary<string, Func<Repositorio, EventoBO, IEnumerable<LancamentoContabilBO>>> recontabilizacoes = new Dictionary<string, Func<Repositorio, EventoBO, IEnumerable<LancamentoContabilBO>>>
		{
			[FichaDeAplicacaoDeInsumosBO.OrigemDaBaixa] = (r, e) => r.FichasDeAplicacaoDeInsumos.ConsultaFichaDaAplicacao(e.IdOrigem)?.Contabiliza(),
			[OrdemDeServicoBO.ApontamentoBO.Origem] = (r, e) => new[] { r.OrdensDeServicos.ConsultaApontamento(e.IdOrigem)?.ContabilizaConsumoDeCombustivel(e.Valor) },
			[OrdemDeServicoBO.OrigemDosMovimentos] = (r, e) => new[] { r.OrdensDeServicos.ConsultaOrdem(e.IdOrigem)?.ContabilizaRetiradaDeEstoque(r.MovimentosDeEstoque.Consulta(e.IdMovimento)) },
		};

		/// <summary>
		/// Takes the committed events of a request in a work unit of its own on the database: the entries of the
		/// field app's documents (input applications, fuel of time entries, withdrawals) are accounted again at the
		/// new values and their events marked processed; the events of other documents stay pending in the table.
		/// </summary>
		public static void IncluiEventos(string nomeDoBancoDeDados, List<EventoBO> eventos)
		{
			List<EventoBO> recontabilizaveis = eventos.Where(e => recontabilizacoes.ContainsKey(e.Origem)).ToList();
			if (!recontabilizaveis.Any()) return;
			WorkingUnit.InitWithoutSession(nomeDoBancoDeDados);
			Repositorio r = new Repositorio();
			foreach (EventoBO evento in recontabilizaveis)
			{
				r.LancamentosContabeis.Salva((recontabilizacoes[evento.Origem](r, evento) ?? Enumerable.Empty<LancamentoContabilBO>()).Where(l => l != null));
				evento.Processado = true;
				r.Eventos.Salva(evento);
				r.SubmitChanges();
			}
		}
	}
}
