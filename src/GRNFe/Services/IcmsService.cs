namespace GRNFe.Services
{
	public class IcmsService
	{
	}
}
