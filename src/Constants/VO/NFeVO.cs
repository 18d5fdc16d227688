/*
 * Named codes of the NFe layout, kept as static instances with private setters so callers compare
 * against Codigo or Id instead of raw literals. None of these classes overrides Equals, so compare
 * the codes, not the instances.
 */
using System.Collections.Generic;
using System.Linq;

namespace Constants.VO
{
	/// <summary>Codes of the NFe 4.00 layout the service compares with.</summary>
	public class CstIcmsVO
	{
		public static readonly CstIcmsVO TributacaoMonofasica02 = new CstIcmsVO { Codigo = "02" };
		public static readonly CstIcmsVO TributacaoMonofasica61 = new CstIcmsVO { Codigo = "61" };

		public string Codigo { get; private set; }
	}

	public class ModalidadeFreteVO
	{
		public static readonly ModalidadeFreteVO SemOcorrenciaDeTransporte = new ModalidadeFreteVO { Codigo = 9 };

		public int Codigo { get; private set; }
	}

	public class ModalidadeBcIcmsStVO
	{
		public static readonly ModalidadeBcIcmsStVO MargemValorAgregado = new ModalidadeBcIcmsStVO { Codigo = 4 };

		public int Codigo { get; private set; }
	}

	public class TipoDeNotaFiscalVO
	{
		public static readonly TipoDeNotaFiscalVO Saida = new TipoDeNotaFiscalVO { Id = 1 };

		public int Id { get; private set; }
	}

	public class FinalidadeDeNFeVO
	{
		public static readonly FinalidadeDeNFeVO Ajuste = new FinalidadeDeNFeVO { Codigo = 3 };
		public static readonly FinalidadeDeNFeVO Devolucao = new FinalidadeDeNFeVO { Codigo = 4 };

		public int Codigo { get; private set; }
	}

	public class TipoDeGuiaDeTransitoVO
	{
		/// <summary>
		/// Codes come from position in the array, starting at one: GTA is 1, PTV 5, GF 7. Inserting
		/// or reordering siglas changes every later code.
		/// </summary>
		private static readonly List<TipoDeGuiaDeTransitoVO> tipos = new[] { "GTA", "TTA", "DTA", "ATV", "PTV", "GTV", "GF" }
			.Select((sigla, i) => new TipoDeGuiaDeTransitoVO { Sigla = sigla, Codigo = i + 1 }).ToList();

		public string Sigla { get; private set; }

		public int Codigo { get; private set; }

		/// <summary>
		/// The match is exact and case-sensitive; an unknown sigla makes First throw.
		/// </summary>
		public static TipoDeGuiaDeTransitoVO Tipo(string sigla) => tipos.First(t => t.Sigla == sigla);
	}
}
