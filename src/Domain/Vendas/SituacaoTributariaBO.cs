/*
 * Ties both tax record types to Registro and gives the shared Repositorio typed repositories that
 * each fetch one record by id.
 */
using System.Linq;
using DataAccess.Context;

namespace Domain.Vendas
{
	public partial class SituacaoTributariaBO : Registro
	{
	}

	public partial class ClasseTributariaBO : Registro
	{
	}
}

namespace DataAccess.Context
{
	using Domain.Vendas;

	public partial class Repositorio
	{
		/// <summary>
		/// Each read of this property builds a new repository, so repositories obtained on separate
		/// reads share no instance.
		/// </summary>
		public SituacoesTributariasRepositorio SituacoesTributarias => new SituacoesTributariasRepositorio();

		public ClassesTributariasRepositorio ClassesTributarias => new ClassesTributariasRepositorio();
	}

	public class SituacoesTributariasRepositorio : RepositorioDe<SituacaoTributariaBO>
	{
		/// <summary>
		/// A named wrapper over the base Consulta.
		/// </summary>
		public SituacaoTributariaBO ConsultaSituacaoTributaria(int id) => Consulta(id);
	}

	public class ClassesTributariasRepositorio : RepositorioDe<ClasseTributariaBO>
	{
		public ClasseTributariaBO ConsultaClasseTributaria(int id) => Consulta(id);
	}
}
