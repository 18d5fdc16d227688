using Newtonsoft.Json;

namespace Domain.Estoques
{
	/// <summary>What the NFe reads of a stock item.</summary>
	public partial class ItemDeEstoqueBO
	{
		public string GTIN { get; set; }
		public string CodigoNcm { get; set; }
		public string Cest { get; set; }
		/// <summary>Origin of the goods (orig of the NFe: 0 national, 1..8 foreign or with foreign content).</summary>
		public string OrigemMercadoria { get; set; }
		public int? IdUnidadeDeMedidaTributavel { get; set; }
		public InfoCombustivelBO InfoCombustivel { get; set; }
		[JsonIgnore] public UnidadeDeMedidaBO UnidadeDeMedidaTributavel => IdUnidadeDeMedidaTributavel.HasValue ? RepositorioAtual.UnidadesDeMedida.Consulta(IdUnidadeDeMedidaTributavel.Value) : null;
	}

	/// <summary>The fuel data of a stock item (NFe group comb).</summary>
	public class InfoCombustivelBO
	{
		public string CodigoAnp { get; set; }
		public string NomeAnp { get; set; }
		public decimal AliquotaIcmsAdRem { get; set; }
	}

	public class UnidadeDeMedidaBO : Registro
	{
		public string Abreviatura { get; set; }
	}
}

namespace DataAccess.Context
{
	using Domain.Estoques;

	public partial class Repositorio
	{
		public RepositorioDe<UnidadeDeMedidaBO> UnidadesDeMedida => new RepositorioDe<UnidadeDeMedidaBO>();
	}
}
