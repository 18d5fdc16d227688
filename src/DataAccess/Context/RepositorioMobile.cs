/*
 * Repositories for input application cards, stock cards, fields, service orders with their time
 * entries, and events. Stock cards are not stored themselves: their repository writes the
 * movements each card changed or removed and submits at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Domain.ControleAgricola;
using Domain.Estoques;
using Domain.Evento;
using Domain.PlanejamentoAgricola;

namespace DataAccess.Context
{
	public partial class Repositorio
	{
		public FichasDeAplicacaoDeInsumosRepositorio FichasDeAplicacaoDeInsumos => new FichasDeAplicacaoDeInsumosRepositorio();

		public FichasDeEstoqueRepositorio FichasDeEstoque => new FichasDeEstoqueRepositorio();

		public RepositorioDe<LavouraBO> Lavouras => new RepositorioDe<LavouraBO>();

		public OrdensDeServicosRepositorio OrdensDeServicos => new OrdensDeServicosRepositorio();

		public EventosRepositorio Eventos => new EventosRepositorio();
	}

	public class FichasDeAplicacaoDeInsumosRepositorio : RepositorioDe<FichaDeAplicacaoDeInsumosBO>
	{
		public FichaDeAplicacaoDeInsumosBO ConsultaFicha(int id) => Consulta(id);

		/// <summary>
		/// Dates compare by day only, so any time on the same day matches; the first of several
		/// matching cards is returned.
		/// </summary>
		public FichaDeAplicacaoDeInsumosBO ConsultaFicha(int idAnoAgricola, int idFazenda, int idLocalDeArmazenagem, DateTime dataDaAplicacao) => Tabela.FirstOrDefault(f => f.IdAnoAgricola == idAnoAgricola && f.IdFazenda == idFazenda && f.IdLocalDeArmazenagem == idLocalDeArmazenagem && f.DataDaAplicacao.Date == dataDaAplicacao.Date);

		public FichaDeAplicacaoDeInsumosBO ConsultaFichaDaAplicacao(int idAplicacao) => Tabela.FirstOrDefault(f => f.Aplicacoes.Any(a => a.Id == idAplicacao));

		public FichaDeAplicacaoDeInsumosBO.Aplicacao ConsultaAplicacao(string uid)
		{
			// Finds the card holding the uid and sets IdFicha on the application found in it; null
			// when no card has it.
			FichaDeAplicacaoDeInsumosBO ficha = Tabela.FirstOrDefault(f => f.Aplicacoes.Any(a => a.Uid == uid));
			FichaDeAplicacaoDeInsumosBO.Aplicacao aplicacao = ficha?.Aplicacoes.First(a => a.Uid == uid);
			if (aplicacao != null) aplicacao.IdFicha = ficha.Id;
			return aplicacao;
		}

		public void SalvaFicha(FichaDeAplicacaoDeInsumosBO ficha) => Salva(ficha);

		public void SalvaFichas(IEnumerable<FichaDeAplicacaoDeInsumosBO> fichas) => Salva(fichas);
	}

	/// <summary>Stock cards are views of the stock movements: saving one writes its changed movements and deletes its removed ones.</summary>
	public class FichasDeEstoqueRepositorio
	{
		/// <summary>
		/// Builds the card for place, item and final date, then returns what Amplia gives for the
		/// initial date. The final date comes before the initial one in the parameters.
		/// </summary>
		public FichaDeEstoqueBO ConsultaFicha(int idLocalDeArmazenagem, int idItemDeEstoque, DateTime? dataFinal, DateTime dataInicial) => new FichaDeEstoqueBO(idLocalDeArmazenagem, idItemDeEstoque, dataFinal).Amplia(dataInicial);

		public void SalvaFicha(FichaDeEstoqueBO ficha) => SalvaFichas(new[] { ficha });

		/// <summary>Submitted at once, so that the entries built next read the movements' new values.</summary>
		public void SalvaFichas(IEnumerable<FichaDeEstoqueBO> fichas)
		{
			MovimentosDeEstoqueRepositorio movimentos = new MovimentosDeEstoqueRepositorio();
			foreach (FichaDeEstoqueBO ficha in fichas)
			{
				// For each card, removed movements are deleted before changed ones are saved.
				movimentos.Exclui(ficha.Excluidos);
				movimentos.SalvaMovimentos(ficha.Alterados);
			}
			// One submit after all cards, which also writes any other work pending on the same
			// context.
			WorkingUnit.GetDb().SubmitChanges();
		}
	}

	public class OrdensDeServicosRepositorio : RepositorioDe<OrdemDeServicoBO>
	{
		public OrdemDeServicoBO ConsultaOrdem(int id) => Consulta(id);

		public void SalvaOrdem(OrdemDeServicoBO ordem) => Salva(ordem);

		/// <summary>
		/// Time entries are read, saved and deleted as their own stored class, by their own id.
		/// </summary>
		public OrdemDeServicoBO.ApontamentoBO ConsultaApontamento(int id) => Db.Consulta<OrdemDeServicoBO.ApontamentoBO>(id);

		public void SalvaApontamento(OrdemDeServicoBO.ApontamentoBO apontamento) => Db.Salva(apontamento);

		public void ExcluiApontamento(int id) => Db.Exclui<OrdemDeServicoBO.ApontamentoBO>(id);
	}

	public class EventosRepositorio : RepositorioDe<EventoBO>
	{
		public void SalvaEventos(IEnumerable<EventoBO> eventos) => Salva(eventos);
	}
}
