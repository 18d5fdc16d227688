using System;

namespace Domain.Financeiro
{
	/// <summary>The foreign currency of a document (an order, ...), by its origin and id.</summary>
	public class DocumentoEmMoedaEstrangeiraBO : Registro
	{
		public string Origem { get; set; }
		public int IdDocumento { get; set; }
		public DateTime Data { get; set; }
		public int IdMoeda { get; set; }
		public decimal Cotacao { get; set; }
		public decimal Valor { get; set; }
	}
}
