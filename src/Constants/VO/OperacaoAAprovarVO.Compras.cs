/*
 * Adds the purchasing approval code for service measurements above the contracted quantity.
 */
namespace Constants.VO
{
	public partial class OperacaoAAprovarVO
	{
		public static readonly OperacaoAAprovarVO MedicaoAcimaDaContratada = new OperacaoAAprovarVO("MEDICAO_ACIMA_DA_CONTRATADA", "Medição de serviço acima da quantidade contratada");
	}
}
