/*
 * Fixed codes read from DF-e downloads: NFe event types, NFe situations and the four manifestation
 * types a recipient can register. Private setters mean every instance with a code is built inside
 * its class. The manifestation types are also kept in a list searched by code.
 */
using System.Collections.Generic;
using System.Linq;

namespace Constants.VO
{
	/// <summary>Event types (tpEvento) of the NFe events a DF-e download brings.</summary>
	public class TipoDeEventoNFeVO
	{
		public static readonly TipoDeEventoNFeVO Cancelamento = new TipoDeEventoNFeVO { Codigo = "110111" };
		public static readonly TipoDeEventoNFeVO AverbacaoDeExportacao = new TipoDeEventoNFeVO { Codigo = "790700" };

		public string Codigo { get; private set; }
	}

	/// <summary>Situation of a received NFe (cSitNFe of the summary).</summary>
	public class SituacaoNFeVO
	{
		public static readonly SituacaoNFeVO Autorizada = new SituacaoNFeVO { Codigo = 1 };
		public static readonly SituacaoNFeVO Cancelada = new SituacaoNFeVO { Codigo = 3 };

		public int Codigo { get; private set; }
	}

	/// <summary>The recipient's manifestation of a received NFe (0: none yet).</summary>
	public class TipoDeManifestacaoDoDestinatarioVO
	{
		private static readonly List<TipoDeManifestacaoDoDestinatarioVO> tipos = new List<TipoDeManifestacaoDoDestinatarioVO>
		{
			new TipoDeManifestacaoDoDestinatarioVO { Codigo = 210200, Nome = "Confirmação da operação" },
			new TipoDeManifestacaoDoDestinatarioVO { Codigo = 210210, Nome = "Ciência da emissão" },
			new TipoDeManifestacaoDoDestinatarioVO { Codigo = 210220, Nome = "Desconhecimento da operação" },
			new TipoDeManifestacaoDoDestinatarioVO { Codigo = 210240, Nome = "Operação não realizada" }
		};

		public int Codigo { get; private set; }

		public string Nome { get; private set; }

		/// <summary>
		/// True only for the four listed codes; 0, which marks no manifestation yet, gives false.
		/// </summary>
		public static bool Existe(int codigo) => tipos.Exists(t => t.Codigo == codigo);

		/// <summary>
		/// First throws for a code not in the list, so check Existe first when the code may be 0 or
		/// unknown.
		/// </summary>
		public static TipoDeManifestacaoDoDestinatarioVO Tipo(int codigo) => tipos.First(t => t.Codigo == codigo);
	}
}
