using System;
using System.Collections.Generic;
using System.Linq;

namespace Domain.Compras
{
	/// <summary>An incoming invoice or tax coupon; a coupon is covered later by an invoice of the same supplier.</summary>
	public class NotaFiscalDeFornecedorBO : Registro
	{
		public int IdEmpresa { get; set; }
		public int IdFornecedor { get; set; }
		public string NumeroNotaFiscal { get; set; }
		public string SerieNotaFiscal { get; set; }
		public string ChaveDeAcesso { get; set; }
		public bool IsCupomFiscal { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public DateTime DataDeEntrada { get; set; }
		public decimal Valor { get; set; }
		public string Observacoes { get; set; }
		public int? IdNotaFiscalDeAcobertamento { get; set; }
	}

	/// <summary>How an incoming invoice reached the financial area: a payable ("CONTA A PAGAR") or an advance settled ("BAIXA DE ADIANTAMENTO").</summary>
	public class IntegracaoDeNotaFiscalDeFornecedorBO : Registro
	{
		public int IdNotaFiscal { get; set; }
		public string TipoDeIntegracao { get; set; }
		public int IdObjeto { get; set; }
	}

	public class FreteDeCompraBO : Registro
	{
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdTransportadora { get; set; }
		public string NumeroDoConhecimento { get; set; }
		public string NumeroDaNotaFiscal { get; set; }
		public decimal Valor { get; set; }
		public DateTime? DataDeLiquidacao { get; set; }
	}

	/// <summary>What a supplier's value of a class (a product code, a unit...) stands for here.</summary>
	public class EquivalenciaFornecedorBO : Registro
	{
		public int IdFornecedor { get; set; }
		public string Classe { get; set; }
		public string Valor { get; set; }
		public string ValorEquivalente { get; set; }
	}
}

namespace DataAccess.Context
{
	using Domain.Compras;

	public partial class Repositorio
	{
		public IntegracoesDeNotasFiscaisDeFornecedoresRepositorio IntegracoesDeNotasFiscaisDeFornecedores => new IntegracoesDeNotasFiscaisDeFornecedoresRepositorio();
	}

	public class IntegracoesDeNotasFiscaisDeFornecedoresRepositorio : RepositorioDe<IntegracaoDeNotaFiscalDeFornecedorBO>
	{
		public IntegracaoDeNotaFiscalDeFornecedorBO ConsultaIntegracao(int id) => Consulta(id);

		public void ExcluiIntegracao(int id) => Exclui(id);

		public List<IntegracaoDeNotaFiscalDeFornecedorBO> ListaIntegracoesDaContaAPagar(int idContaAPagar) => Tabela.Where(i => i.TipoDeIntegracao == "CONTA A PAGAR" && i.IdObjeto == idContaAPagar).ToList();
	}
}
