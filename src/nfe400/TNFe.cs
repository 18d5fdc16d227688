/*
 * XmlSerializer mapping for part of infNFe: the Id attribute and the ide, emit, dest and ICMS
 * total groups, with every value kept as text. Elements that are not mapped are skipped on
 * reading. Issuer and recipient ids are a choice element, and its name lands in ItemElementName to
 * tell which of CNPJ, CPF or idEstrangeiro filled Item.
 */
using System.Xml.Serialization;

namespace nfe400
{
	/// <summary>The parts of the NFe 4.00 infNFe (http://www.portalfiscal.inf.br/nfe) the program reads.</summary>
	[XmlType(Namespace = TNFeInfNFe.Ns)]
	public class TNFeInfNFe
	{
		/// <summary>
		/// Used by every XmlType here, and by NFeDeserializer for its root and its element lookup.
		/// </summary>
		public const string Ns = "http://www.portalfiscal.inf.br/nfe";

		[XmlAttribute]
		public string Id { get; set; }

		public TNFeInfNFeIde ide { get; set; }

		public TNFeInfNFeEmit emit { get; set; }

		public TNFeInfNFeDest dest { get; set; }

		public TNFeInfNFeTotal total { get; set; }
	}

	[XmlType(Namespace = TNFeInfNFe.Ns)]
	public class TNFeInfNFeIde
	{
		public string natOp { get; set; }

		public string serie { get; set; }

		public string nNF { get; set; }

		public string dhEmi { get; set; }
	}

	[XmlType(Namespace = TNFeInfNFe.Ns)]
	public class TNFeInfNFeEmit
	{
		/// <summary>
		/// Reading a CPF element sets ItemElementName to CPF; on writing, that field picks the
		/// element name for Item.
		/// </summary>
		[XmlElement("CNPJ", typeof(string)), XmlElement("CPF", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
		public string Item { get; set; }

		[XmlIgnore]
		public ItemChoiceType2 ItemElementName { get; set; }

		public string xNome { get; set; }

		public string IE { get; set; }
	}

	[XmlType(Namespace = TNFeInfNFe.Ns)]
	public class TNFeInfNFeDest
	{
		[XmlElement("CNPJ", typeof(string)), XmlElement("CPF", typeof(string)), XmlElement("idEstrangeiro", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
		public string Item { get; set; }

		[XmlIgnore]
		public ItemChoiceType3 ItemElementName { get; set; }

		public string IE { get; set; }
	}

	[XmlType(Namespace = TNFeInfNFe.Ns)]
	public class TNFeInfNFeTotal
	{
		public TNFeInfNFeTotalICMSTot ICMSTot { get; set; }
	}

	[XmlType(Namespace = TNFeInfNFe.Ns)]
	public class TNFeInfNFeTotalICMSTot
	{
		public string vNF { get; set; }
	}

	/// <summary>
	/// IncludeInSchema false keeps the enum out of generated schemas; its member names must match
	/// the element names.
	/// </summary>
	[XmlType(Namespace = TNFeInfNFe.Ns, IncludeInSchema = false)]
	public enum ItemChoiceType2
	{
		CNPJ,
		CPF
	}

	[XmlType(Namespace = TNFeInfNFe.Ns, IncludeInSchema = false)]
	public enum ItemChoiceType3
	{
		CNPJ,
		CPF,
		idEstrangeiro
	}
}
