/*
 * Declares the payable with its supplier, dates, amounts and payments, an empty supplier advance
 * record, and a repository whose delete also removes the payable's accounting entries.
 */
using System;
using System.Collections.Generic;
using Domain.ContabilidadeGerencial;
using Newtonsoft.Json;

namespace Domain.Financeiro
{
	public class ContaAPagarBO : Registro
	{
		/// <summary>
		/// Origin text under which a payable's accounting entries are stored; ExcluiContaAPagar
		/// uses it to find them.
		/// </summary>
		public const string Origem = "ContaAPagar";

		public int IdFornecedor { get; set; }
		public DateTime DataEmissao { get; set; }
		public DateTime DataVencimento { get; set; }
		public string NumeroDocumento { get; set; }
		public string NumeroParcela { get; set; }
		public string Observacoes { get; set; }
		public decimal ValorPrincipal { get; set; }
		public decimal ValorDosJurosProvisionados { get; set; }
		public List<Pagamento> Pagamentos { get; set; } = new List<Pagamento>();

		/// <summary>
		/// Looked up on every read and kept out of serialized output.
		/// </summary>
		[JsonIgnore] public ClienteFornecedorBO Fornecedor => RepositorioAtual.ClientesFornecedores.Consulta(IdFornecedor);

		public class Pagamento
		{
			public int Id { get; set; }
		}
	}

	public class AdiantamentoAFornecedorBO : Registro
	{
	}
}

namespace DataAccess.Context
{
	using Domain.Financeiro;

	public partial class Repositorio
	{
		public ContasAPagarRepositorio ContasAPagar => new ContasAPagarRepositorio();

		public RepositorioDe<AdiantamentoAFornecedorBO> AdiantamentosAFornecedores => new RepositorioDe<AdiantamentoAFornecedorBO>();
	}

	public class ContasAPagarRepositorio : RepositorioDe<ContaAPagarBO>
	{
		/// <summary>Deletes the payable with its accounting entries.</summary>
		public void ExcluiContaAPagar(int id)
		{
			Exclui(id);
			// The entries are matched by this origin and the payable's id, so they are deleted
			// along with the payable.
			new LancamentosContabeisRepositorio().Exclui(ContaAPagarBO.Origem, id);
		}
	}
}
