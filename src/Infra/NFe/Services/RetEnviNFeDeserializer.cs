/*
 * Parses a retEnviNFe XML string into TRetEnviNFe, using one serializer that is built once and
 * reused on every call.
 */
using System.IO;
using System.Xml.Serialization;
using Infra.NFe.Types.RetEnviNFe;

namespace Infra.NFe.Services
{
	public static class RetEnviNFeDeserializer
	{
		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(TRetEnviNFe));

		public static TRetEnviNFe Deserialize(string xml)
		{
			using (StringReader reader = new StringReader(xml)) return (TRetEnviNFe)serializer.Deserialize(reader);
		}
	}
}
