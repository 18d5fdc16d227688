/*
 * Asks, for one supplier and one class, for the equivalences of several values at once.
 */
using System.Collections.Generic;

namespace DataTransfer.Requests
{
	public class EquivalenciasDeFornecedorPorClasseEValorRequest
	{
		public int IdFornecedor { get; set; }
		public string Classe { get; set; }
		public List<string> Valores { get; set; } = new List<string>();
	}
}
