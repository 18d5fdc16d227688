namespace Domain.PlanejamentoAgricola
{
	/// <summary>A field of a farm in an agricultural year; its crop's costs go to IdContaDeCusto.</summary>
	public class LavouraBO : Registro
	{
		public int IdAnoAgricola { get; set; }

		public int IdFazenda { get; set; }

		public int? IdContaDeCusto { get; set; }
	}
}
