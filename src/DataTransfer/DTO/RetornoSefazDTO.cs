namespace DataTransfer.DTO
{
	/// <summary>What the tax authority answered to a transmission.</summary>
	public class RetornoSefazDTO
	{
		public bool IsSucesso { get; set; }
		public string CStat { get; set; }
		public string XMotivo { get; set; }
		public string ChaveDeAcesso { get; set; }
		public string ArquivoXml { get; set; }
	}

	/// <summary>A note's signed XML sent by the client for transmission.</summary>
	public class EnvelopeArquivoXmlDTO
	{
		public int Id { get; set; }
		public string ArquivoXml { get; set; }
	}
}
