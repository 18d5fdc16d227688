/*
 * Builds accounting entries line by line. Debita and Credita add lines and return the entry so
 * calls chain, Valida checks the accounts and the balance, and ValidaAnoAgricola blocks entries
 * dated in a closed agricultural year. The repository finds and deletes entries by origin and
 * origin id, and it validates every entry before saving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Domain.PlanejamentoAgricola;

namespace Domain.ContabilidadeGerencial
{
	/// <summary>An accounting entry: debit and credit lines that must balance, tied to the record (origin, id) that produced it.</summary>
	public partial class LancamentoContabilBO : Registro
	{
		public int IdEmpresa { get; set; }
		public DateTime DataReferencia { get; set; }
		public string Origem { get; set; }
		public int IdOrigem { get; set; }
		public string Historico { get; set; }
		public List<Partida> Partidas { get; set; } = new List<Partida>();

		public decimal TotalDeDebitos => Partidas.Sum(p => p.Debito);
		public decimal TotalDeCreditos => Partidas.Sum(p => p.Credito);

		public partial class Partida
		{
			public int Id { get; set; }
			public int IdContaContabil { get; set; }
			public decimal Debito { get; set; }
			public decimal Credito { get; set; }
		}

		public LancamentoContabilBO Debita(int idContaContabil, decimal valor) => Lanca(idContaContabil, valor, 0);

		public LancamentoContabilBO Credita(int idContaContabil, decimal valor) => Lanca(idContaContabil, 0, valor);

		private LancamentoContabilBO Lanca(int idContaContabil, decimal debito, decimal credito)
		{
			// Zero amounts add no line, so an entry built only from zero values has no Partidas.
			if (debito != 0 || credito != 0) Partidas.Add(new Partida { IdContaContabil = idContaContabil, Debito = debito, Credito = credito });
			return this;
		}

		public LancamentoContabilBO Valida()
		{
			// Example: a debit of 100.00 to account 5 and a credit of 100.00 to account 0 throws
			// here, before the balance is checked.
			if (Partidas.Any(p => p.IdContaContabil == 0)) throw new Exception("Conta contábil não informada no lançamento!");
			if (TotalDeDebitos != TotalDeCreditos) throw new Exception(string.Format("Lançamento contábil não balanceado! Débitos: {0:0.00}; créditos: {1:0.00}", TotalDeDebitos, TotalDeCreditos));
			return this;
		}

		public void ValidaAnoAgricola()
		{
			// When no agricultural year covers the date, the check passes.
			AnoAgricolaBO ano = RepositorioAtual.AnosAgricolas.ConsultaDaData(DataReferencia);
			if (ano != null && ano.IsEncerrado) throw new Exception(string.Format("Operação não permitida porque o ano agrícola {0} está encerrado!", ano.Descricao));
		}
	}
}

namespace DataAccess.Context
{
	using Domain.ContabilidadeGerencial;

	public partial class Repositorio
	{
		public LancamentosContabeisRepositorio LancamentosContabeis => new LancamentosContabeisRepositorio();
	}

	public partial class LancamentosContabeisRepositorio : RepositorioDe<LancamentoContabilBO>
	{
		private IEnumerable<LancamentoContabilBO> Lista(string origem, int idOrigem) => Tabela.Where(l => l.Origem == origem && l.IdOrigem == idOrigem);

		public LancamentoContabilBO Consulta(string origem, int idOrigem) => Lista(origem, idOrigem).FirstOrDefault();

		/// <summary>
		/// Removes every entry of the origin, not just the first one that Consulta returns.
		/// </summary>
		public void Exclui(string origem, int idOrigem) => Exclui(Lista(origem, idOrigem).Select(l => l.Id));

		/// <summary>
		/// Valida runs first and throws on an invalid entry, so nothing is saved for it.
		/// </summary>
		public new void Salva(LancamentoContabilBO lancamento) => base.Salva(lancamento.Valida());

		public new void Salva(IEnumerable<LancamentoContabilBO> lancamentos)
		{
			// Entries are validated and saved one at a time, so a failure stops the loop after the
			// earlier entries were already passed to the base Salva.
			foreach (LancamentoContabilBO lancamento in lancamentos) Salva(lancamento);
		}
	}
}
