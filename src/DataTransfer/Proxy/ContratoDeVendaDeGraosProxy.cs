/*
 * Carries a grain sale contract's header, its contracted and delivered quantities, and whether
 * delivery is authorized, as listed in ContratosDeVendaDeGraosDTO.
 */
using System;

namespace DataTransfer.Proxy
{
	public class ContratoDeVendaDeGraosProxy
	{
		public int Id { get; set; }
		public string Numero { get; set; }
		public DateTime Data { get; set; }
		public int IdEmpresa { get; set; }
		public int IdCliente { get; set; }
		public int IdAnoAgricola { get; set; }
		public int IdItemDeEstoque { get; set; }
		public decimal Quantidade { get; set; }
		public decimal PrecoUnitario { get; set; }
		public decimal QuantidadeEntregue { get; set; }
		public bool IsEntregaAutorizada { get; set; }
	}
}
