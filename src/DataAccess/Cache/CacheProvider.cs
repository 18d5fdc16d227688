using System.Collections.Concurrent;
using System.Collections.Generic;
using Domain.ContabilidadeGerencial;

namespace DataAccess.Cache
{
	/// <summary>Lists kept in memory per database; a writer clears the list it changes.</summary>
	public static class CacheProvider
	{
		private static readonly ConcurrentDictionary<string, CacheDoBanco> caches = new ConcurrentDictionary<string, CacheDoBanco>();

		public static CacheDoBanco RecuperaCache(string nomeDoBancoDeDados) => caches.GetOrAdd(nomeDoBancoDeDados, nome => new CacheDoBanco());
	}

	public class CacheDoBanco
	{
		public List<ClienteFornecedorBO> ClientesFornecedores { get; set; }
	}
}
