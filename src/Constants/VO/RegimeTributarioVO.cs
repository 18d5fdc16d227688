/*
 * The four tax regimes as fixed instances with codes 0 to 3, NaoDefinido being 0. The class is
 * partial, so other parts may add members.
 */
namespace Constants.VO
{
	/// <summary>The tax regime of a company (CRT of the NFe).</summary>
	public partial class RegimeTributarioVO
	{
		public static readonly RegimeTributarioVO NaoDefinido = new RegimeTributarioVO { Codigo = 0 };
		public static readonly RegimeTributarioVO SimplesNacional = new RegimeTributarioVO { Codigo = 1 };
		public static readonly RegimeTributarioVO SimplesNacionalComExcecao = new RegimeTributarioVO { Codigo = 2 };
		public static readonly RegimeTributarioVO RegimeNormal = new RegimeTributarioVO { Codigo = 3 };

		public int Codigo { get; private set; }
	}
}
