/*
 * Declares the agricultural year record and a repository lookup that finds the year containing a
 * given date.
 */
using System;
using System.Linq;

namespace Domain.PlanejamentoAgricola
{
	/// <summary>An agricultural year: once closed, no entry dated in it may change.</summary>
	public partial class AnoAgricolaBO : Registro
	{
		public string Descricao { get; set; }
		public DateTime DataInicial { get; set; }
		public DateTime DataFinal { get; set; }
		public bool IsEncerrado { get; set; }
	}
}

namespace DataAccess.Context
{
	using Domain.PlanejamentoAgricola;

	public partial class Repositorio
	{
		public AnosAgricolasRepositorio AnosAgricolas => new AnosAgricolasRepositorio();
	}

	public partial class AnosAgricolasRepositorio : RepositorioDe<AnoAgricolaBO>
	{
		/// <summary>
		/// Compares dates only, with both ends included, so a time on the last day still falls in
		/// the year. It returns the first matching year, or null when no year contains the date.
		/// </summary>
		public AnoAgricolaBO ConsultaDaData(DateTime data) => Tabela.FirstOrDefault(a => a.DataInicial.Date <= data.Date && data.Date <= a.DataFinal.Date);
	}
}
