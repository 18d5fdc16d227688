using System;

namespace DataAccess.Context
{
	/// <summary>
	/// Binds the request's thread to its database: Init takes the database's lock (requests to one
	/// database run one at a time) and FinalizeWork releases it.
	/// </summary>
	public static class WorkingUnit
	{
		[ThreadStatic] private static DataContext contexto;

		[ThreadStatic] private static string sessionId;

		public static string DatabaseName => GetDb().Connection.Database;

		public static string SessionId => sessionId;

		public static void Init(string sessionId)
		{
			InitWithoutSession(SessionController.GetSession(sessionId).NomeDoBancoDeDados);
			WorkingUnit.sessionId = sessionId;
		}

		public static void InitWithoutSession(string nomeDoBancoDeDados)
		{
			FinalizeWork();
			BancoDeDados banco = BancoDeDados.Abre(nomeDoBancoDeDados);
			banco.Trava.Wait();
			contexto = new DataContext(banco);
		}

		public static DataContext GetDb()
		{
			return contexto ?? throw new Exception("Unidade de trabalho não iniciada!");
		}

		public static void StartTransaction() => GetDb().StartTransaction();

		public static void CommitTransaction() => contexto?.CommitTransaction();

		public static void RollbackTransaction() => contexto?.RollbackTransaction();

		public static void FinalizeWork()
		{
			if (contexto == null) return;
			contexto.RollbackTransaction();
			contexto.Banco.Trava.Release();
			contexto = null;
			sessionId = null;
		}
	}
}
