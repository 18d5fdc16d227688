using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfe400;

namespace Infra.NFe
{
	public class NFeDeserializer
	{
		private static readonly XmlSerializer serializador = new XmlSerializer(typeof(TNFeInfNFe), new XmlRootAttribute("infNFe") { Namespace = TNFeInfNFe.Ns });

		/// <summary>Reads an NFe XML (nfeProc or NFe) into its infNFe; any other document comes back as its XDocument.</summary>
		public object Deserialize(Stream xml)
		{
			XDocument documento = XDocument.Load(xml);
			XElement infNFe = documento.Root?.Name.LocalName is "nfeProc" or "NFe" ? documento.Descendants(XName.Get("infNFe", TNFeInfNFe.Ns)).FirstOrDefault() : null;
			return infNFe == null ? documento : serializador.Deserialize(infNFe.CreateReader());
		}
	}
}
