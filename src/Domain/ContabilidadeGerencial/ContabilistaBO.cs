/*
 * Holds an accountant's CNPJ or CPF, and its repository lists all accountants.
 */
using System.Collections.Generic;
using System.Linq;

namespace Domain.ContabilidadeGerencial
{
	/// <summary>An accountant authorised to download the issuer's NFe XML.</summary>
	public class ContabilistaBO : Registro
	{
		public string Cnpj { get; set; }

		public string Cpf { get; set; }
	}
}

namespace DataAccess.Context
{
	using Domain.ContabilidadeGerencial;

	public partial class Repositorio
	{
		/// <summary>
		/// Each access creates a new repository instance.
		/// </summary>
		public ContabilistasRepositorio Contabilistas => new ContabilistasRepositorio();
	}

	public class ContabilistasRepositorio : RepositorioDe<ContabilistaBO>
	{
		/// <summary>
		/// Returns every accountant, ordered by Id.
		/// </summary>
		public List<ContabilistaBO> ListaContabilistas() => Tabela.OrderBy(c => c.Id).ToList();
	}
}
