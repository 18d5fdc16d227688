/*
 * Holds a purchase's transport document and derives two things from it: an accounting entry for
 * the freight, and a delivery against a purchase order item when the document names one.
 */
using System;
using DataTransfer.DTO;
using Domain.ContabilidadeGerencial;

namespace Domain.Compras
{
	/// <summary>A transport document (CT-e) of a purchase: its freight is posted and it may deliver an order item.</summary>
	public class ConhecimentoDeTransporteBO : Registro
	{
		public const string OrigemContabil = "FreteDeVenda";

		public int IdEmpresa { get; set; }
		public int IdTransportadora { get; set; }
		public int Numero { get; set; }
		public string Serie { get; set; }
		public DateTime DataDeEmissao { get; set; }
		public decimal Valor { get; set; }
		public int? IdOrdemDeCompra { get; set; }
		public int? IdItemDeOrdemDeCompra { get; set; }
		public decimal QuantidadeTransportada { get; set; }

		/// <summary>
		/// Dados carries the same text that GeraEntrega uses as the delivery's Documento.
		/// </summary>
		public IdentificadorDTO Identificador => new IdentificadorDTO { Id = Id, Dados = Descricao };
		private string Descricao => $"Conhecimento de transporte {Numero}/{Serie}";

		public void Atualiza(ConhecimentoDeTransporteDTO dto) => Copia(dto);

		/// <summary>Debits the freight to the classification's account and credits the carrier's.</summary>
		public LancamentoContabilBO Contabiliza(int idContaDaClassificacao)
		{
			// Throws when the carrier is not registered.
			ClienteFornecedorBO transportadora = RepositorioAtual.ClientesFornecedores.Consulta(IdTransportadora) ?? throw new Exception("Transportadora não encontrada!");
			// The debit and the credit use the same Valor, so the entry balances. A carrier with
			// no account credits account 0.
			return new LancamentoContabilBO { IdEmpresa = IdEmpresa, DataReferencia = DataDeEmissao, Origem = OrigemContabil, IdOrigem = Id, Historico = $"{Descricao} de {transportadora.Nome}" }.Debita(idContaDaClassificacao, Valor).Credita(transportadora.IdContaContabil ?? 0, Valor);
		}

		/// <summary>
		/// Returns null unless the order, the item and a positive quantity are all set. For
		/// example, QuantidadeTransportada 0 yields no delivery.
		/// </summary>
		public EntregaDeCompraBO GeraEntrega() => IdOrdemDeCompra.HasValue && IdItemDeOrdemDeCompra.HasValue && QuantidadeTransportada > 0
			? new EntregaDeCompraBO { IdOrdemDeCompra = IdOrdemDeCompra.Value, IdItemDeOrdemDeCompra = IdItemDeOrdemDeCompra.Value, IdConhecimentoDeTransporte = Id, Data = DataDeEmissao, Quantidade = QuantidadeTransportada, Documento = Descricao }
			: null;
	}
}
