/*
 * Returns the ids of the functionalities a profile can use on mobile. It reads that profile's
 * permission rows and keeps those whose mobile flag is set.
 */
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using Domain.Administracao;

namespace DataAccess.Reader
{
	public class PermissaoPorFuncionalidadeReader
	{
		public List<int> ListaPermissoesMobile(int idPerfil) => WorkingUnit.GetDb().Tabela<PermissaoPorFuncionalidadeBO>().Where(p => p.IdPerfil == idPerfil && p.IsMobile).Select(p => p.IdFuncionalidade).ToList();
	}
}
