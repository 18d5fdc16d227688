using System.Collections.Generic;
using System.Linq;
using Domain;
using Domain.interfaces;

namespace DataAccess.Context
{
	/// <summary>
	/// The repositories of the request: every one shares the request's context, so SubmitChanges
	/// applies all the work the request queued. Each area adds its sub-repositories in its own file.
	/// </summary>
	public partial class Repositorio : IRepositorio
	{
		public string DatabaseName => WorkingUnit.DatabaseName;

		public void SubmitChanges() => WorkingUnit.GetDb().SubmitChanges();

		public void Associa(IEnumerable<Registro> registros)
		{
			foreach (Registro registro in registros) registro.Repositorio = this;
		}
	}

	/// <summary>Plain queries and writes of one stored class.</summary>
	public class RepositorioDe<T> where T : Registro
	{
		protected DataContext Db => WorkingUnit.GetDb();

		protected IEnumerable<T> Tabela => Db.Tabela<T>();

		public T Consulta(int id) => Db.Consulta<T>(id);

		public List<T> Lista(IEnumerable<int> ids)
		{
			HashSet<int> procurados = new HashSet<int>(ids);
			return Tabela.Where(r => procurados.Contains(r.Id)).ToList();
		}

		public void Salva(T registro) => Db.Salva(registro);

		public void Salva(IEnumerable<T> registros)
		{
			foreach (T registro in registros) Db.Salva(registro);
		}

		public void Exclui(int id) => Db.Exclui<T>(id);

		public void Exclui(IEnumerable<int> ids)
		{
			foreach (int id in ids) Db.Exclui<T>(id);
		}
	}
}
