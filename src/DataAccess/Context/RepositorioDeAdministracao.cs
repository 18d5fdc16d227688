/*
 * Administration repositories for users, audit records and system parameters. Each property is a
 * fresh wrapper reading and queuing writes through the WorkingUnit context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Domain.Administracao;

namespace DataAccess.Context
{
	public partial class Repositorio
	{
		public UsuariosRepositorio Usuarios => new UsuariosRepositorio();

		public TransacoesRealizadasRepositorio TransacoesRealizadas => new TransacoesRealizadasRepositorio();

		public ParametrosDeSistemaRepositorio ParametrosDeSistema => new ParametrosDeSistemaRepositorio();
	}

	public class UsuariosRepositorio : RepositorioDe<UsuarioBO>
	{
		/// <summary>
		/// Exact match of name and stored Senha; null when none matches.
		/// </summary>
		public UsuarioBO ConsultaUsuario(string nome, string senha) => Tabela.FirstOrDefault(u => u.Nome == nome && u.Senha == senha);

		/// <summary>
		/// Throws when the request's session is unknown, as GetSession does.
		/// </summary>
		public UsuarioBO ConsultaUsuarioDaSessao() => Consulta(SessionController.GetSession(WorkingUnit.SessionId).Usuario.Id);
	}

	public class TransacoesRealizadasRepositorio : RepositorioDe<TransacaoRealizadaBO>
	{
		/// <summary>
		/// Newest record of the area and operation, with Id breaking ties between equal timestamps;
		/// null when none exists.
		/// </summary>
		public TransacaoRealizadaBO ConsultaUltimaTransacao(string area, string operacao) => Tabela.Where(t => t.Area == area && t.Operacao == operacao).OrderBy(t => t.DataEHora).ThenBy(t => t.Id).LastOrDefault();

		public List<TransacaoRealizadaBO> ListaTransacoes(string area, int idRegistro) => Tabela.Where(t => t.Area == area && t.IdsDosRegistros.Contains(idRegistro)).OrderBy(t => t.Id).ToList();
	}

	/// <summary>The stored system parameters (name and value); a parameter not stored reads as 0 / false.</summary>
	public class ParametrosDeSistemaRepositorio : RepositorioDe<ParametroDeSistemaBO>
	{
		/// <summary>
		/// Trimmed value, or null when the parameter or its value is missing.
		/// </summary>
		private string Valor(string nome) => Tabela.FirstOrDefault(p => p.Nome == nome)?.Valor?.Trim();

		public bool ValorDeParametroAsBool(string nome)
		{
			string valor = Valor(nome);
			// Only "1", "true" or "sim", in any case, count as true; "0", "yes" or a missing
			// parameter give false.
			return valor == "1" || string.Equals(valor, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(valor, "SIM", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// " 12 " reads as 12 after trimming; "1.5", empty or missing read as 0.
		/// </summary>
		public int ValorDeParametroAsInt(string nome) => int.TryParse(Valor(nome), out int valor) ? valor : 0;

		public bool IsIrpfAtivado => ValorDeParametroAsBool("IRPF_ATIVADO");

		/// <summary>
		/// Parsed with the invariant culture; missing or unreadable gives DateTime.MinValue.
		/// </summary>
		public DateTime DataDeEncerramentoIrpf => DateTime.TryParse(Valor("DATA_DE_ENCERRAMENTO_IRPF"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data) ? data : DateTime.MinValue;
	}
}
