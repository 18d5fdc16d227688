/*
 * Keeps sessions in a static dictionary keyed by a new GUID in 32-digit hex form. Every access
 * takes a lock on that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataTransfer.DTO;
using Domain.Administracao;
using Domain.dto;

namespace DataAccess.Context
{
	/// <summary>The open sessions, kept in memory.</summary>
	public static class SessionController
	{
		private static readonly Dictionary<string, Session> sessoes = new Dictionary<string, Session>();

		public static void ValidateSession(string sessionId)
		{
			GetSession(sessionId);
		}

		public static Session GetSession(string sessionId)
		{
			lock (sessoes)
			{
				// A null id and an unknown id raise the same invalid-session exception;
				// ValidateSession relies on this.
				if (sessionId == null || !sessoes.TryGetValue(sessionId, out Session sessao)) throw new Exception("Sessão inválida ou expirada!");
				return sessao;
			}
		}

		public static Session CreateSession(string nomeDoBancoDeDados, UsuarioBO usuario, CredenciaisDeUsuario credenciais)
		{
			lock (sessoes)
			{
				// Credentials may be null, leaving the client computer name null. Only the user's
				// id and name are copied into the session.
				Session sessao = new Session
				{
					SessionId = Guid.NewGuid().ToString("N"),
					NomeDoBancoDeDados = nomeDoBancoDeDados,
					NomeDoComputadorCliente = credenciais?.NomeDoComputadorCliente,
					Usuario = new UsuarioDTO { Id = usuario.Id, Nome = usuario.Nome }
				};
				sessoes[sessao.SessionId] = sessao;
				return sessao;
			}
		}

		public static List<Session> GetMobileSessions(string nomeDoBancoDeDados, int idUsuario)
		{
			// Every session of the user on that database, copied to a new list inside the lock.
			lock (sessoes) return sessoes.Values.Where(s => s.NomeDoBancoDeDados == nomeDoBancoDeDados && s.Usuario.Id == idUsuario).ToList();
		}
	}
}
