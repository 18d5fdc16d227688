/*
 * Builds audit records of user operations and stores each at once through Grava, which stamps the
 * local time. The session overloads take user id and name from the in-memory session; the
 * credentials overload has only the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using Domain.Administracao;
using Domain.dto;

namespace BusinessObjects.service
{
	/// <summary>Writes the audit record of an operation through the request's context.</summary>
	public class TransacaoRealizadaService
	{
		public void Salva(string sessionId, string area, string operacao, int idDoRegistro, string texto = null) => Salva(sessionId, area, operacao, new[] { idDoRegistro }, texto);

		public void Salva(string sessionId, string area, string operacao, IEnumerable<int> idsDosRegistros, string texto = null)
		{
			Session sessao = SessionController.GetSession(sessionId);
			Grava(new TransacaoRealizadaBO { IdUsuario = sessao.Usuario.Id, NomeDoUsuario = sessao.Usuario.Nome, Area = area, Operacao = operacao, IdsDosRegistros = idsDosRegistros.ToList(), Texto = texto });
		}

		/// <summary>
		/// An operation that concerns no particular record gets an empty id list.
		/// </summary>
		public void Salva(string sessionId, string area, string operacao) => Salva(sessionId, area, operacao, new int[0]);

		public void Salva(CredenciaisDeUsuario credenciais, string area, string operacao, string texto)
		{
			// No session exists yet, so the user id is left unset and no record ids are given.
			Grava(new TransacaoRealizadaBO { NomeDoUsuario = credenciais.NomeDoUsuario, Area = area, Operacao = operacao, Texto = texto });
		}

		private void Grava(TransacaoRealizadaBO transacao)
		{
			transacao.DataEHora = DateTime.Now;
			Repositorio repositorio = new Repositorio();
			repositorio.TransacoesRealizadas.Salva(transacao);
			// This submits the context WorkingUnit returns, so other changes pending there are
			// written together with this record.
			repositorio.SubmitChanges();
		}
	}
}
