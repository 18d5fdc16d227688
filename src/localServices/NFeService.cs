/*
 * Turns an outgoing sales note into an NF-e. InicializaComponente configures the invoice component
 * with the environment, operation mode, folders, certificate and CSRT, and it must run first,
 * because CarregaNota reads NFe.ModoOperacao and NFe.Ambiente while filling the dataset.
 * CarregaNota validates the note and writes it into NFeDataSet as "tag_id=value" strings. For each
 * note item it opens an item block, calls the Adiciona* helpers for the product and tax groups,
 * and closes the block with SalvarItem; a final Salvar closes the note. GeraXml then returns the
 * batch, TransmiteNFe sends a signed XML synchronously and parses the reply, and ConsultaXml,
 * GeraDanfe and GeraDanfePreview read stored XML or render PDFs through temporary files. Optional
 * text files in the base NF-e folder supply referenced producer notes, export details and import
 * declarations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Constants.VO;
using DataAccess.Context;
using Domain.ContabilidadeGerencial;
using Domain.Vendas;
using Domain.interfaces;
using GRNFe.Services;
using Infra;
using Infra.TypeExtension;
using Infra.NFe.Conector;
using Infra.NFe.Services;
using Infra.NFe.Types.RetEnviNFe;
using NFeDataSetX;
using NFeX;
using static System.String;
using static Infra.NFe.Conector.DeclaracaoDeImportacao;
using Image = System.Drawing.Image;

namespace GerenteRuralDataServices.localServices
{
    public class NFeService
    {
        /// <summary>
        /// Supplies the database name for the per-database folder, the system parameter that
        /// switches IBS/CBS output on, and the lookups of regular tax situation and class used in
        /// AdicionaIbsCbs.
        /// </summary>
        private readonly IRepositorio repositorio;
        /// <summary>
        /// Computes the ST value-added margin percentage written as pMVAST_N19 for CSTs 10, 30, 70
        /// and 90 and for CSOSN 900. It is used only when the item's ST base modality is the
        /// value-added margin code.
        /// </summary>
        private readonly IcmsService icmsService = new IcmsService();

        /// <summary>
        /// Builds the offset suffix that is appended to every date-time field, using the local
        /// zone's base (standard) offset in whole hours. Example: a base offset of -3 hours formats
        /// through "+00;-00" as "-03", which gives "-03:00"; +5 gives "+05:00". The minutes of the
        /// offset are not included.
        /// </summary>
        public string UtcOffset => String.Format("{0:+00;-00}:00", TimeZoneInfo.Local.BaseUtcOffset.Hours);

        /// <summary>
        /// Reads the configured NF-e folder on every access, turns a null setting into an empty
        /// string, and creates the folder when it does not exist yet, so that callers can build
        /// paths under it without checking first.
        /// </summary>
        public string CaminhoBaseArquivosNFe
        {
            get
            {
                string path = AppDataContext.Parameters.CaminhoArquivosNFe ?? "";
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Nests a folder named after the repository's database under the base folder and creates
        /// it on demand. Example: base "D:\NFe" and database "Fazenda1" give "D:\NFe\Fazenda1".
        /// Logs, temporary files, downloads and recipient XML go here, so each database keeps its
        /// own copies. Server lists, schemas, templates and the certificate stay shared in the base
        /// folder.
        /// </summary>
        public string CaminhoEspecificoArquivosNFe
        {
            get
            {
                string path = $"{CaminhoBaseArquivosNFe}\\{repositorio.DatabaseName}";
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Version of the executing assembly, written as verProc_B27 so that each issued note
        /// records which build produced it.
        /// </summary>
        public string CurrentAppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Trim();

        /// <summary>
        /// Invoice component that InicializaComponente configures. It sends notes and renders DANFE
        /// PDFs, and CarregaNota reads its ModoOperacao and Ambiente back.
        /// </summary>
        public spdNFeX NFe { get; } = new spdNFeX();

        /// <summary>
        /// Dataset into which CarregaNota writes every field; GeraXml returns its LoteNFe once the
        /// note has been saved.
        /// </summary>
        public spdNFeDataSetX NFeDataSet { get; } = new spdNFeDataSetX();

        /// <summary>
        /// Only stores the repository; both components stay unconfigured until InicializaComponente
        /// is called.
        /// </summary>
        public NFeService(IRepositorio repositorio)
        {
            this.repositorio = repositorio;
        }

        /// <summary>
        /// Must run before CarregaNota. It sets Ambiente and ModoOperacao, which decide tpEmis_B22,
        /// the contingency fields and whether recipient names are replaced by the homologation
        /// text. Production is chosen only when the registration flags production; otherwise
        /// homologation is used. Reading the two folder properties here also creates both folders
        /// as a side effect.
        /// </summary>
        public void InicializaComponente(EmpresaBO empresa, InscricaoEstadualBO inscricaoEstadual)
        {
            NFe.ConfigurarSoftwareHouse("<CNPJ_SOFTWARE_HOUSE>", "<TOKEN_SOFTWARE_HOUSE>");
            NFe.Ambiente = inscricaoEstadual.IsAmbienteNFeProducao ? NFeX.Ambiente.akProducao : NFeX.Ambiente.akHomologacao;
            // The mode depends on the registration's configured NF-e mode and on the issuer's
            // state, as decided in selecionaModoOperacao.
            NFe.ModoOperacao = selecionaModoOperacao(inscricaoEstadual.ModoNFe, inscricaoEstadual.Endereco.Municipio.Estado.Sigla);
            NFe.AnexarDanfePDF = true;
            NFe.ArquivoServidoresHom = $"{CaminhoBaseArquivosNFe}\\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = $"{CaminhoBaseArquivosNFe}\\nfeServidoresProd.ini";
            NFe.CNPJ = empresa.CnpjCpf.DesformataCnpjCpf();
            NFe.DiretorioEsquemas = $"{CaminhoBaseArquivosNFe}\\Esquemas";
            // The log folder path ends with a backslash, unlike the other folders set here.
            NFe.DiretorioLog = $"{CaminhoEspecificoArquivosNFe}\\Log\\";
            NFe.DiretorioTemplates = $"{CaminhoBaseArquivosNFe}\\Templates";
            NFe.DiretorioXmlDestinatario = $"{CaminhoEspecificoArquivosNFe}\\XmlDestinatario";
            NFe.DiretorioLogErro = $"{CaminhoEspecificoArquivosNFe}\\LogErro";
            NFe.DiretorioTemporario = $"{CaminhoEspecificoArquivosNFe}\\Temporario";
            NFe.DiretorioDownloads = $"{CaminhoEspecificoArquivosNFe}\\Downloads";
            NFe.ModeloRetrato = $"{CaminhoBaseArquivosNFe}\\Templates\\Vm60\\Danfe\\Retrato.rtm";
            NFe.ModeloPaisagem = $"{CaminhoBaseArquivosNFe}\\Templates\\Vm60\\Danfe\\paisagem.rtm";
            // UF comes from the registration's address, the same state that decides the
            // contingency server above.
            NFe.UF = inscricaoEstadual.Endereco.Municipio.Estado.Sigla;
            NFe.ValidarEsquemaAntesEnvio = false;
            NFe.ImprimirDuplicata = true;
            NFe.VersaoManual = "6.0";
            NFe.DanfeSimplificado = false;
            NFe.AtualizarArquivoServidores = true;
            NFe.ConexaoSegura = true;
            NFe.HttpLibs = "wininet,sbb";
            NFe.CaminhoCertificado = $"{CaminhoBaseArquivosNFe}\\DraleLia.pfx";
            NFe.SenhaCertificado = "<SENHA_CERTIFICADO>";
            NFe.FraseContingencia = "DANFE em contingência";
            NFe.FraseHomologacao = "SEM VALOR FISCAL";
            NFe.QtdeCopias = 1;
            NFe.ImprimirVolume = true;
            NFe.ImprimirDuplicata = false;

            // The dataset dictionary lives under the templates folder, so DiretorioTemplates must
            // be assigned before this line reads it.
            NFeDataSet.DicionarioXML = NFe.DiretorioTemplates + @"\Conversor\NFeDataSets.xml";

            // The CSRT pair is taken from the issuer state's homologation or production values, to
            // match the environment. When the matching CSRT is null, neither branch runs and
            // nothing is assigned here. The ids are nullable (CarregaNota tests HasValue on them),
            // so a null id becomes an empty string through ToString.
            if (inscricaoEstadual.IsAmbienteNFeHomologacao && inscricaoEstadual.Endereco.Municipio.Estado.CsrtNFeHomologacao != null)
            {
                NFe.CSRT = inscricaoEstadual.Endereco.Municipio.Estado.CsrtNFeHomologacao;
                NFe.IdCSRT = inscricaoEstadual.Endereco.Municipio.Estado.IdCsrtNFeHomologacao.ToString();
            }
            else if (inscricaoEstadual.IsAmbienteNFeProducao && inscricaoEstadual.Endereco.Municipio.Estado.CsrtNFeProducao != null)
            {
                NFe.CSRT = inscricaoEstadual.Endereco.Municipio.Estado.CsrtNFeProducao;
                NFe.IdCSRT = inscricaoEstadual.Endereco.Municipio.Estado.IdCsrtNFeProducao.ToString();
            }
        }

        /// <summary>
        /// Fills NFeDataSet with one complete note. Import declarations are loaded before Incluir
        /// so that both the totals and the per-item groups can use them. Each check throws a plain
        /// Exception with a Portuguese message as soon as a required value is missing. Incluir has
        /// already run by then, so the dataset is left holding a partly filled note. The optional
        /// accountant CNPJ/CPF becomes an XML download authorization. InicializaComponente must
        /// have run first.
        /// </summary>
        public void CarregaNota(NotaFiscalDeSaidaBO nota, string cnpjCpfDoContabilista = null)
        {
            #region Cabeçalho do documento

            // Null when the base folder or DeclaracaoDeImportacao.txt is absent. Later code treats
            // null and empty alike for the per-item groups, but not when it chooses vNF_W16 (see
            // valorTotal).
            List<DeclaracaoDeImportacao> declaracoesDeImportacao = DesserializaDeclaracoes(nota);
            // Starts a new note in the dataset; every SetCampo call up to Salvar belongs to it.
            NFeDataSet.Incluir();
            // Finalidade and the consumer-final flag are checked here because their .Value is read
            // without a check further down.
            if (!nota.Finalidade.HasValue) throw new Exception("Finalidade não informada!");
            if (!nota.IsConsumidorFinal.HasValue) throw new Exception("Opção de consumidor final (sim/não) não realizada!");
            NFeDataSet.SetCampo("Id_A03=");
            NFeDataSet.SetCampo("versao_A02=4.00");
            // The state entity's Id is written directly as the state code.
            NFeDataSet.SetCampo($"cUF_B02={nota.InscricaoEstadual.Endereco.Municipio.Estado.Id}");
            // The numeric code is random on every call. Random.Next(1, 99999999) yields 1 to
            // 99999998 inclusive, so loading the same note again gives a different code.
            NFeDataSet.SetCampo($"cNF_B03={new Random().Next(1, 99999999)}");
            NFeDataSet.SetCampo("natOp_B04=" + nota.NaturezaDeOperacao.Descricao);
            NFeDataSet.SetCampo("mod_B06=55");
            NFeDataSet.SetCampo("serie_B07=" + nota.SerieNotaFiscal);
            NFeDataSet.SetCampo("nNF_B08=" + nota.NumeroNotaFiscal);
            // Dates are written as local wall time plus UtcOffset. Example: 14:30 with a -3 offset
            // becomes "...T14:30:00-03:00".
            NFeDataSet.SetCampo($"dhEmi_B09={nota.DataDeEmissao:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            NFeDataSet.SetCampo($"dhsaient_B10={nota.DataDeSaida:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            // The expected delivery date is optional and is left out when null.
            if (nota.DataPrevistaDeEntrega.HasValue)
                NFeDataSet.SetCampo($"dPrevEntrega_B10a={nota.DataPrevistaDeEntrega:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");

            NFeDataSet.SetCampo($"tpNF_B11={nota.TipoDeNotaFiscal}");
            // idDest is 1, 2 or 3 depending on whether the client is foreign or in the emitter's
            // state; see ValidaDestinoDaNFe.
            NFeDataSet.SetCampo("idDest_B11a=" + ValidaDestinoDaNFe(nota));
            NFeDataSet.SetCampo("cMunFG_B12=" + nota.InscricaoEstadual.Endereco.Municipio.CodigoIBGE);
            NFeDataSet.SetCampo("tpImp_B21=1");

            // tpEmis comes from the mode that InicializaComponente stored on NFe, not from the
            // note: normal gives 1, SVC-AN gives 6, and anything else gives 7.
            NFeDataSet.SetCampo($"tpEmis_B22={selecionaTipoDeEmissao(NFe.ModoOperacao)}");
            NFeDataSet.SetCampo("cDV_B23=0"); // dígito verificador da chave de acesso da nf-e
            // tpAmb compares the registration's environment text with "Produção" exactly, so any
            // other text, null included, gives 2. NFe.Ambiente is set from a separate flag in
            // InicializaComponente.
            NFeDataSet.SetCampo("tpAmb_B24=" + (nota.InscricaoEstadual.AmbienteNFe == "Produção" ? 1 : 2));
            NFeDataSet.SetCampo($"finNFe_B25={nota.Finalidade.Value}");

            // The consumer-final flag's numeric value is written as it is; later blocks compare it
            // with 1.
            NFeDataSet.SetCampo($"indFinal_B25a={nota.IsConsumidorFinal.Value}");
            NFeDataSet.SetCampo("procEmi_B26=0");
            NFeDataSet.SetCampo("verProc_B27=" + CurrentAppVersion);
            NFeDataSet.SetCampo("indPres_B25b=9");
            NFeDataSet.SetCampo("indIntermed_B25c=0");

            // In contingency the date-time of entry into contingency is required, and a fixed
            // justification text is written. Without that date the call throws here.
            if (NFe.ModoOperacao != NFeX.ModoOperacaoNFe.moNormal)
            {
                if (nota.InscricaoEstadual.DataEHoraContingencia == null) throw new Exception("Data e hora da entrada em contingência não informada!");
                NFeDataSet.SetCampo($"dhCont_B28={nota.InscricaoEstadual.DataEHoraContingencia.Value:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
                NFeDataSet.SetCampo("xJust_B29=Problemas de comunicação com a SEFAZ de origem.");
            }

            #endregion

            // After the header come the accountant's download authorization, then the note's own
            // referenced notes, then referenced producer notes from the optional text file.
            AdicionaXmlDosContadores(cnpjCpfDoContabilista);
            AdicionaNotasReferenciadas(nota);
            AdicionaProdutosRuraisReferenciados();

            #region Emitente

            // Emitter checks run before any emitter field is written. A regime code of 0 counts as
            // not informed.
            if (nota.Empresa.CodigoRegimeTributario == 0) throw new Exception("Regime tributário do emitente não informado!");
            if (IsNullOrEmpty(nota.InscricaoEstadual.Endereco.Logradouro)) throw new Exception("Endereço do emitente não contém o logradouro!");
            if (IsNullOrEmpty(nota.InscricaoEstadual.Endereco.Numero)) throw new Exception("Endereço do emitente não contém o número!");
            if (IsNullOrEmpty(nota.InscricaoEstadual.Endereco.Bairro)) throw new Exception("Endereço do emitente não contém o bairro!");
            if (IsNullOrEmpty(nota.InscricaoEstadual.Endereco.Municipio.Nome)) throw new Exception("Endereço do emitente não contém o município!");
            if (IsNullOrEmpty(nota.InscricaoEstadual.Endereco.Cep)) throw new Exception("Endereço do emitente não contém o CEP!");

            NFeDataSet.SetCampo($"CRT_C21={nota.Empresa.CodigoRegimeTributario}");
            // The company's legal type picks the CNPJ or the CPF tag, and the document is written
            // without its mask characters.
            NFeDataSet.SetCampo(nota.Empresa.IsJuridica ? "CNPJ_C02=" + nota.Empresa.CnpjCpf.DesformataCnpjCpf() : "CPF_C02a=" + nota.Empresa.CnpjCpf.DesformataCnpjCpf());
            NFeDataSet.SetCampo("xNome_C03=" + nota.Empresa.RazaoSocial);
            NFeDataSet.SetCampo("xFant_C04=" + nota.Empresa.Nome);
            NFeDataSet.SetCampo("xLgr_C06=" + nota.InscricaoEstadual.Endereco.Logradouro);
            NFeDataSet.SetCampo("nro_C07=" + nota.InscricaoEstadual.Endereco.Numero);
            NFeDataSet.SetCampo("xBairro_C09=" + nota.InscricaoEstadual.Endereco.Bairro);
            NFeDataSet.SetCampo("cMun_C10=" + nota.InscricaoEstadual.Endereco.Municipio.CodigoIBGE);
            NFeDataSet.SetCampo("xMun_C11=" + nota.InscricaoEstadual.Endereco.Municipio.Nome);
            NFeDataSet.SetCampo("UF_C12=" + nota.InscricaoEstadual.Endereco.Municipio.Estado.Sigla);
            // CEP, phone and state registration are reduced to digits. Example: "12.345-678"
            // becomes "12345678".
            NFeDataSet.SetCampo("CEP_C13=" + nota.InscricaoEstadual.Endereco.Cep.RemoveNonNumericChars());
            // The country is fixed to Brazil for the emitter, with code 1058 and name BRASIL.
            NFeDataSet.SetCampo("cPais_C14=1058");
            NFeDataSet.SetCampo("xPais_C15=BRASIL");
            if (!IsNullOrEmpty(nota.Empresa.Telefone)) NFeDataSet.SetCampo("fone_C16=" + nota.Empresa.Telefone.RemoveNonNumericChars());
            NFeDataSet.SetCampo("IE_C17=" + nota.InscricaoEstadual.Numero.RemoveNonNumericChars());

            #endregion

            #region Entrega

            // The delivery group is written only when both the id and the loaded entity are
            // present. An id without a loaded entity skips the group silently.
            if (nota.IdLocalDeEntrega.HasValue && nota.LocalDeEntrega != null)
            {
                NFeDataSet.SetCampo(nota.LocalDeEntrega.Juridica ? "CNPJ_G02=" + nota.LocalDeEntrega.Cnpj : "CPF_G02a=" + nota.LocalDeEntrega.Cpf);
                // In homologation the name is replaced by the fixed test text, as is done for the
                // recipient below.
                NFeDataSet.SetCampo("xNome_G02b=" + (NFe.Ambiente == NFeX.Ambiente.akHomologacao ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : nota.LocalDeEntrega.Nome));
                if (IsNullOrEmpty(nota.LocalDeEntrega.Logradouro)) throw new Exception("Local de entrega não contém o logradouro!");
                NFeDataSet.SetCampo("xLgr_G03=" + nota.LocalDeEntrega.Logradouro);
                if (IsNullOrEmpty(nota.LocalDeEntrega.Numero)) throw new Exception("Local de entrega não contém o número!");
                NFeDataSet.SetCampo("nro_G04=" + nota.LocalDeEntrega.Numero);
                if (!IsNullOrEmpty(nota.LocalDeEntrega.Complemento)) NFeDataSet.SetCampo("xCpl_G05=" + nota.LocalDeEntrega.Complemento);
                if (IsNullOrEmpty(nota.LocalDeEntrega.Bairro)) throw new Exception("Local de entrega não contém o bairro!");
                NFeDataSet.SetCampo("xBairro_G06=" + nota.LocalDeEntrega.Bairro);
                // The municipality is checked by an id of 0 rather than by null, and its
                // navigation properties are read afterwards.
                if (nota.LocalDeEntrega.IdMunicipio == 0) throw new Exception("Local de entrega não contém o município!");
                NFeDataSet.SetCampo("cMun_G07=" + nota.LocalDeEntrega.Municipio.CodigoIBGE);
                NFeDataSet.SetCampo("xMun_G08=" + nota.LocalDeEntrega.Municipio.Nome);
                NFeDataSet.SetCampo("UF_G09=" + nota.LocalDeEntrega.Municipio.Estado.Sigla);
                if (!IsNullOrEmpty(nota.LocalDeEntrega.Cep)) NFeDataSet.SetCampo("CEP_G10=" + nota.LocalDeEntrega.Cep.RemoveNonNumericChars());
                NFeDataSet.SetCampo("cPais_G11=" + nota.LocalDeEntrega.Pais.CodigoRFB);
                NFeDataSet.SetCampo("xPais_G12=" + nota.LocalDeEntrega.Pais.Nome);
                if (!IsNullOrEmpty(nota.LocalDeEntrega.Telefone)) NFeDataSet.SetCampo("fone_G13=" + nota.LocalDeEntrega.Telefone.RemoveNonNumericChars());
                // The e-mail is passed through Left(60) before it is written.
                if (!IsNullOrWhiteSpace(nota.LocalDeEntrega.EmailNFe)) NFeDataSet.SetCampo("email_G14=" + nota.LocalDeEntrega.EmailNFe.Left(60));
                if (nota.LocalDeEntrega.IsPossuiInscricaoEstadual) NFeDataSet.SetCampo("IE_G15=" + nota.LocalDeEntrega.InscricaoEstadual.RemoveNonNumericChars());
            }

            #endregion

            #region Destinatário

            // A foreign client is identified by its InscricaoMunicipal value in idEstrangeiro. A
            // domestic client is identified by CNPJ or CPF as stored, with no digit stripping.
            if (nota.Cliente.IsEstrangeiro)
                NFeDataSet.SetCampo("idEstrangeiro_E03a=" + nota.Cliente.InscricaoMunicipal);
            else
                NFeDataSet.SetCampo(nota.Cliente.Juridica ? "CNPJ_E02=" + nota.Cliente.Cnpj : "CPF_E03=" + nota.Cliente.Cpf);

            // In homologation the recipient name is replaced by the fixed test text.
            NFeDataSet.SetCampo("xNome_E04=" + (NFe.Ambiente == NFeX.Ambiente.akHomologacao ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : nota.Cliente.Nome));
            if (IsNullOrEmpty(nota.Cliente.Logradouro)) throw new Exception("Endereço do destinatário não contém o logradouro!");
            NFeDataSet.SetCampo("xLgr_E06=" + nota.Cliente.Logradouro);
            if (IsNullOrEmpty(nota.Cliente.Numero)) throw new Exception("Endereço do destinatário não contém o número!");
            NFeDataSet.SetCampo("nro_E07=" + nota.Cliente.Numero);
            if (!IsNullOrEmpty(nota.Cliente.Complemento)) NFeDataSet.SetCampo("xCpl_E08=" + nota.Cliente.Complemento);
            if (IsNullOrEmpty(nota.Cliente.Bairro)) throw new Exception("Endereço do destinatário não contém o bairro!");
            NFeDataSet.SetCampo("xBairro_E09=" + nota.Cliente.Bairro);
            if (nota.Cliente.IdMunicipio == 0) throw new Exception("Endereço do destinatário não contém o município!");
            NFeDataSet.SetCampo("cMun_E10=" + nota.Cliente.Municipio.CodigoIBGE);
            NFeDataSet.SetCampo("xMun_E11=" + nota.Cliente.Municipio.Nome);
            NFeDataSet.SetCampo("UF_E12=" + nota.Cliente.Municipio.Estado.Sigla);
            if (!IsNullOrEmpty(nota.Cliente.Cep)) NFeDataSet.SetCampo("CEP_E13=" + nota.Cliente.Cep.RemoveNonNumericChars());
            NFeDataSet.SetCampo("cPais_E14=" + nota.Cliente.Pais.CodigoRFB);
            NFeDataSet.SetCampo("xPais_E15=" + nota.Cliente.Pais.Nome);
            if (!IsNullOrEmpty(nota.Cliente.Telefone)) NFeDataSet.SetCampo("fone_E16=" + nota.Cliente.Telefone.RemoveNonNumericChars());

            // IE is written only for a client that has one. indIEDest is then 1 with an IE, 2 when
            // the client is exempt and 9 otherwise, tested in that order.
            if (nota.Cliente.IsPossuiInscricaoEstadual) NFeDataSet.SetCampo("IE_E17=" + nota.Cliente.InscricaoEstadual.RemoveNonNumericChars());

            if (nota.Cliente.IsPossuiInscricaoEstadual) NFeDataSet.SetCampo("indIEDest_E16a=1");
            else if (nota.Cliente.IsIsentoDeInscricaoEstadual) NFeDataSet.SetCampo("indIEDest_E16a=2");
            else NFeDataSet.SetCampo("indIEDest_E16a=9");

            // Same Left(60) treatment as the delivery e-mail.
            if (!IsNullOrWhiteSpace(nota.Cliente.EmailNFe)) NFeDataSet.SetCampo("email_E19=" + nota.Cliente.EmailNFe.Left(60));

            #endregion

            // The items are materialized once, so the many sums and the item loop walk the same
            // list in the same order; numeroDoItem follows that order.
            List<NotaFiscalDeSaidaBO.Item> itens = nota.Itens.ToList();

            #region Total da nota fiscal

            // Worked example: liquid values 600 + 400 = 1000, ST of 50 on items whose CST is not
            // 60, and 30 desonerated. That gives totalValorNota = 1000 + 50 - 30 = 1020. Without
            // an import declaration file, valorTotal is 1020. With one, even an empty one,
            // valorTotal is 1000, the plain sum of liquid values.
            decimal totalOperacao = itens.Sum(i => i.ValorLiquido);
            // Items with CST 60 are left out of this ST total, and therefore out of vST_W06 and
            // totalValorNota.
            decimal totalStItens = itens.Where(i => i.CstIcms != "60").Sum(i => i.ValorIcmsSt);
            decimal valorIcmsDesonerado = itens.Sum(i => i.ValorIcmsDesonerado);
            // vII is a string in each declaration and is converted with ToDecimal("."). A null or
            // empty list gives zero.
            decimal totalValorImportado = declaracoesDeImportacao == null || !declaracoesDeImportacao.Any() ? decimal.Zero : declaracoesDeImportacao.Sum(d => d.Imposto.vII.ToDecimal("."));
            decimal totalValorNota = totalOperacao + totalStItens - valorIcmsDesonerado;
            // Only a null list, not an empty one, selects totalValorNota.
            decimal valorTotal = declaracoesDeImportacao == null ? totalValorNota : totalOperacao;

            // Every amount goes through ToString("0.00") and then Replace(",", "."), so the XML
            // always uses a dot separator whatever the current culture. Example: 1234.5 under a
            // comma culture prints "1234,50" and becomes "1234.50". The format has no thousands
            // grouping, so no other comma can appear.
            NFeDataSet.SetCampo("vBC_W03=" + itens.Sum(i => i.ValorBcIcms).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vICMS_W04=" + itens.Sum(i => i.ValorIcmsDevido).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vICMSDeson_W04a=" + itens.Sum(i => i.ValorIcmsDesonerado).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vFCP_W04h=0");
            // The ST base sums items whose CST is not 60 plus every item that has a CSOSN, so an
            // item with a CSOSN and CST 60 still counts.
            NFeDataSet.SetCampo("vBCST_W05=" + itens.Where(i => i.CstIcms != "60" || i.Csosn != null).Sum(i => i.ValorBcIcmsSt).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vST_W06=" + totalStItens.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vFCPST_W06a=0");
            NFeDataSet.SetCampo("vFCPSTRet_W06b=0");

            // The CST 02 monophasic totals repeat the per-item arithmetic of
            // AdicionaIcmsRegimeNormal, so they match the sum of the item values. Each item's
            // value is its taxable quantity times the fuel's ad rem rate, rounded to 2 places
            // before summing. Example: 1000 units at 1.2240 give 1224.00, and 333 units at 1.2240
            // give 407.59, so the totals are 1631.59 over 1333.00 units.
            List<NotaFiscalDeSaidaBO.Item> itensMonofasicosCst02 = nota.Itens.Where(i => i.CstIcms == CstIcmsVO.TributacaoMonofasica02.Codigo).ToList();
            if (itensMonofasicosCst02.Any())
            {
                decimal somaTotalQBcMonofasicoDif = decimal.Zero;
                decimal somaTotalValorIcmsPorUnidadeDif = decimal.Zero;
                foreach (NotaFiscalDeSaidaBO.Item item in itensMonofasicosCst02)
                {
                    decimal qBcMonofasicoDif = item.QuantidadeTributavel;
                    // A missing fuel record gives a zero rate, so the item adds its quantity but
                    // no value.
                    decimal aliqAdRemICMS = item.ItemDeEstoque?.InfoCombustivel?.AliquotaIcmsAdRem ?? decimal.Zero;
                    decimal valorICMSMonoDif = decimal.Round(qBcMonofasicoDif * aliqAdRemICMS, 2);

                    somaTotalQBcMonofasicoDif += qBcMonofasicoDif;
                    somaTotalValorIcmsPorUnidadeDif += valorICMSMonoDif;
                }

                NFeDataSet.SetCampo("qBCMono_W06b1=" + somaTotalQBcMonofasicoDif.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSMono_W06c=" + somaTotalValorIcmsPorUnidadeDif.ToString("0.00").Replace(",", "."));
            }

            // Same scheme for retained monophasic CST 61, matching case "61" of
            // AdicionaIcmsRegimeNormal.
            List<NotaFiscalDeSaidaBO.Item> itensMonofasicosRetidosCst61 = nota.Itens.Where(i => i.CstIcms == CstIcmsVO.TributacaoMonofasica61.Codigo).ToList();
            if (itensMonofasicosRetidosCst61.Any())
            {
                decimal qBCMonofasicoRetido = decimal.Zero;
                decimal valorICMSMonofasicoRetido = decimal.Zero;
                foreach (NotaFiscalDeSaidaBO.Item item in itensMonofasicosRetidosCst61)
                {
                    decimal qBCMonofasicoRetidoItem = item.QuantidadeTributavel;
                    decimal aliq_adIcmsRet = item.ItemDeEstoque?.InfoCombustivel?.AliquotaIcmsAdRem ?? decimal.Zero;
                    decimal vICMSMonoRet_item = decimal.Round(qBCMonofasicoRetidoItem * aliq_adIcmsRet, 2);

                    qBCMonofasicoRetido += qBCMonofasicoRetidoItem;
                    valorICMSMonofasicoRetido += vICMSMonoRet_item;
                }

                NFeDataSet.SetCampo("qBCMonoRet_W06d1=" + qBCMonofasicoRetido.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSMonoRet_W06e=" + valorICMSMonofasicoRetido.ToString("0.00").Replace(",", "."));
            }

            // Product, freight, insurance, discount, IPI, PIS, COFINS and other-cost totals are
            // plain sums over the items; vII comes from the import declarations instead.
            NFeDataSet.SetCampo("vProd_W07=" + itens.Sum(i => i.ValorTotal).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vFrete_W08=" + itens.Sum(i => i.ValorFrete).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vSeg_W09=" + itens.Sum(i => i.ValorSeguro).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vDesc_W10=" + itens.Sum(i => i.ValorDesconto).ToString("0.00").Replace(",", "."));
            // The interpolation formats with the current culture, and Replace then turns a comma
            // into a dot, as everywhere else.
            NFeDataSet.SetCampo($"vII_W11={totalValorImportado:0.00}".Replace(",", "."));
            NFeDataSet.SetCampo("vIPI_W12=" + itens.Sum(i => i.ValorIpi).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vIPIDevol_W12a=0");
            NFeDataSet.SetCampo("vPIS_W13=" + itens.Sum(i => i.ValorPis).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vCOFINS_W14=" + itens.Sum(i => i.ValorCofins).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vOutro_W15=" + itens.Sum(i => i.ValorOutrasDespesas).ToString("0.00").Replace(",", "."));
            // vNF uses the valorTotal chosen above.
            NFeDataSet.SetCampo("vNF_W16=" + valorTotal.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vTotTrib_W16a=" + itens.Sum(i => i.ValorDosTributos).ToString("0.00").Replace(",", "."));

            // For an interstate sale to a final consumer who has no state registration, the
            // destination ICMS total is estimated at a fixed 8.5% of the operation total. Example:
            // 1000.00 gives 85.00. FCP and the sender's share are written as zero.
            if (nota.Cliente.Municipio.Estado.Sigla != nota.InscricaoEstadual.Endereco.Municipio.Estado.Sigla && nota.Cliente.IsNaoContribuinteInscricaoEstadual && nota.IsConsumidorFinal.HasValue && nota.IsConsumidorFinal.Value == 1)
            {
                decimal fcpUFDest = 8.5m / 100;
                decimal calculoIcmsUfDestino = totalOperacao * fcpUFDest;

                NFeDataSet.SetCampo("vFCPUFDest_W04c=0.00");
                NFeDataSet.SetCampo("vICMSUFDest_W04e=" + calculoIcmsUfDestino.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSUFRemet_W04g=0.00");
            }

            // IBS/CBS totals are written only when the system parameter is on and the note has
            // IBS/CBS data. The per-item group checks the same parameter again in AdicionaIbsCbs.
            bool IbsCbsHabilitadoNFe = repositorio.ParametrosDeSistema.ValorDeParametroAsBool("IBS_CBS_HABILITADO_NFE");
            if (IbsCbsHabilitadoNFe)
            {
                if (nota.IsPossuiIbsCbs)
                {
                    // The base is taken from the note's stored totals only if some item's tax
                    // situation is of IBS/CBS type; otherwise 0.00 is written.
                    if (nota.Itens.Any(i => i.IbsCbs.SituacaoTributaria.IsIBSCBS))
                        NFeDataSet.SetCampo("vBCIBSCBS_W35=" + nota.IBSCBSTot.VBCIBSCBS.ToString("0.00").Replace(",", "."));
                    else NFeDataSet.SetCampo("vBCIBSCBS_W35=0.00");

                    // The remaining IBS/CBS totals are copied from the note's precomputed totals
                    // object (state IBS, municipal IBS, combined IBS and CBS), not summed from the
                    // items.
                    NFeDataSet.SetCampo("vDif_W38=" + nota.IBSCBSTot.GIBS.GIBSUF.VDif.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vDevTrib_W39=" + nota.IBSCBSTot.GIBS.GIBSUF.VDevTrib.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vIBSUF_W41=" + nota.IBSCBSTot.GIBS.GIBSUF.VIBSUF.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vDif_W43=" + nota.IBSCBSTot.GIBS.GIBSMun.VDif.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vDevTrib_W44=" + nota.IBSCBSTot.GIBS.GIBSMun.VDevTrib.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vIBSMun_W46=" + nota.IBSCBSTot.GIBS.GIBSMun.VIBSMun.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vIBS_W47=" + nota.IBSCBSTot.GIBS.VIBS.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPres_W48=" + nota.IBSCBSTot.GIBS.VCredPres.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPresCondSus_W49=" + nota.IBSCBSTot.GIBS.VCredPresCondSus.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vDif_W53=" + nota.IBSCBSTot.GCBS.VDif.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vDevTrib_W54=" + nota.IBSCBSTot.GCBS.VDevTrib.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCBS_W56=" + nota.IBSCBSTot.GCBS.VCBS.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPres_W56a=" + nota.IBSCBSTot.GCBS.VCredPres.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPresCondSus_W56b=" + nota.IBSCBSTot.GCBS.VCredPresCondSus.ToString("0.00").Replace(",", "."));
                }
            }

            #endregion

            // Under the same interstate final-consumer test, the destination ICMS total is written
            // again, this time as the sum of each item's ValorIcmsUfDestino, which is the value
            // each item reports in its NA group.
            if (nota.Cliente.Municipio.Estado.Sigla != nota.InscricaoEstadual.Endereco.Municipio.Estado.Sigla && nota.IsConsumidorFinal.HasValue && nota.IsConsumidorFinal.Value == 1 && nota.Cliente.IsNaoContribuinteInscricaoEstadual)
            {
                NFeDataSet.SetCampo("vFCPUFDest_W04c=0.00");
                NFeDataSet.SetCampo("vICMSUFDest_W04e=" + nota.Itens.Sum(i => i.ValorIcmsUfDestino).ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSUFRemet_W04g=0.00");
            }

            // Item numbers start at 1. The import declaration lookups use numeroDoItem - 1, so
            // declaration n belongs to item n in list order.
            int numeroDoItem = 0;
            foreach (NotaFiscalDeSaidaBO.Item item in itens)
            {
                // Each item group is opened with IncluirItem and closed with SalvarItem, and the
                // helpers in between write into the open item.
                NFeDataSet.IncluirItem();
                numeroDoItem++;
                AdicionaItem(nota, item, numeroDoItem);

                #region Informações do detalhe da exportação

                // The export detail file is read again for every item, so every item gets the same
                // detail values.
                AdicionaDetalhesDeExportacao();

                #endregion

                #region DECLARAÇÃO DE IMPORTAÇÃO (DI)

                if (declaracoesDeImportacao != null && declaracoesDeImportacao.Any())
                    AdicionaDeclaracoesDeImportacao(declaracoesDeImportacao, numeroDoItem - 1);

                #endregion

                AdicionaOrigemDaMercadoria(item, numeroDoItem);

                #region Tributos incidentes no produto ou serviço

                // Regime normal and Simples with exception use CST and Simples Nacional uses
                // CSOSN. Any other regime code writes no ICMS group for the item.
                if (nota.Empresa.CodigoRegimeTributario == RegimeTributarioVO.RegimeNormal.Codigo || nota.Empresa.CodigoRegimeTributario == RegimeTributarioVO.SimplesNacionalComExcecao.Codigo)
                    AdicionaIcmsRegimeNormal(nota, item, numeroDoItem);
                else if (nota.Empresa.CodigoRegimeTributario == RegimeTributarioVO.SimplesNacional.Codigo)
                    AdicionaIcmsSimplesNacional(item, numeroDoItem);

                #endregion

                // Interstate share, IPI, import tax, PIS, COFINS and IBS/CBS follow, and each
                // helper decides for itself whether it writes anything.
                AdicionaPartilhaParaIcmsInterestadual(nota, item);
                AdicionaIpi(item);

                #region Declaração de importação

                if (declaracoesDeImportacao != null && declaracoesDeImportacao.Any())
                    AdicionaImpostoSobreImportacao(declaracoesDeImportacao, numeroDoItem - 1);

                #endregion

                AdicionaPis(item, numeroDoItem);
                AdicionaPisSt(item);
                AdicionaCofins(item, numeroDoItem);
                AdicionaCofinsSt(item);
                AdicionaCstIcms();
                AdicionaIbsCbs(item);

                NFeDataSet.SalvarItem();
            }

            #region Volumes

            // Writes one VOL part per volume. Quantity and weights are optional, and weights print
            // with 3 decimals, so 12.5 becomes "12.500". The species is always written.
            foreach (NotaFiscalDeSaidaBO.Volume volume in nota.Volumes)
            {
                NFeDataSet.IncluirParte("VOL");
                if (volume.Quantidade.HasValue) NFeDataSet.SetCampo($"qVol_X27={volume.Quantidade.Value}");
                NFeDataSet.SetCampo("esp_X28=" + volume.Especie);
                if (volume.PesoLiquido.HasValue) NFeDataSet.SetCampo("pesoL_X31=" + volume.PesoLiquido.Value.ToString("0.000").Replace(",", "."));
                if (volume.PesoBruto.HasValue) NFeDataSet.SetCampo("pesoB_X32=" + volume.PesoBruto.Value.ToString("0.000").Replace(",", "."));
                NFeDataSet.SalvarParte("VOL");
            }

            #endregion

            #region Fatura (cobrança)

            // A single installment due on the emission date produces no billing group. Example:
            // one installment due the same day is skipped, while one due later, or two
            // installments, are written. The dates are compared without their time parts.
            if (nota.Duplicatas != null && nota.Duplicatas.Any())
            {
                bool possuiUmaUnicaParcela = nota.Duplicatas.Count == 1;
                bool vencimentoIgualADataDeEmissao = nota.Duplicatas.First().DataVencimento.Date == nota.DataDeEmissao.Date;
                if (!possuiUmaUnicaParcela || !vencimentoIgualADataDeEmissao)
                {
                    decimal desonerado = nota.Itens.Sum(i => i.ValorIcmsDesonerado);
                    // The invoice value is the installments' principal plus withholdings, minus
                    // the total desonerated ICMS. Example: 500 + 500 with 20 withheld in total and
                    // 30 desonerated gives 990. The same value goes to vOrig and vLiq, with a zero
                    // discount.
                    decimal valorLiquido = nota.Duplicatas.Sum(d => d.ValorPrincipal + d.ValorDasRetencoes) - desonerado;
                    NFeDataSet.SetCampo("nFat_Y03=" + nota.NumeroNotaFiscal);
                    NFeDataSet.SetCampo("vOrig_Y04=" + valorLiquido.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vDesc_Y05=0");
                    NFeDataSet.SetCampo("vLiq_Y06=" + valorLiquido.ToString("0.00").Replace(",", "."));
                    foreach (NotaFiscalDeSaidaBO.Duplicata duplicata in nota.Duplicatas)
                    {
                        NFeDataSet.IncluirCobranca();
                        // The installment number is converted to int and padded to 3 digits, so
                        // "1" becomes "001".
                        NFeDataSet.SetCampo("nDup_Y08=" + duplicata.NumeroParcela.ToInt().ToString("000"));
                        NFeDataSet.SetCampo($"dVenc_Y09={duplicata.DataVencimento:yyyy-MM-dd}");
                        // Each installment's value includes its withholdings but not the
                        // desoneration deduction, so the installments can add up to more than vLiq
                        // by the desonerated amount.
                        NFeDataSet.SetCampo("vDup_Y10=" + (duplicata.ValorPrincipal + duplicata.ValorDasRetencoes).ToString("0.00").Replace(",", "."));
                        NFeDataSet.SalvarCobranca();
                    }
                }
            }

            #endregion

            #region Pagamento

            // Returns, adjustments and notes with CFOP 5934 or 6934 items use indicator 90 with a
            // zero value. All others use 14, valued at the note's liquid value minus desonerated
            // ICMS. Example: a liquid value of 1000 with 30 desonerated gives vPag 970.
            bool notaFiscalEstaEmitidaComIndicadorEmPagamento = NotaFiscalEstaEmitidaComIndicadorEmPagamento(nota);
            int codigoIndicadorFormaPagamento = notaFiscalEstaEmitidaComIndicadorEmPagamento ? 14 : 90;
            decimal valorPago = notaFiscalEstaEmitidaComIndicadorEmPagamento ? nota.ValorLiquido - nota.Itens.Sum(i => i.ValorIcmsDesonerado) : decimal.Zero;

            NFeDataSet.IncluirParte("YA");
            NFeDataSet.SetCampo($"tPag_YA02={codigoIndicadorFormaPagamento}");
            NFeDataSet.SetCampo("vPag_YA03=" + valorPago.ToString("0.00").Replace(",", "."));
            NFeDataSet.SalvarParte("YA");

            #endregion

            #region Transportador / Volumes transportados

            // Freight modality is required. When it is the no-transport code, carrier, vehicle and
            // trailer data are skipped.
            if (!nota.ModalidadeFrete.HasValue) throw new Exception("Modalidade de transporte não informada!");
            NFeDataSet.SetCampo($"modFrete_X02={nota.ModalidadeFrete.Value}");

            if (nota.ModalidadeFrete != ModalidadeFreteVO.SemOcorrenciaDeTransporte.Codigo)
            {
                if (nota.Transportadora != null)
                {
                    NFeDataSet.SetCampo(nota.Transportadora.Juridica ? "CNPJ_X04=" + nota.Transportadora.Cnpj : "CPF_X05=" + nota.Transportadora.Cpf);
                    NFeDataSet.SetCampo("xNome_X06=" + nota.Transportadora.Nome);
                    if (!IsNullOrEmpty(nota.Transportadora.InscricaoEstadual)) NFeDataSet.SetCampo("IE_X07=" + nota.Transportadora.InscricaoEstadual.RemoveNonNumericChars());
                    // The carrier address is one string of street and number joined by a space,
                    // written only when both parts are present.
                    if (!IsNullOrEmpty(nota.Transportadora.Logradouro) && !IsNullOrEmpty(nota.Transportadora.Numero)) NFeDataSet.SetCampo($"xEnder_X08={nota.Transportadora.Logradouro} {nota.Transportadora.Numero}");

                    // The municipality is read only when its id is positive.
                    if (nota.Transportadora.IdMunicipio > 0)
                    {
                        NFeDataSet.SetCampo("xMun_X09=" + nota.Transportadora.Municipio.Nome);
                        NFeDataSet.SetCampo("UF_X10=" + nota.Transportadora.Municipio.Estado.Sigla);
                    }
                }

                // Plates lose their dashes, so "ABC-1234" becomes "ABC1234". The vehicle and
                // trailer UF values are optional.
                if (!IsNullOrEmpty(nota.PlacaDoVeiculo)) NFeDataSet.SetCampo("placa_X19=" + nota.PlacaDoVeiculo.Replace("-", Empty));
                if (!IsNullOrEmpty(nota.UnidadeDaFederacaoDoVeiculo?.Sigla)) NFeDataSet.SetCampo("UF_X20=" + nota.UnidadeDaFederacaoDoVeiculo?.Sigla);
                if (!IsNullOrEmpty(nota.PlacaDoReboque)) NFeDataSet.SetCampo("placa_X23=" + nota.PlacaDoReboque.Replace("-", Empty));
                if (!IsNullOrEmpty(nota.UnidadeDaFederacaoDoReboque?.Sigla)) NFeDataSet.SetCampo("UF_X24=" + nota.UnidadeDaFederacaoDoReboque?.Sigla);
            }

            #endregion

            #region Autorizações para o download do XML

            // The technical responsible fields are fixed values written on every note.
            NFeDataSet.SetCampo("CNPJ_ZD02=<CNPJ_SOFTWARE_HOUSE>");
            NFeDataSet.SetCampo("xContato_ZD04=Fulano de Tal");
            NFeDataSet.SetCampo("email_ZD05=contato@responsavel.example");
            NFeDataSet.SetCampo("fone_ZD06=00000000000");

            // idCSRT follows the same environment choice as InicializaComponente, but it is
            // written only when the id has a value.
            if (nota.InscricaoEstadual.IsAmbienteNFeHomologacao && nota.InscricaoEstadual.Endereco.Municipio.Estado.IdCsrtNFeHomologacao.HasValue)
                NFeDataSet.SetCampo("idCSRT_ZD08=" + nota.InscricaoEstadual.Endereco.Municipio.Estado.IdCsrtNFeHomologacao.ToString());
            else if (nota.InscricaoEstadual.IsAmbienteNFeProducao && nota.InscricaoEstadual.Endereco.Municipio.Estado.IdCsrtNFeProducao.HasValue)
                NFeDataSet.SetCampo("idCSRT_ZD08=" + nota.InscricaoEstadual.Endereco.Municipio.Estado.IdCsrtNFeProducao.ToString());

            #endregion

            #region Informações adicionais e complementares da NFe

            // Line breaks become spaces and the text is trimmed; the fiscal text also loses its
            // square brackets. Example: "[A]\r\nB" becomes "A  B", with two spaces.
            if (nota.InformacoesAdicionaisFisco != null) NFeDataSet.SetCampo("infAdFisco_Z02=" + nota.InformacoesAdicionaisFisco.Replace("\n", " ").Replace("\r", " ").Replace("[", "").Replace("]", "").Trim());
            if (nota.InformacoesComplementares != null) NFeDataSet.SetCampo("infCpl_Z03=" + nota.InformacoesComplementares.Replace("\n", " ").Replace("\r", " ").Trim());

            #endregion

            #region Exportação

            // The export place is written only for a foreign client on an outgoing note. It uses
            // the emitter's state and the municipality name cut to 60 characters.
            if (nota.Cliente.IsEstrangeiro && nota.TipoDeNotaFiscal == TipoDeNotaFiscalVO.Saida.Id)
            {
                NFeDataSet.SetCampo("UFSaidaPais_ZA02=" + nota.InscricaoEstadual.Endereco.Municipio.Estado.Sigla);
                NFeDataSet.SetCampo("xLocExporta_ZA03=" + nota.InscricaoEstadual.Endereco.Municipio.Nome.Truncate(60));
            }

            #endregion

            #region Informações de Produtor

            // The agricultural data produce either one ZF part per pesticide prescription or a
            // single transit guide, never both; pesticides are tested first.
            if (nota.DadosAgropecuarios != null)
            {
                if (nota.DadosAgropecuarios.IsDefensivos)
                {
                    foreach (NotaFiscalDeSaidaBO.DadosAgropecuariosNFeBO.DefensivoBO defensivoNFeBO in nota.DadosAgropecuarios.Defensivos)
                    {
                        NFeDataSet.IncluirParte("ZF");
                        NFeDataSet.SetCampo("nReceituario_ZF03=" + defensivoNFeBO.NumeroDoReceituario);
                        NFeDataSet.SetCampo("CPFRespTec_ZF03a=" + defensivoNFeBO.CpfDoResponsavel.DesformataCnpjCpf());
                        NFeDataSet.SalvarParte("ZF");
                    }
                }
                else if (nota.DadosAgropecuarios.IsGuiaDeTransito)
                {
                    // The guide type is mapped through TipoDeGuiaDeTransitoVO to its code, and the
                    // series is optional.
                    NFeDataSet.SetCampo($"tpGuia_ZF05={TipoDeGuiaDeTransitoVO.Tipo(nota.DadosAgropecuarios.GuiaDeTransito.Tipo).Codigo}");
                    NFeDataSet.SetCampo("UFGuia_ZF06=" + nota.DadosAgropecuarios.GuiaDeTransito.UFDeEmissao);
                    if (!IsNullOrWhiteSpace(nota.DadosAgropecuarios.GuiaDeTransito.Serie)) NFeDataSet.SetCampo("serieGuia_ZF07=" + nota.DadosAgropecuarios.GuiaDeTransito.Serie);
                    NFeDataSet.SetCampo("nGuia_ZF08=" + nota.DadosAgropecuarios.GuiaDeTransito.Numero);
                }
            }

            #endregion

            // Closes the note that Incluir opened.
            NFeDataSet.Salvar();
        }

        /// <summary>
        /// Returns the batch text held by the dataset; call it after CarregaNota has reached
        /// Salvar.
        /// </summary>
        public string GeraXml() => NFeDataSet.LoteNFe;

        /// <summary>
        /// Sends the signed XML synchronously with batch number "1" and parses the reply text into
        /// TRetEnviNFe.
        /// </summary>
        public TRetEnviNFe TransmiteNFe(string arquivoXmlAssinado)
        {
            string retorno = NFe.EnviarNFSincrono("1", arquivoXmlAssinado, false);
            return RetEnviNFeDeserializer.Deserialize(retorno);
        }

        /// <summary>
        /// Loads the stored XML for an access key from the recipient folder, where the file is
        /// named as the key plus "-nfe.xml". XmlDocument.Load throws when the file is missing. The
        /// result is the document's InnerXml.
        /// </summary>
        public string ConsultaXml(string chaveDeAcesso)
        {
            string caminhoArquivo = $@"{NFe.DiretorioXmlDestinatario}\{chaveDeAcesso}-nfe.xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(caminhoArquivo);
            return doc.InnerXml;
        }

        /// <summary>
        /// Renders a preview DANFE into a timestamp-named PDF in the temp folder, reads it into
        /// memory and deletes it. A logo, when given, is written to a temp PNG and assigned to
        /// NFe.LogotipoEmitente for the render, then deleted. If rendering throws, both temp files
        /// stay behind.
        /// </summary>
        public byte[] GeraDanfePreview(string arquivoXml, byte[] logotipo)
        {
            string nomeArquivo = getFileNameFromCurrentDateTime() + ".pdf";
            string caminhoArquivo = Path.Combine(Path.GetTempPath(), nomeArquivo);
            NFe.LogotipoEmitente = salvaLogotipo(logotipo);

            NFe.ExportarPreverDanfe(arquivoXml, null, caminhoArquivo);

            byte[] pdf = File.ReadAllBytes(caminhoArquivo);
            File.Delete(caminhoArquivo);
            if (NFe.LogotipoEmitente != null) File.Delete(NFe.LogotipoEmitente);
            return pdf;
        }

        /// <summary>
        /// Same temp-file round trip as GeraDanfePreview, but it goes through ExportarDanfe to
        /// produce the final DANFE.
        /// </summary>
        public byte[] GeraDanfe(string arquivoXml, byte[] logotipo)
        {
            string nomeArquivo = getFileNameFromCurrentDateTime() + ".pdf";
            string caminhoArquivo = Path.Combine(Path.GetTempPath(), nomeArquivo);
            NFe.LogotipoEmitente = salvaLogotipo(logotipo);

            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoArquivo);

            byte[] pdf = File.ReadAllBytes(caminhoArquivo);
            File.Delete(caminhoArquivo);
            if (NFe.LogotipoEmitente != null) File.Delete(NFe.LogotipoEmitente);
            return pdf;
        }

        /// <summary>
        /// The comparison with "Normal" is exact and case-sensitive, so null or "normal" also count
        /// as contingency.
        /// </summary>
        private NFeX.ModoOperacaoNFe selecionaModoOperacao(string modoNFe, string siglaDoEstadoEmissor)
        {
            if (modoNFe == "Normal") return NFeX.ModoOperacaoNFe.moNormal;
            // Any mode other than "Normal" is contingency: SVC-AN for states in estadosSvcNacional
            // and SVC-RS for the rest.
            return estadosSvcNacional.Contains(siglaDoEstadoEmissor) ? NFeX.ModoOperacaoNFe.moSVCAN : NFeX.ModoOperacaoNFe.moSVCRS;
        }

        /// <summary>
        /// Maps the mode to tpEmis: normal gives 1, SVC-AN gives 6, and any other mode gives 7.
        /// selecionaModoOperacao can return only these three modes, so the other mode is SVC-RS.
        /// </summary>
        private int selecionaTipoDeEmissao(NFeX.ModoOperacaoNFe modoDeOperacao)
        {
            switch (modoDeOperacao)
            {
                case NFeX.ModoOperacaoNFe.moNormal: return 1;
                case NFeX.ModoOperacaoNFe.moSVCAN: return 6;
                default: return 7;
            }
        }

        /// <summary>
        /// A 17-digit timestamp of year, month, day, hour, minute, second and milliseconds, used as
        /// the temp PDF name.
        /// </summary>
        private string getFileNameFromCurrentDateTime() => DateTime.Now.ToString("yyyyMMddHHmmssfff");

        /// <summary>
        /// Returns null when there is no logo, which clears NFe.LogotipoEmitente. Otherwise it
        /// decodes the bytes with Image.FromStream, which throws on data that is not an image, and
        /// saves a PNG with a random name in the temp folder. The caller deletes the file.
        /// </summary>
        private string salvaLogotipo(byte[] logotipo)
        {
            if (logotipo == null) return null;
            using MemoryStream memoryStream = new MemoryStream(logotipo);
            using Image drawingImage = Image.FromStream(memoryStream);
            string pathToSave = Path.GetTempPath();
            // GetRandomFileName returns an 8.3 name such as "k3d9x0qa.m2p"; RemoveRight(4) is
            // applied to it before ".png" is appended.
            string newFileName = $"{Path.GetRandomFileName().RemoveRight(4)}.png";
            string newFullFilePath = pathToSave.Right(2) == "\\" ? pathToSave + newFileName : $"{pathToSave}\\{newFileName}";
            drawingImage.Save(newFullFilePath, System.Drawing.Imaging.ImageFormat.Png);
            return newFullFilePath;
        }

        /// <summary>
        /// States whose contingency mode is SVC-AN in selecionaModoOperacao; every other state gets
        /// SVC-RS. The lookup is exact, so the state code must be in upper case.
        /// </summary>
        private static readonly List<string> estadosSvcNacional = new List<string> { "AC", "AL", "AP", "MG", "PB", "RJ", "RS", "RR", "RO", "SC", "SE", "SP", "TO", "DF" };

        /// <summary>
        /// A foreign client gives "3". Otherwise the first two digits of the IBGE municipality
        /// codes, which identify the state, decide: equal gives "1" and different gives "2".
        /// Example: "3550308" and "3509502" share "35" and give "1".
        /// </summary>
        private string ValidaDestinoDaNFe(NotaFiscalDeSaidaBO nota)
        {
            if (nota.Cliente.IsEstrangeiro) return "3";
            if (nota.Cliente.Municipio.CodigoIBGE.Left(2) == nota.InscricaoEstadual.Endereco.Municipio.CodigoIBGE.Left(2)) return "1";
            return "2";
        }

        /// <summary>
        /// Adds one autXML part for the accountant when a document is given. A 14-character value
        /// is taken as a CNPJ and anything else as a CPF, so the value must be unmasked. Example:
        /// "12345678000190" is taken as a CNPJ, and an 11-digit value as a CPF.
        /// </summary>
        private void AdicionaXmlDosContadores(string cnpjCpf)
        {
            if (cnpjCpf == null) return;

            NFeDataSet.IncluirParte("autXML");
            NFeDataSet.SetCampo(cnpjCpf.Length == 14 ? "CNPJ_GA02=" + cnpjCpf : "CPF_GA03=" + cnpjCpf);
            NFeDataSet.SalvarParte("autXML");
        }

        /// <summary>
        /// Adds one NREF part per referenced note, carrying only its access key; a null or empty
        /// list adds nothing.
        /// </summary>
        private void AdicionaNotasReferenciadas(NotaFiscalDeSaidaBO nota)
        {
            if (nota.NotasReferenciadas == null || !nota.NotasReferenciadas.Any()) return;

            foreach (NotaFiscalDeSaidaBO.NotaReferenciada notaReferenciada in nota.NotasReferenciadas)
            {
                NFeDataSet.IncluirParte("NREF");
                NFeDataSet.SetCampo("refNFe_BA02=" + notaReferenciada.ChaveDeAcesso);
                NFeDataSet.SalvarParte("NREF");
            }
        }

        /// <summary>
        /// Reads NFProdutorReferenciada.txt as key=value lines and keeps only the value after the
        /// first '='. Keys are ignored, so a value's position decides its meaning. Every 7
        /// consecutive lines form one producer note: state code, AAMM, CPF, IE, model, series and
        /// number. Example: 14 lines give 2 notes, while 10 lines give 1 and drop the last 3. A
        /// line without '=' throws IndexOutOfRangeException, and a value containing '=' is cut
        /// there.
        /// </summary>
        private void AdicionaProdutosRuraisReferenciados()
        {
            if (!Directory.Exists(CaminhoBaseArquivosNFe)) return;
            if (!File.Exists($@"{CaminhoBaseArquivosNFe}\NFProdutorReferenciada.txt")) return;

            string[] linhas = File.ReadAllLines($@"{CaminhoBaseArquivosNFe}\NFProdutorReferenciada.txt");
            char[] delimitador = { '=' };
            List<string> valores = new List<string>();
            List<List<string>> notasDoProdutor = new List<List<string>>();
            int quantidadeDeCampos = 0;
            foreach (string linha in linhas)
            {
                string[] campoEValor = linha.Split(delimitador);
                valores.Add(campoEValor[1]);
                quantidadeDeCampos++;
                if (quantidadeDeCampos == 7)
                {
                    quantidadeDeCampos = 0;
                    notasDoProdutor.Add(valores.ToList());
                    valores = new List<string>();
                }
            }

            foreach (List<string> notaDoProdutor in notasDoProdutor)
            {
                NFeDataSet.IncluirParte("NREF");
                // The seven values are echoed to the debug output before they are written.
                Debug.WriteLine(notaDoProdutor[0]);
                Debug.WriteLine(notaDoProdutor[1]);
                Debug.WriteLine(notaDoProdutor[2]);
                Debug.WriteLine(notaDoProdutor[3]);
                Debug.WriteLine(notaDoProdutor[4]);
                Debug.WriteLine(notaDoProdutor[5]);
                Debug.WriteLine(notaDoProdutor[6]);
                NFeDataSet.SetCampo("cUF_BA11=" + notaDoProdutor[0]);
                NFeDataSet.SetCampo("AAMM_BA12=" + notaDoProdutor[1]);
                NFeDataSet.SetCampo("CPF_BA14=" + notaDoProdutor[2]);
                NFeDataSet.SetCampo("IE_BA15=" + notaDoProdutor[3]);
                NFeDataSet.SetCampo("mod_BA16=" + notaDoProdutor[4]);
                NFeDataSet.SetCampo("serie_BA17=" + notaDoProdutor[5]);
                NFeDataSet.SetCampo("nNF_BA18=" + notaDoProdutor[6]);
                NFeDataSet.SalvarParte("NREF");
            }
        }

        /// <summary>
        /// Reads DetExport.txt as key=value lines into a dictionary. A repeated key makes Add
        /// throw, and a missing nRE, chNFe or qExport throws KeyNotFoundException. nDraw is
        /// optional and is skipped when blank. ExportInd is opened and saved inside DetExport, so
        /// the order of the closing calls matters.
        /// </summary>
        private void AdicionaDetalhesDeExportacao()
        {
            if (!Directory.Exists(CaminhoBaseArquivosNFe)) return;
            if (!File.Exists($@"{CaminhoBaseArquivosNFe}\DetExport.txt")) return;

            string[] linhas = File.ReadAllLines($@"{CaminhoBaseArquivosNFe}\DetExport.txt");
            char[] delimitador = { '=' };
            Dictionary<string, string> detExport = new Dictionary<string, string>();
            foreach (string linha in linhas)
            {
                string[] campoEValor = linha.Split(delimitador);
                detExport.Add(campoEValor[0], campoEValor[1]);
            }

            NFeDataSet.IncluirParte("DetExport");

            if (detExport.ContainsKey("nDraw"))
            {
                string nDraw = detExport["nDraw"];
                if (!IsNullOrWhiteSpace(nDraw)) NFeDataSet.SetCampo("nDraw_I51=" + nDraw);
            }
            NFeDataSet.IncluirParte("ExportInd");
            NFeDataSet.SetCampo("nRE_I53=" + detExport["nRE"]);
            NFeDataSet.SetCampo("chNFe_I54=" + detExport["chNFe"]);
            NFeDataSet.SetCampo("qExport_I55=" + detExport["qExport"]);
            NFeDataSet.SalvarParte("ExportInd");
            NFeDataSet.SalvarParte("DetExport");
        }

        /// <summary>
        /// Returns null when the folder or file is missing, so callers skip the import groups.
        /// Otherwise it hands all lines to DeclaracaoDeImportacaoDeserializer for parsing.
        /// </summary>
        private List<DeclaracaoDeImportacao> DesserializaDeclaracoes(NotaFiscalDeSaidaBO nota)
        {
            if (!Directory.Exists(CaminhoBaseArquivosNFe)) return null;
            if (!File.Exists($@"{CaminhoBaseArquivosNFe}\DeclaracaoDeImportacao.txt")) return null;

            string[] linhas = File.ReadAllLines($@"{CaminhoBaseArquivosNFe}\DeclaracaoDeImportacao.txt");
            DeclaracaoDeImportacaoDeserializer deserializer = new DeclaracaoDeImportacaoDeserializer();
            return deserializer.DesserializaDeclaracoes(linhas);
        }

        /// <summary>
        /// Writes the product group of the open item. The stock item, NCM and output CFOP are
        /// mandatory, and a missing one throws with the item number and description. A missing GTIN
        /// becomes "SEM GTIN" for both the commercial and the taxable code.
        /// </summary>
        private void AdicionaItem(NotaFiscalDeSaidaBO nota, NotaFiscalDeSaidaBO.Item item, int numeroDoItem)
        {
            NFeDataSet.SetCampo($"nItem_H02={numeroDoItem}");

            #region Produtos e serviços

            if (item.ItemDeEstoque == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código!");
            // The product code is the stock item's Id.
            NFeDataSet.SetCampo($"cProd_I02={item.ItemDeEstoque.Id}");
            string gtin = IsNullOrEmpty(item.ItemDeEstoque.GTIN) ? "SEM GTIN" : item.ItemDeEstoque.GTIN;
            NFeDataSet.SetCampo("cEAN_I03=" + gtin);
            // Line breaks in the description become spaces; the text is then trimmed and cut to
            // 120 characters.
            NFeDataSet.SetCampo("xProd_I04=" + item.Especificacoes.Replace("\n", " ").Replace("\r", " ").Trim().Truncate(120));
            if (!IsNullOrWhiteSpace(item.InformacoesAdicionais)) NFeDataSet.SetCampo("infAdProd_V01=" + item.InformacoesAdicionais.Replace("\n", " ").Replace("\r", " ").Trim());
            if (IsNullOrEmpty(item.ItemDeEstoque.CodigoNcm)) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código NCM!");
            NFeDataSet.SetCampo("NCM_I05=" + item.ItemDeEstoque.CodigoNcm);
            if (!IsNullOrEmpty(item.ItemDeEstoque.Cest)) NFeDataSet.SetCampo("CEST_I05c=" + item.ItemDeEstoque.Cest);
            if (item.CodigoBeneficioFiscalUF != null) NFeDataSet.SetCampo("cBenef_I05f=" + item.CodigoBeneficioFiscalUF);
            if (!item.CfopSaida.HasValue) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem CFOP de saída!");
            NFeDataSet.SetCampo($"CFOP_I08={item.CfopSaida}");
            NFeDataSet.SetCampo("uCom_I09=" + item.UnidadeDeMedida.Abreviatura);
            // Quantities print with up to 4 decimals and no trailing zeros, so 2.50000 gives
            // "2.5". Unit values keep at least 2 and up to 10 decimals, so 3.5 gives "3.50" and
            // 1.123456789 stays "1.123456789".
            NFeDataSet.SetCampo("qCom_I10=" + item.Quantidade.ToString("0.####").Replace(",", "."));
            NFeDataSet.SetCampo("vUnCom_I10a=" + item.ValorUnitario.ToString("0.00########").Replace(",", "."));
            NFeDataSet.SetCampo("vProd_I11=" + item.ValorTotal.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("cEANTrib_I12=" + gtin);
            NFeDataSet.SetCampo("uTrib_I13=" + item.ItemDeEstoque.UnidadeDeMedidaTributavel.Abreviatura);
            NFeDataSet.SetCampo("qTrib_I14=" + item.QuantidadeTributavel.ToString("0.####").Replace(",", "."));
            NFeDataSet.SetCampo("vUnTrib_I14a=" + item.ValorUnitarioDeTributacao.ToString("0.00########").Replace(",", "."));
            NFeDataSet.SetCampo("indTot_I17b=1");

            // Freight, insurance, discount and other costs are written per item only when
            // positive, while the note totals sum them over every item.
            if (item.ValorFrete > decimal.Zero) NFeDataSet.SetCampo("vFrete_I15=" + item.ValorFrete.ToString("0.00").Replace(",", "."));
            if (item.ValorSeguro > decimal.Zero) NFeDataSet.SetCampo("vSeg_I16=" + item.ValorSeguro.ToString("0.00").Replace(",", "."));
            if (item.ValorDesconto > decimal.Zero) NFeDataSet.SetCampo("vDesc_I17=" + item.ValorDesconto.ToString("0.00").Replace(",", "."));
            if (item.ValorOutrasDespesas > decimal.Zero) NFeDataSet.SetCampo("vOutro_I17a=" + item.ValorOutrasDespesas.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vTotTrib_M02=" + item.ValorDosTributos.ToString("0.00").Replace(",", "."));

            #region Informações específicas de produtos e serviços para venda automotiva

            //Quadro LA - Grupo de Combustíveis c/ ID = “LA01”
            if (!IsNullOrWhiteSpace(item.ItemDeEstoque.InfoCombustivel?.CodigoAnp))
            {
                // The fuel group is written only when the stock item has an ANP code. The import
                // indicator is "0" for origin "0" and "1" for any other origin. For a return, the
                // consumption UF is the emitter's and the state code is the client's; otherwise it
                // is the reverse, padded to two digits so state Id 5 becomes "05". The LA18 origin
                // part, with a fixed 100% share, is written only when the note is not a return.
                string origemMercadoria = item.ItemDeEstoque.OrigemMercadoria == "0" ? "0" : "1";
                string ufCons = nota.IsDevolucao ? nota.InscricaoEstadual.Endereco.Municipio.Estado.Sigla : nota.Cliente.Municipio.Estado.Sigla;
                string codigoEstadoCons = !nota.IsDevolucao ? nota.InscricaoEstadual.Endereco.Municipio.Estado.Id.ToString("00") : nota.Cliente.Municipio.Estado.Id.ToString("00");
                NFeDataSet.SetCampo("cProdANP_LA02=" + item.ItemDeEstoque.InfoCombustivel.CodigoAnp);
                NFeDataSet.SetCampo("descANP_LA03=" + item.ItemDeEstoque.InfoCombustivel.NomeAnp);
                NFeDataSet.SetCampo("UFCons_LA06=" + ufCons);
                if (!nota.IsDevolucao)
                {
                    NFeDataSet.IncluirParte("LA18");
                    NFeDataSet.SetCampo("indImport_LA19=" + origemMercadoria);
                    NFeDataSet.SetCampo("cUFOrig_LA20=" + codigoEstadoCons);
                    NFeDataSet.SetCampo("pOrig_LA21=100.00");
                    NFeDataSet.SalvarParte("LA18");
                }
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Writes the DI at index i for the current item, with one nested ADI part per addition.
        /// Null fields are left out, and the string values are written as stored. An index beyond
        /// the list throws ArgumentOutOfRangeException.
        /// </summary>
        private void AdicionaDeclaracoesDeImportacao(List<DeclaracaoDeImportacao> declaracoesDeImportacao, int i)
        {
            DeclaracaoDeImportacao declaracaoDeImportacao = declaracoesDeImportacao[i];

            NFeDataSet.IncluirParte("DI");
            if (declaracaoDeImportacao.nDI != null) NFeDataSet.SetCampo("nDI_I19=" + declaracaoDeImportacao.nDI);
            if (declaracaoDeImportacao.dDI != null) NFeDataSet.SetCampo("dDI_I20=" + declaracaoDeImportacao.dDI);
            if (declaracaoDeImportacao.xLocDesemb != null) NFeDataSet.SetCampo("xLocDesemb_I21=" + declaracaoDeImportacao.xLocDesemb);
            if (declaracaoDeImportacao.UFDesemb != null) NFeDataSet.SetCampo("UFDesemb_I22=" + declaracaoDeImportacao.UFDesemb);
            if (declaracaoDeImportacao.dDesemb != null) NFeDataSet.SetCampo("dDesemb_I23=" + declaracaoDeImportacao.dDesemb);
            if (declaracaoDeImportacao.tpViaTransp != null) NFeDataSet.SetCampo("tpViaTransp_I23a=" + declaracaoDeImportacao.tpViaTransp);
            if (declaracaoDeImportacao.vAFRMM != null) NFeDataSet.SetCampo("vAFRMM_I23b=" + declaracaoDeImportacao.vAFRMM);
            if (declaracaoDeImportacao.tpIntermedio != null) NFeDataSet.SetCampo("tpIntermedio_I23c=" + declaracaoDeImportacao.tpIntermedio);
            if (declaracaoDeImportacao.CNPJ != null) NFeDataSet.SetCampo("CNPJ_I23d=" + declaracaoDeImportacao.CNPJ);
            if (declaracaoDeImportacao.UFTerceiro != null) NFeDataSet.SetCampo("UFTerceiro_I23e=" + declaracaoDeImportacao.UFTerceiro);
            if (declaracaoDeImportacao.cExportador != null) NFeDataSet.SetCampo("cExportador_I24=" + declaracaoDeImportacao.cExportador);

            foreach (adi item in declaracaoDeImportacao.Adicoes)
            {
                NFeDataSet.IncluirParte("ADI");
                if (item.nAdicao != null) NFeDataSet.SetCampo("nAdicao_I26=" + item.nAdicao);
                if (item.nSeqAdic != null) NFeDataSet.SetCampo("nSeqAdic_I27=" + item.nSeqAdic);
                if (item.cFabricante != null) NFeDataSet.SetCampo("cFabricante_I28=" + item.cFabricante);
                if (item.vDescDI != null) NFeDataSet.SetCampo("vDescDI_I29=" + item.vDescDI);
                if (item.nDraw != null) NFeDataSet.SetCampo("nDraw_I29a=" + item.nDraw);
                NFeDataSet.SalvarParte("ADI");
            }

            NFeDataSet.SalvarParte("DI");
        }

        /// <summary>
        /// The origin is mandatory, and a missing stock item also reaches this exception through
        /// the null-conditional.
        /// </summary>
        private void AdicionaOrigemDaMercadoria(NotaFiscalDeSaidaBO.Item item, int numeroDoItem)
        {
            if (item.ItemDeEstoque?.OrigemMercadoria == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem origem da mercadoria!");
            NFeDataSet.SetCampo("orig_N11=" + item.ItemDeEstoque.OrigemMercadoria);
        }

        /// <summary>
        /// Writes the ICMS group for CST-based regimes by switching on the item's CST. A null CST
        /// throws only under regime normal; under Simples with exception it is written empty and no
        /// case matches. Mandatory modalities throw with the item number. A CST not listed here
        /// writes only CST_N12.
        /// </summary>
        private void AdicionaIcmsRegimeNormal(NotaFiscalDeSaidaBO nota, NotaFiscalDeSaidaBO.Item item, int numeroDoItem)
        {
            if (item.CstIcms == null && nota.Empresa.CodigoRegimeTributario == RegimeTributarioVO.RegimeNormal.Codigo) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código de situação tributária do ICMS!");
            NFeDataSet.SetCampo("CST_N12=" + item.CstIcms);
            decimal diferencaDaBase;
            decimal percentualDeReducao;
            switch (item.CstIcms)
            {
                case "00":
                    // CST 00 writes modality, base, rate and due ICMS.
                    if (item.ModalidadeBcIcms == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    break;
                case "02":
                    // CST 02 monophasic: the value is the taxable quantity times the ad rem rate,
                    // rounded to 2 places, and the rate prints with 4 decimals. Example: 250 units
                    // at 0.9456 give 236.40.
                    decimal aliquotaAdRem = item.ItemDeEstoque?.InfoCombustivel?.AliquotaIcmsAdRem ?? decimal.Zero;
                    decimal valorIcmsMonofasico = decimal.Round(item.QuantidadeTributavel * aliquotaAdRem, 2);
                    NFeDataSet.SetCampo("qBCMono_N37a=" + item.QuantidadeTributavel.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("adRemICMS_N38=" + aliquotaAdRem.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSMono_N39=" + valorIcmsMonofasico.ToString("0.00").Replace(",", "."));
                    break;
                // CST 10 writes its own ICMS as in 00 plus the mandatory ST fields. The MVA
                // percentage is computed only when the ST modality is the value-added margin code.
                case "10":
                    if (item.ModalidadeBcIcms == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                    }
                    break;
                // CST 20 adds the reduction percentage, and writes desoneration only when its
                // value is non-zero.
                case "20":
                    if (item.ModalidadeBcIcms == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    if (item.ValorIcmsDesonerado != decimal.Zero)
                    {
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                    }
                    break;
                // CST 30 writes only ST fields, with no modality check. Desoneration is written
                // when the reason is non-null, whatever the value.
                case "30":
                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                    }
                    if (item.MotivoDesoneracaoIcms != null)
                    {
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                    }
                    break;
                // CST 40 writes desoneration only when its value is non-zero, and no base or rate.
                case "40":
                    if (item.ValorIcmsDesonerado != decimal.Zero)
                    {
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                    }
                    break;
                // CST 51 deferral: the modality is optional. The reduction prints with 2 to 4
                // decimals, so 10 gives "10.00" and 33.3333 stays "33.3333". The operation,
                // deferred and due ICMS values come from the item.
                case "51":
                    if (item.ModalidadeBcIcms != null) NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBcIcms.ToString("0.00##").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSOp_N16a=" + item.ValorIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pDif_N16b=" + item.PercDiferimentoIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSDif_N16c=" + item.ValorIcmsDiferido.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    break;
                // CST 60 writes the stored ST base and rate, zero substitute and retained ICMS,
                // and the effective base, rate and value.
                case "60":
                    diferencaDaBase = item.ValorTotal - item.ValorBcIcms;
                    // The effective reduction is the share of the total above the base, rounded to
                    // 2 places. Example: total 1000.00 and base 800.00 give 200/1000*100 = 20.00. A
                    // zero total gives 0.
                    percentualDeReducao = item.ValorTotal == decimal.Zero ? decimal.Zero : decimal.Round(diferencaDaBase / item.ValorTotal * 100, 2);
                    NFeDataSet.SetCampo("vBCSTRet_N26=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pST_N26a=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSSubstituto_N26b=0.00");
                    NFeDataSet.SetCampo("pRedBCEfet_N34=" + percentualDeReducao.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSSTRet_N27=0.00");
                    NFeDataSet.SetCampo("vBCEfet_N35=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSEfet_N36=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSEfet_N37=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    break;
                // CST 61 retained monophasic uses the same arithmetic as CST 02, written to the
                // retained fields.
                case "61":
                    decimal aliquotaAdRemRetido = item.ItemDeEstoque?.InfoCombustivel?.AliquotaIcmsAdRem ?? decimal.Zero;
                    decimal valorIcmsMonofasicoRetido = decimal.Round(item.QuantidadeTributavel * aliquotaAdRemRetido, 2);
                    NFeDataSet.SetCampo("qBCMonoRet_N43a=" + item.QuantidadeTributavel.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("adRemICMSRet_N44=" + aliquotaAdRemRetido.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSMonoRet_N45=" + valorIcmsMonofasicoRetido.ToString("0.00").Replace(",", "."));
                    break;
                // CST 70 computes the reduction from total and base instead of reading it from the
                // item. The ST modality is mandatory, and desoneration is written when the reason
                // is not blank.
                case "70":
                    diferencaDaBase = item.ValorTotal - item.ValorBcIcms;
                    // The reduction is the share of the total above the base, rounded to 2 places.
                    // Example: total 1000.00 and base 700.00 give 30.00.
                    percentualDeReducao = item.ValorTotal == decimal.Zero ? decimal.Zero : decimal.Round(diferencaDaBase / item.ValorTotal * 100, 2);
                    if (item.ModalidadeBcIcms != null) NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + percentualDeReducao.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                    }
                    if (!IsNullOrWhiteSpace(item.MotivoDesoneracaoIcms))
                    {
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                    }
                    break;
                // CST 90 requires its own ICMS modality. Its ST fields appear only when the item's
                // ST value is positive, with no modality check.
                case "90":
                    if (item.ModalidadeBcIcms == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    if (item.ValorIcmsSt > decimal.Zero)
                    {
                        NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                        NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                        if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                        {
                            decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                            NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the CSOSN group for Simples Nacional. 101 writes a zero credit, 201 zero ST
        /// fields and 500 zero retained fields. 102, 103, 300, 400, 202 and 203 write only the
        /// code. 900 writes the item's own values and requires the ST modality. Any other CSOSN is
        /// written alone.
        /// </summary>
        private void AdicionaIcmsSimplesNacional(NotaFiscalDeSaidaBO.Item item, int numeroDoItem)
        {
            NFeDataSet.SetCampo("CSOSN_N12a=" + item.Csosn);
            switch (item.Csosn)
            {
                case "101":
                    NFeDataSet.SetCampo("pCredSN_N29=0");
                    NFeDataSet.SetCampo("vCredICMSSN_N30=0");
                    break;
                case "102":
                case "103":
                case "300":
                case "400":
                    break;
                case "201":
                    NFeDataSet.SetCampo("modBCST_N18=0");
                    NFeDataSet.SetCampo("pMVAST_N19=0");
                    NFeDataSet.SetCampo("pRedBCST_N20=0");
                    NFeDataSet.SetCampo("vBCST_N21=0");
                    NFeDataSet.SetCampo("pICMSST_N22=0");
                    NFeDataSet.SetCampo("vICMSST_N23=0");
                    break;
                case "202":
                case "203":
                    break;
                case "500":
                    NFeDataSet.SetCampo("vBCSTRet_N26=0.00");
                    NFeDataSet.SetCampo("pST_N26a=0.00");
                    NFeDataSet.SetCampo("vICMSSubstituto_N26b=0.00");
                    NFeDataSet.SetCampo("vICMSSTRet_N27=0.00");
                    break;
                case "900":
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                    }
                    break;
            }
        }

        /// <summary>
        /// IPI is written only when both the CST and the enquadramento code are non-blank. The base
        /// is the item's total value, and the rate prints with 4 decimals.
        /// </summary>
        private void AdicionaIpi(NotaFiscalDeSaidaBO.Item item)
        {
            if (IsNullOrWhiteSpace(item.CstIpi) || IsNullOrWhiteSpace(item.CEnqIpi)) return;

            NFeDataSet.SetCampo("cEnq_O06=" + item.CEnqIpi);
            NFeDataSet.SetCampo("CST_O09=" + item.CstIpi);
            NFeDataSet.SetCampo("vBC_O10=" + item.ValorTotal.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("pIPI_O13=" + item.AliquotaIpi.ToString("0.0000").Replace(",", "."));
            NFeDataSet.SetCampo("vIPI_O14=" + item.ValorIpi.ToString("0.00").Replace(",", "."));
        }

        /// <summary>
        /// Writes the import tax of the DI at index i; each value is an optional string and is
        /// written as stored.
        /// </summary>
        private void AdicionaImpostoSobreImportacao(List<DeclaracaoDeImportacao> declaracoesDeImportacao, int i)
        {
            DeclaracaoDeImportacao declaracaoDeImportacao = declaracoesDeImportacao[i];

            if (declaracaoDeImportacao.Imposto.vBC != null) NFeDataSet.SetCampo("vBC_P02=" + declaracaoDeImportacao.Imposto.vBC);
            if (declaracaoDeImportacao.Imposto.vDespAdu != null) NFeDataSet.SetCampo("vDespAdu_P03=" + declaracaoDeImportacao.Imposto.vDespAdu);
            if (declaracaoDeImportacao.Imposto.vII != null) NFeDataSet.SetCampo("vII_P04=" + declaracaoDeImportacao.Imposto.vII);
            if (declaracaoDeImportacao.Imposto.vIOF != null) NFeDataSet.SetCampo("vIOF_P05=" + declaracaoDeImportacao.Imposto.vIOF);
        }

        /// <summary>
        /// Writes PIS according to its CST, and a null CST throws. 01, 02 and any unlisted CST
        /// write base, rate and value; 03 writes quantity and per-unit rate; 04 to 09 write only
        /// the CST.
        /// </summary>
        private void AdicionaPis(NotaFiscalDeSaidaBO.Item item, int numeroDoItem)
        {
            if (item.CstPis == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código de situação tributária do PIS!");
            switch (item.CstPis)
            {
                case "01":
                case "02":
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    NFeDataSet.SetCampo("vBC_Q07=" + item.ValorBcPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pPIS_Q08=" + item.AliquotaPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                    break;
                case "03":
                    // The per-unit PIS rate is rounded to 4 places and printed with up to 4. Example:
                    // 10.00 over 3 units is printed "3.3333". Zero quantity gives 0.
                    decimal vAliqProdPis = item.Quantidade == decimal.Zero ? decimal.Zero : decimal.Round(item.ValorPis / item.Quantidade, 4);
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    NFeDataSet.SetCampo("qBCProd_Q10=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vAliqProd_Q11=" + vAliqProdPis.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                    break;
                case "04":
                case "05":
                case "06":
                case "07":
                case "08":
                case "09":
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    break;
                default:
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    NFeDataSet.SetCampo("vBC_Q07=" + item.ValorBcPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pPIS_Q08=" + item.AliquotaPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                    break;
            }
        }

        /// <summary>
        /// PIS ST is written only when its value is non-zero.
        /// </summary>
        private void AdicionaPisSt(NotaFiscalDeSaidaBO.Item item)
        {
            if (item.ValorPisSt == decimal.Zero) return;

            NFeDataSet.SetCampo("vBC_R02=" + item.ValorBcPisSt.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("pPIS_R03=" + item.AliquotaPisSt.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vPIS_R06=" + item.ValorPisSt.ToString("0.00").Replace(",", "."));
        }

        /// <summary>
        /// COFINS follows the same CST cases as AdicionaPis, with S-group tags and COFINS values.
        /// </summary>
        private void AdicionaCofins(NotaFiscalDeSaidaBO.Item item, int numeroDoItem)
        {
            if (item.CstCofins == null) throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código de situação tributária da COFINS!");
            switch (item.CstCofins)
            {
                case "01":
                case "02":
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    NFeDataSet.SetCampo("vBC_S07=" + item.ValorBcCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pCOFINS_S08=" + item.AliquotaCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                    break;
                case "03":
                    // Same per-unit rate as PIS, printed with up to 4 decimals, so 10.00 over 3
                    // units is printed "3.3333".
                    decimal vAliqProdCofins = item.Quantidade == decimal.Zero ? decimal.Zero : decimal.Round(item.ValorCofins / item.Quantidade, 4);
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    NFeDataSet.SetCampo("qBCProd_S09=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vAliqProd_S10=" + vAliqProdCofins.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                    break;
                case "04":
                case "05":
                case "06":
                case "07":
                case "08":
                case "09":
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    break;
                default:
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    NFeDataSet.SetCampo("vBC_S07=" + item.ValorBcCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pCOFINS_S08=" + item.AliquotaCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                    break;
            }
        }

        /// <summary>
        /// COFINS ST is written only when its value is non-zero.
        /// </summary>
        private void AdicionaCofinsSt(NotaFiscalDeSaidaBO.Item item)
        {
            if (item.ValorCofinsSt == decimal.Zero) return;

            NFeDataSet.SetCampo("vBC_T02=" + item.ValorBcCofinsSt.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("pCOFINS_T03=" + item.AliquotaCofinsSt.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vCOFINS_T06=" + item.ValorCofinsSt.ToString("0.00").Replace(",", "."));
        }

        /// <summary>
        /// Writes the NA group for an interstate sale to a final consumer who is not an ICMS
        /// contributor, unless the emitter is in Simples Nacional. Base, destination rate,
        /// interstate rate and destination value come from the item. FCP and the sender's share are
        /// zero, and the destination share is fixed at 100%.
        /// </summary>
        private void AdicionaPartilhaParaIcmsInterestadual(NotaFiscalDeSaidaBO nota, NotaFiscalDeSaidaBO.Item item)
        {
            bool notaEstaEmitidaComBaseNosDadosDoCliente = nota.Cliente.Municipio.Estado.Sigla != nota.InscricaoEstadual.Endereco.Municipio.Estado.Sigla;
            bool empresaSimplesNacional = nota.Empresa.CodigoRegimeTributario == RegimeTributarioVO.SimplesNacional.Codigo;
            bool notaFiscalConsumidorFinal = notaEstaEmitidaComBaseNosDadosDoCliente && !empresaSimplesNacional && nota.IsConsumidorFinal.HasValue && nota.IsConsumidorFinal.Value == 1;
            bool isNaoContribuinte = nota.Cliente.IsNaoContribuinteInscricaoEstadual;
            if (notaFiscalConsumidorFinal && isNaoContribuinte)
            {
                NFeDataSet.SetCampo("vBCUFDest_NA03=" + item.ValorBcIcmsUfDestino.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vBCFCPUFDest_NA04=0.00"); //FCP
                NFeDataSet.SetCampo("pFCPUFDest_NA05=0.00"); //FCP
                NFeDataSet.SetCampo("pICMSUFDest_NA07=" + item.AliquotaIcmsUfDestino.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("pICMSInter_NA09=" + item.AliquotaIcmsInterestadual.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("pICMSInterPart_NA11=100.00");
                NFeDataSet.SetCampo("vFCPUFDest_NA13=0.00"); //FCP
                NFeDataSet.SetCampo("vICMSUFDest_NA15=" + item.ValorIcmsUfDestino.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSUFRemet_NA17=0.00");
            }
        }

        /// <summary>
        /// Called once per item; its body is empty, so it writes nothing.
        /// </summary>
        internal static void AdicionaCstIcms() { }

        /// <summary>
        /// Writes the item's IBS/CBS group when the system parameter is on and the item has IBS/CBS
        /// data; the parameter is read from the repository on every call. CST and class are written
        /// whenever the group runs, and the other values only when present. For IBS/CBS situations,
        /// vIBS_UB54a reads ValorIbs.Value with no check, so a null value throws
        /// InvalidOperationException.
        /// </summary>
        private void AdicionaIbsCbs(NotaFiscalDeSaidaBO.Item item)
        {
            bool IbsCbsHabilitadoNFe = repositorio.ParametrosDeSistema.ValorDeParametroAsBool("IBS_CBS_HABILITADO_NFE");
            if (!IbsCbsHabilitadoNFe) return;

            if (item.IbsCbs == null) return;
            NFeDataSet.SetCampo("CST_UB13=" + item.IbsCbs.SituacaoTributaria.Cst);
            NFeDataSet.SetCampo("cClassTrib_UB14=" + item.IbsCbs.ClasseTributaria.Codigo);

            if (item.IbsCbs != null)
            {
                if (item.IbsCbs.SituacaoTributaria.IsIBSCBS)
                {
                    if (item.IbsCbs.ValorBcIbsCbs != null)
                        NFeDataSet.SetCampo("vBC_UB16=" + item.IbsCbs.ValorBcIbsCbs.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.AliquotaIbsUf != null)
                        NFeDataSet.SetCampo("pIBSUF_UB18=" + item.IbsCbs.AliquotaIbsUf.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.PercDiferimentoIbsUf != null)
                        NFeDataSet.SetCampo("pDif_UB22=" + item.IbsCbs.PercDiferimentoIbsUf.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.ValorDiferimentoIbsUf != null)
                        NFeDataSet.SetCampo("vDif_UB23=" + item.IbsCbs.ValorDiferimentoIbsUf.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.ValorDevolucaoTributoIbsUf != null)
                        NFeDataSet.SetCampo("vDevTrib_UB25=" + item.IbsCbs.ValorDevolucaoTributoIbsUf.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.PercReducaoAliquotaIbsUf != null)
                        NFeDataSet.SetCampo("pRedAliq_UB27=" + item.IbsCbs.PercReducaoAliquotaIbsUf.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.AliquotaEfetivaIbsUf != null)
                        NFeDataSet.SetCampo("pAliqEfet_UB28=" + item.IbsCbs.AliquotaEfetivaIbsUf.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.ValorIbsUf != null)
                        NFeDataSet.SetCampo("vIBSUF_UB35=" + item.IbsCbs.ValorIbsUf.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.AliquotaIbsMunicipio != null)
                        NFeDataSet.SetCampo("pIBSMun_UB37=" + item.IbsCbs.AliquotaIbsMunicipio.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.PercDiferimentoIbsMunicipio != null)
                        NFeDataSet.SetCampo("pDif_UB41=" + item.IbsCbs.PercDiferimentoIbsMunicipio.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.ValorDiferimentoIbsMunicipio != null)
                        NFeDataSet.SetCampo("vDif_UB42=" + item.IbsCbs.ValorDiferimentoIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.ValorDevolucaoTributoIbsMunicipio != null)
                        NFeDataSet.SetCampo("vDevTrib_UB44=" + item.IbsCbs.ValorDevolucaoTributoIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.PercReducaoAliquotaIbsMunicipio != null)
                        NFeDataSet.SetCampo("pRedAliq_UB46=" + item.IbsCbs.PercReducaoAliquotaIbsMunicipio.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.AliquotaEfetivaIbsMunicipio != null)
                        NFeDataSet.SetCampo("pAliqEfet_UB47=" + item.IbsCbs.AliquotaEfetivaIbsMunicipio.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.ValorIbsMunicipio != null)
                        NFeDataSet.SetCampo("vIBSMun_UB54=" + item.IbsCbs.ValorIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vIBS_UB54a=" + item.IbsCbs.ValorIbs.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.AliquotaCbs != null)
                        NFeDataSet.SetCampo("pCBS_UB56=" + item.IbsCbs.AliquotaCbs.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.PercDiferimentoCbs != null)
                        NFeDataSet.SetCampo("pDif_UB60=" + item.IbsCbs.PercDiferimentoCbs.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.ValorDiferimentoCbs != null)
                        NFeDataSet.SetCampo("vDif_UB61=" + item.IbsCbs.ValorDiferimentoCbs.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.ValorDevolucaoTributoCbs != null)
                        NFeDataSet.SetCampo("vDevTrib_UB63=" + item.IbsCbs.ValorDevolucaoTributoCbs.Value.ToString("0.00").Replace(",", "."));
                    if (item.IbsCbs.PercReducaoAliquotaCbs != null)
                        NFeDataSet.SetCampo("pRedAliq_UB65=" + item.IbsCbs.PercReducaoAliquotaCbs.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.AliquotaEfetivaCbs != null)
                        NFeDataSet.SetCampo("pAliqEfet_UB66=" + item.IbsCbs.AliquotaEfetivaCbs.Value.ToString("0.0000").Replace(",", "."));
                    if (item.IbsCbs.ValorCbs != null)
                        NFeDataSet.SetCampo("vCBS_UB67=" + item.IbsCbs.ValorCbs.Value.ToString("0.00").Replace(",", "."));

                    // For regular taxation, the situation and class are loaded again from the
                    // repository by id. Their rates and values are read with .Value, so each of
                    // them must be set.
                    if (item.IbsCbs.ClasseTributariaRegular != null) {
                        SituacaoTributariaBO cstReg = item.IbsCbs.SituacaoTributariaRegular == null ? null : repositorio.SituacoesTributarias.ConsultaSituacaoTributaria(item.IbsCbs.SituacaoTributariaRegular.Id);
                        ClasseTributariaBO cClassTribReg = item.IbsCbs.ClasseTributariaRegular == null ? null : repositorio.ClassesTributarias.ConsultaClasseTributaria(item.IbsCbs.ClasseTributariaRegular.Id);
                        NFeDataSet.SetCampo("CSTReg_UB69=" + cstReg?.Cst);
                        NFeDataSet.SetCampo("cClassTribReg_UB70=" + cClassTribReg?.Codigo);
                        NFeDataSet.SetCampo("pAliqEfetRegIBSUF_UB71=" + item.IbsCbs.AliquotaRegularIbsUf.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vTribRegIBSUF_UB72=" + item.IbsCbs.ValorRegularIbsUf.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pAliqEfetRegIBSMun_UB72a=" + item.IbsCbs.AliquotaRegularIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vTribRegIBSMun_UB72b=" + item.IbsCbs.ValorRegularIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pAliqEfetRegCBS_UB72c=" + item.IbsCbs.AliquotaRegularCbs.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vTribRegCBS_UB72d=" + item.IbsCbs.ValorRegularCbs.Value.ToString("0.00").Replace(",", "."));
                    }
                }
            }

            // The presumed credit group is keyed by the operation code. The IBS and CBS parts each
            // appear when their percentage is set, and their values default to 0 when null.
            if (item.IbsCbs.CodigoCredPresOper != null)
            {
                if (item.IbsCbs.ValorBcCredPresOper != null)
                    NFeDataSet.SetCampo("vBCCredPres_UB121=" + item.IbsCbs.ValorBcCredPresOper.Value.ToString("0.00").Replace(",", "."));
                if (item.IbsCbs.CodigoCredPresOper != null)
                    NFeDataSet.SetCampo("cCredPres_UB122=" + item.IbsCbs.CodigoCredPresOper);
                if (item.IbsCbs.PercCredPresIbs != null)
                {
                    NFeDataSet.SetCampo("pCredPres_UB124=" + item.IbsCbs.PercCredPresIbs.GetValueOrDefault().ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPres_UB125=" + item.IbsCbs.ValorCredPresIbs.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPresCondSus_UB126=" + item.IbsCbs.ValorCredPresCondSusIbs.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                }
                if (item.IbsCbs.PercCredPresCbs != null)
                {
                    NFeDataSet.SetCampo("pCredPres_UB128=" + item.IbsCbs.PercCredPresCbs.GetValueOrDefault().ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPres_UB129=" + item.IbsCbs.ValorCredPresCbs.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCredPresCondSus_UB130=" + item.IbsCbs.ValorCredPresCondSusCbs.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                }
            }

            // Each monophasic group is keyed by its quantity or deferral percentage. The other
            // values in the group are read with .Value, so they must be set.
            if (item.IbsCbs.QBcMonofasia != null)
            {
                NFeDataSet.SetCampo("qBCMono_UB85=" + item.IbsCbs.QBcMonofasia.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("adRemIBS_UB86=" + item.IbsCbs.AliquotaAdRemIbs.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("adRemCBS_UB87=" + item.IbsCbs.AliquotaAdRemCbs.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vIBSMono_UB88=" + item.IbsCbs.ValorIbsMonofasico.Value.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vCBSMono_UB89=" + item.IbsCbs.ValorCbsMonofasica.Value.ToString("0.00").Replace(",", "."));
            }

            if (item.IbsCbs.QBcMonofasiaRetencao != null)
            {
                NFeDataSet.SetCampo("qBCMonoReten_UB91=" + item.IbsCbs.QBcMonofasiaRetencao.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("adRemIBSReten_UB92=" + item.IbsCbs.AliquotaAdRemIbsRetencao.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vIBSMonoReten_UB93=" + item.IbsCbs.ValorIbsMonofasicoRetencao.Value.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("adRemCBSReten_UB93a=" + item.IbsCbs.AliquotaAdRemCbsRetencao.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vCBSMonoReten_UB93b=" + item.IbsCbs.ValorCbsMonofasicaRetencao.Value.ToString("0.00").Replace(",", "."));
            }

            if (item.IbsCbs.QBcMonofasiaRetida != null)
            {
                NFeDataSet.SetCampo("qBCMonoRet_UB95=" + item.IbsCbs.QBcMonofasiaRetida.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("adRemIBSRet_UB96=" + item.IbsCbs.AliquotaAdRemIbsRetida.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vIBSMonoRet_UB97=" + item.IbsCbs.ValorIbsMonofasicoRetido.Value.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("adRemCBSRet_UB98=" + item.IbsCbs.AliquotaAdRemCbsRetida.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vCBSMonoRet_UB98a=" + item.IbsCbs.ValorCbsMonofasicaRetida.Value.ToString("0.00").Replace(",", "."));
            }

            if (item.IbsCbs.PercDiferimentoIbsMonofasia != null)
            {
                NFeDataSet.SetCampo("pDifIBS_UB100=" + item.IbsCbs.PercDiferimentoIbsMonofasia.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vIBSMonoDif_UB101=" + item.IbsCbs.ValorIbsMonofasicoDiferido.Value.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("pDifCBS_UB102=" + item.IbsCbs.PercDiferimentoCbsMonofasia.Value.ToString("0.0000").Replace(",", "."));
                NFeDataSet.SetCampo("vCBSMonoDif_UB103=" + item.IbsCbs.ValorCbsMonofasicaDiferida.Value.ToString("0.00").Replace(",", "."));
            }

            // The item totals of monophasic IBS and CBS are optional and are written independently
            // of each other.
            if (item.IbsCbs.ValorTotalIbsMonofasicoItem != null)
                NFeDataSet.SetCampo("vTotIBSMonoItem_UB104=" + item.IbsCbs.ValorTotalIbsMonofasicoItem.Value.ToString("0.00").Replace(",", "."));
            if (item.IbsCbs.ValorTotalCbsMonofasicaItem != null)
                NFeDataSet.SetCampo("vTotCBSMonoItem_UB105=" + item.IbsCbs.ValorTotalCbsMonofasicaItem.Value.ToString("0.00").Replace(",", "."));

            // The credit-transfer and IBS ZFM presumed-credit values depend on flags of the item's
            // tax situation.
            if (item.IbsCbs.SituacaoTributaria.IsTransfCred)
            {
                NFeDataSet.SetCampo("vIBS_UB107=" + item.IbsCbs.ValorIbsTransferido.Value.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vCBS_UB108=" + item.IbsCbs.ValorCbsTransferido.Value.ToString("0.00").Replace(",", "."));
            }

            if (item.IbsCbs.SituacaoTributaria.IsCredPresIBSZFM)
            {
                NFeDataSet.SetCampo("tpCredPresIBSZFM_UB133=" + item.IbsCbs.TipoCredPresIbsZfm);
                NFeDataSet.SetCampo("vCredPresIBSZFM_UB134=" + item.IbsCbs.ValorCredPresIbsZfm.Value.ToString("0.00").Replace(",", "."));
            }
        }

        /// <summary>
        /// Returns false for the return and adjustment purposes, or when any item uses CFOP 5934 or
        /// 6934, and true otherwise. Example: a sale with one 5934 item among others gives false.
        /// </summary>
        private bool NotaFiscalEstaEmitidaComIndicadorEmPagamento(NotaFiscalDeSaidaBO nota)
        {
            if (nota.Finalidade == FinalidadeDeNFeVO.Devolucao.Codigo) return false;
            if (nota.Finalidade == FinalidadeDeNFeVO.Ajuste.Codigo) return false;
            if (nota.Itens.Any(i => i.CfopSaida == 5934 || i.CfopSaida == 6934)) return false;
            return true;
        }
    }
}
