/*
 * A nature of operation (description, CFOP and whether it is posted), with a repository whose
 * delete refuses ids that are not on file.
 */
using System;
using DataTransfer.DTO;

namespace Domain.Vendas
{
	public class NaturezaDeOperacaoBO : Registro
	{
		public string Descricao { get; set; }
		public string Cfop { get; set; }
		public bool IsContabilizavel { get; set; }

		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Descricao };

		public void Atualiza(NaturezaDeOperacaoDTO dto) => Copia(dto);
	}
}

namespace DataAccess.Context
{
	using Domain.Vendas;

	public partial class Repositorio
	{
		public NaturezasDeOperacoesRepositorio NaturezasDeOperacoes => new NaturezasDeOperacoesRepositorio();
	}

	public class NaturezasDeOperacoesRepositorio : RepositorioDe<NaturezaDeOperacaoBO>
	{
		/// <summary>
		/// Hides the base Exclui instead of overriding it, so the check runs only when called
		/// through this type.
		/// </summary>
		public new void Exclui(int id)
		{
			if (Consulta(id) == null) throw new Exception("Natureza de operação não encontrada!");
			base.Exclui(id);
		}
	}
}
