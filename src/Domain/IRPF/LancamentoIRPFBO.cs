namespace Domain.IRPF
{
	/// <summary>An IRPF entry derived from an accounting entry (its origin).</summary>
	public class LancamentoIRPFBO : Registro
	{
		public int IdLancamentoContabil { get; set; }
	}
}
