namespace Domain.Vendas
{
	/// <summary>An IBS/CBS tax situation (CST) and the NFe groups it calls for.</summary>
	public partial class SituacaoTributariaBO
	{
		public string Cst { get; set; }

		public bool IsIBSCBS { get; set; }

		public bool IsTransfCred { get; set; }

		public bool IsCredPresIBSZFM { get; set; }
	}

	/// <summary>An IBS/CBS tax class (cClassTrib).</summary>
	public partial class ClasseTributariaBO
	{
		public string Codigo { get; set; }
	}
}
