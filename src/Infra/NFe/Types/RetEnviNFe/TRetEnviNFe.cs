/*
 * Maps only the batch-answer and protocol fields that are read; XmlSerializer skips the other
 * elements.
 */
using System.Xml.Serialization;

namespace Infra.NFe.Types.RetEnviNFe
{
	/// <summary>The tax authority's answer to a synchronous batch (retEnviNFe, layout 4.00).</summary>
	[XmlRoot("retEnviNFe", Namespace = "http://www.portalfiscal.inf.br/nfe")]
	public class TRetEnviNFe
	{
		public string cStat { get; set; }
		public string xMotivo { get; set; }

		/// <summary>
		/// Item is filled only by a protNFe element, as a TProtNFe; without one it stays null.
		/// </summary>
		[XmlElement("protNFe", typeof(TProtNFe))]
		public object Item { get; set; }
	}

	public class TProtNFe
	{
		public TProtNFeInfProt infProt { get; set; }
	}

	public class TProtNFeInfProt
	{
		public string chNFe { get; set; }
		public string nProt { get; set; }
		public string cStat { get; set; }
		public string xMotivo { get; set; }
	}
}
