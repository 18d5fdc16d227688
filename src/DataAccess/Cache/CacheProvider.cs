/*
 * Hands out one cache object per database name, created on first request and kept for the process.
 * ClientesFornecedores stays null until a caller fills it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Domain.ContabilidadeGerencial;

namespace DataAccess.Cache
{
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
