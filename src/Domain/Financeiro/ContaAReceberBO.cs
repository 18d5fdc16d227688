/*
 * Declares the receivable record and a repository property that returns a new generic repository
 * for it on each access.
 */
using System;

namespace Domain.Financeiro
{
	/// <summary>A receivable: a forecast ("Previsao") until it becomes a document ("Titulo").</summary>
	public partial class ContaAReceberBO : Registro
	{
		public string Tipo { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public DateTime DataDeVencimento { get; set; }
		public decimal ValorPrincipal { get; set; }
		public string Descricao { get; set; }
	}
}

namespace DataAccess.Context
{
	using Domain.Financeiro;

	public partial class Repositorio
	{
		public RepositorioDe<ContaAReceberBO> ContasAReceber => new RepositorioDe<ContaAReceberBO>();
	}
}
