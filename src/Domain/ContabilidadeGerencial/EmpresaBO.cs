/*
 * Holds the registry records for companies and their state registrations and addresses, as well as
 * municipalities, states, countries and customers or suppliers. Navigation properties such as
 * Municipio, Estado and Pais resolve their Ids through a repository on every access, so they
 * reflect the stored data. The DataAccess part exposes one repository per record type and looks up
 * a party by its tax document and state registration.
 */
using System;
using System.Linq;
using DataAccess.Context;
using Infra.TypeExtension;
using Newtonsoft.Json;

namespace Domain.ContabilidadeGerencial
{
	public partial class EmpresaBO : Registro
	{
		public string Nome { get; set; }
		public string RazaoSocial { get; set; }
		public string CnpjCpf { get; set; }
		public string Telefone { get; set; }
		public int CodigoRegimeTributario { get; set; }
		public byte[] Logotipo { get; set; }
		/// <summary>
		/// Counts digits only, treating a null result as empty. 14 digits mean a CNPJ; any other
		/// length, a CPF's included, is not juridical.
		/// </summary>
		public bool IsJuridica => (CnpjCpf.RemoveNonNumericChars() ?? "").Length == 14;
	}

	public partial class InscricaoEstadualBO : Registro
	{
		public int IdEmpresa { get; set; }
		public string Numero { get; set; }
		public EnderecoBO Endereco { get; set; }
		public bool IsNumeracaoAutomatica { get; set; }
		public bool IsNumeracaoAutomaticaCTe { get; set; }
		public bool IsNumeracaoAutomaticaMDFe { get; set; }
		public bool IsEmissaoDeNFeHabilitada { get; set; }
		public string AmbienteNFe { get; set; }
		public string ModoNFe { get; set; }
		public DateTime? DataEHoraContingencia { get; set; }
		/// <summary>
		/// Only the exact text Produção counts; any other value, null included, is homologation.
		/// </summary>
		public bool IsAmbienteNFeProducao => AmbienteNFe == "Produção";
		public bool IsAmbienteNFeHomologacao => !IsAmbienteNFeProducao;
	}

	public partial class EnderecoBO
	{
		public string Logradouro { get; set; }
		public string Numero { get; set; }
		public string Bairro { get; set; }
		public string Cep { get; set; }
		public int IdMunicipio { get; set; }
		[JsonIgnore] public MunicipioBO Municipio => new Repositorio().Municipios.Consulta(IdMunicipio);
	}

	public partial class MunicipioBO : Registro
	{
		public string Nome { get; set; }
		public string CodigoIBGE { get; set; }
		public int IdEstado { get; set; }
		[JsonIgnore] public EstadoBO Estado => RepositorioAtual.Estados.Consulta(IdEstado);
	}

	/// <summary>A state: its Id is the IBGE code of the state (cUF).</summary>
	public partial class EstadoBO : Registro
	{
		public string Sigla { get; set; }
		public string CsrtNFeProducao { get; set; }
		public int? IdCsrtNFeProducao { get; set; }
		public string CsrtNFeHomologacao { get; set; }
		public int? IdCsrtNFeHomologacao { get; set; }
	}

	public partial class PaisBO : Registro
	{
		public string Nome { get; set; }
		public string CodigoRFB { get; set; }
	}

	public partial class ClienteFornecedorBO : Registro
	{
		public string Nome { get; set; }
		public bool Juridica { get; set; }
		public string Cnpj { get; set; }
		public string Cpf { get; set; }
		public string InscricaoEstadual { get; set; }
		public string InscricaoMunicipal { get; set; }
		public string Logradouro { get; set; }
		public string Numero { get; set; }
		public string Complemento { get; set; }
		public string Bairro { get; set; }
		public string Cep { get; set; }
		public int IdMunicipio { get; set; }
		public int? IdPais { get; set; }
		public string Telefone { get; set; }
		public string EmailNFe { get; set; }
		public int? IdContaContabil { get; set; }
		[JsonIgnore] public MunicipioBO Municipio => RepositorioAtual.Municipios.Consulta(IdMunicipio);
		[JsonIgnore] public PaisBO Pais => IdPais.HasValue ? RepositorioAtual.Paises.Consulta(IdPais.Value) : null;
		/// <summary>
		/// A party with no country is not foreign; one whose country has a CodigoRFB other than
		/// 1058 is.
		/// </summary>
		public bool IsEstrangeiro => Pais != null && Pais.CodigoRFB != "1058";
		/// <summary>
		/// These three checks split InscricaoEstadual: blank means non-contributor, ISENTO in any
		/// letter case and with any spacing means exempt, and anything else means registered.
		/// </summary>
		public bool IsIsentoDeInscricaoEstadual => string.Equals(InscricaoEstadual?.Trim(), "ISENTO", StringComparison.OrdinalIgnoreCase);
		public bool IsPossuiInscricaoEstadual => !string.IsNullOrWhiteSpace(InscricaoEstadual) && !IsIsentoDeInscricaoEstadual;
		public bool IsNaoContribuinteInscricaoEstadual => string.IsNullOrWhiteSpace(InscricaoEstadual);
	}

}

namespace DataAccess.Context
{
	using Domain.ContabilidadeGerencial;

	public partial class Repositorio
	{
		/// <summary>
		/// Each access creates a new repository instance.
		/// </summary>
		public RepositorioDe<EmpresaBO> Empresas => new RepositorioDe<EmpresaBO>();
		public RepositorioDe<InscricaoEstadualBO> InscricoesEstaduais => new RepositorioDe<InscricaoEstadualBO>();
		public RepositorioDe<MunicipioBO> Municipios => new RepositorioDe<MunicipioBO>();
		public RepositorioDe<EstadoBO> Estados => new RepositorioDe<EstadoBO>();
		public RepositorioDe<PaisBO> Paises => new RepositorioDe<PaisBO>();
		public ClientesFornecedoresRepositorio ClientesFornecedores => new ClientesFornecedoresRepositorio();
	}

	public partial class ClientesFornecedoresRepositorio : RepositorioDe<ClienteFornecedorBO>
	{
		public ClienteFornecedorBO ConsultaPeloCnpjCpfInscricaoEstadual(string cnpj, string cpf, string inscricaoEstadual)
		{
			// The CNPJ is used when given; otherwise the CPF is.
			string documento = (string.IsNullOrWhiteSpace(cnpj) ? cpf : cnpj).RemoveNonNumericChars();
			// Compares the document with the party's Cnpj or Cpf, as Juridica says. The
			// registrations go through the same filtering, with null taken as empty. Returns the
			// first match, or null.
			return Tabela.FirstOrDefault(c => (c.Juridica ? c.Cnpj : c.Cpf).RemoveNonNumericChars() == documento && (c.InscricaoEstadual ?? "").RemoveNonNumericChars() == (inscricaoEstadual ?? "").RemoveNonNumericChars());
		}
	}
}
