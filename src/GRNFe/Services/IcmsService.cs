namespace GRNFe.Services
{
	public class IcmsService
	{
		/// <summary>The ST base over the ICMS base, as a percentage added: 1000.00 and 1400.00 give 40.00.</summary>
		public decimal CalculaPercentualDeMargemDeValorAgregado(decimal valorBcIcms, decimal valorBcIcmsSt) => valorBcIcms == decimal.Zero ? decimal.Zero : decimal.Round((valorBcIcmsSt / valorBcIcms - 1) * 100, 2);
	}
}
