using System.Xml.Serialization;

namespace Infra.NFe.Types.RetEnviNFe
{
	/// <summary>The tax authority's answer to a synchronous batch (retEnviNFe, layout 4.00).</summary>
	[XmlRoot("retEnviNFe", Namespace = "http://www.portalfiscal.inf.br/nfe")]
	public class TRetEnviNFe
	{
		public string tpAmb { get; set; }
		public string verAplic { get; set; }
		public string cStat { get; set; }
		public string xMotivo { get; set; }
		public string cUF { get; set; }
		public string dhRecbto { get; set; }

		[XmlElement("protNFe", typeof(TProtNFe))]
		public object Item { get; set; }

		[XmlAttribute]
		public string versao { get; set; }
	}

	public class TProtNFe
	{
		public TProtNFeInfProt infProt { get; set; }

		[XmlAttribute]
		public string versao { get; set; }
	}

	public class TProtNFeInfProt
	{
		public string tpAmb { get; set; }
		public string verAplic { get; set; }
		public string chNFe { get; set; }
		public string dhRecbto { get; set; }
		public string nProt { get; set; }
		public string cStat { get; set; }
		public string xMotivo { get; set; }
	}
}
