/*
 * Hold administration records: users with a profile and a ValorAlcadaCompras, logged transactions,
 * named system parameters, and per-profile feature permissions with a mobile flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Domain.Administracao
{
	public class UsuarioBO : Registro
	{
		public string Nome { get; set; }

		public string Senha { get; set; }

		public string Email { get; set; }

		public bool Ativo { get; set; }

		public int IdPerfil { get; set; }

		public decimal ValorAlcadaCompras { get; set; }
	}

	public class TransacaoRealizadaBO : Registro
	{
		/// <summary>
		/// Nullable, while NomeDoUsuario is kept as text beside it.
		/// </summary>
		public int? IdUsuario { get; set; }

		public string NomeDoUsuario { get; set; }

		public DateTime DataEHora { get; set; }

		public string Area { get; set; }

		public string Operacao { get; set; }

		/// <summary>
		/// Starts empty, since one transaction can cover several records.
		/// </summary>
		public List<int> IdsDosRegistros { get; set; } = new List<int>();

		public string Texto { get; set; }
	}

	public class ParametroDeSistemaBO : Registro
	{
		public string Nome { get; set; }

		public string Valor { get; set; }
	}

	public class PermissaoPorFuncionalidadeBO : Registro
	{
		public int IdPerfil { get; set; }

		public int IdFuncionalidade { get; set; }

		public bool IsMobile { get; set; }
	}
}
