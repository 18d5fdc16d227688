/*
 * Contract for the database name and the repositories reached through one object.
 */
using DataAccess.Context;

namespace Domain.interfaces
{
	public interface IRepositorio
	{
		string DatabaseName { get; }

		ParametrosDeSistemaRepositorio ParametrosDeSistema { get; }

		SituacoesTributariasRepositorio SituacoesTributarias { get; }

		ClassesTributariasRepositorio ClassesTributarias { get; }
	}
}
