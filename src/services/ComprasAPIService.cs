/*
 * Exposes purchasing operations as WCF web endpoints, covering fleet service orders, purchase
 * requisitions and orders, NF-e summaries and DF-e events, inbound invoices, freight, service
 * measurements, transport documents and quotation maps. Every operation follows the same path:
 * validate the session, call WorkingUnit.Init, read parameters from the URI or from a JSON body,
 * hand them to a Reader for queries or to the Repositorio and business objects for writes, and
 * return an ApiResponseDTO whose Dados field is a JSON string. Writes call StartTransaction after
 * Init, stage their changes, flush them with SubmitChanges and commit just before the success
 * response. Any exception rolls the transaction back and becomes IsSucesso=false carrying the
 * message. Most writes record an audit entry through TransacaoRealizadaService before the commit.
 * FinalizeWork runs in every finally block.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using Constants.VO;
using DataAccess.Bulders;
using DataAccess.Context;
using DataAccess.Reader;
using Domain.Administracao;
using Domain.Compras;
using Domain.ContabilidadeGerencial;
using Domain.Financeiro;
using Domain.Frotas;
using Infra;
using Infra.CodigoDeBarras;
using Infra.Email;
using Infra.ImageHelper;
using Infra.NFe;
using Infra.TypeExtension;
using nfe400;
using Newtonsoft.Json;
using Domain.interfaces;
using System.IO.Compression;
using System.IO;
using DataTransfer.Requests;
using Domain.Vendas;
using BusinessObjects.service;
using Constants;
using DataTransfer.DTO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using RestSharp;

namespace GerenteRuralDataServices.services
{
    /// <summary>
    /// The class has no fields. Each operation builds its own Repositorio, readers and services,
    /// and per-request work is opened by WorkingUnit.Init(sessionId) and closed by FinalizeWork.
    /// ValidateSession is always called before the try block, so whatever it throws for a bad
    /// session is not turned into an ApiResponseDTO and skips the finally block.
    /// </summary>
    public class ComprasAPIService : IComprasAPIService
    {
        /// <summary>
        /// Query endpoint with no transaction. The JSON body is a FiltroDeOrdensDeServicosFrotasDTO
        /// that goes unchanged to OrdensDeServicosFrotasReader, and the reader's result is
        /// serialized back into Dados. A body Json.NET cannot parse throws inside the try and comes
        /// back as a failure envelope.
        /// </summary>
        public DataTransfer.DTO.ApiResponseDTO ListaOrdensDeServicosFrotas(string sessionId, Stream inputStream)
        {
            // This call sits outside the try, so a rejected session neither produces a failure
            // envelope nor reaches the FinalizeWork in finally.
            SessionController.ValidateSession(sessionId);

            try
            {
                // Init must come before any reader or repository use. The FinalizeWork in finally
                // pairs with it on every exit path, including the one where Init itself throws.
                WorkingUnit.Init(sessionId);

                StreamReader reader = new StreamReader(inputStream);

                // The whole request body is read into one string before parsing, so the size of
                // the request sets the memory used here.
                string content = reader.ReadToEnd();

                FiltroDeOrdensDeServicosFrotasDTO dto = JsonConvert.DeserializeObject<FiltroDeOrdensDeServicosFrotasDTO>(content);

                OrdensDeServicosFrotasDTO ordens = new OrdensDeServicosFrotasReader().ListaOrdens(dto);

                // Dados is a string that already holds JSON, so a client decodes the envelope
                // first and then parses Dados a second time.
                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ordens)
                };
            }
            catch (Exception ex)
            {
                // Failures are reported in the body. Only ex.Message reaches the caller, and this
                // method leaves the HTTP status as it is.
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Marks a batch of fleet service orders as invoiced. The body is a JSON array of order
        /// ids, and every one must exist or the batch is refused. For each order the domain call
        /// returns an integration event, a main billable item and an optional rebate billable item.
        /// All of these are staged on one Repositorio, flushed by a single SubmitChanges, then
        /// audited and committed together.
        /// </summary>
        public DataTransfer.DTO.ApiResponseDTO AtribuiSituacaoFaturadaAOrdensDeServicosFrotas(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                // The transaction starts before anything is loaded, so the reads, the staged saves
                // and the audit entry all fall inside what the catch rolls back.
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                // The acting user comes from the server-side session, not from the request body,
                // and its Id is passed to each order's state change.
                Domain.dto.Session sessao = SessionController.GetSession(sessionId);

                int idUsuario = sessao.Usuario.Id;

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                List<OrdemDeServicoFrotasBO> ordens = repositorio.OrdensDeServicosFrotas.ListaOrdensIdentificadas(ids);

                // Comparing counts detects missing ids. For example, a body of [4, 7, 9] where
                // only orders 4 and 9 are found gives 2 != 3 and throws before any order is
                // touched. If the repository returns each order once, repeated ids in the body
                // also fail this check.
                if (ordens.Count != ids.Count) throw new Exception("Uma ou mais ordens não foram encontradas!");

                foreach (OrdemDeServicoFrotasBO ordem in ordens)
                {
                    // The shared Repositorio is assigned before AtribuiSituacaoFaturada, so the
                    // domain method works against the same unit of work whose changes the single
                    // SubmitChanges below flushes.
                    ordem.Repositorio = repositorio;

                    // The result bundles everything the state change produced for this order. The
                    // order itself, its event and its billables are staged separately in the next
                    // lines.
                    OrdemDeServicoFrotasBO.ResultadoDeAtribuicaoDeSituacaoFaturada resultado = ordem.AtribuiSituacaoFaturada(idUsuario);

                    // Nothing reaches the database here. The order, event and billables are only
                    // staged until the SubmitChanges after the loop.
                    repositorio.OrdensDeServicosFrotas.SalvaOrdem(ordem);

                    repositorio.EventosDeIntegracaoFrotas.SalvaEvento(resultado.Evento);

                    repositorio.Faturaveis.Salva(resultado.FaturavelPrincipal);

                    // FaturavelDoRebate is optional. When it is null, this order produced only the
                    // main billable.
                    if (resultado.FaturavelDoRebate != null) repositorio.Faturaveis.Salva(resultado.FaturavelDoRebate);
                }

                // One flush covers the whole batch. If any order throws inside the loop, nothing
                // has been written yet, and the rollback discards the staged work.
                repositorio.SubmitChanges();

                // The audit entry lists every requested id under the note 'Situação <Faturada>'.
                // It is written before CommitTransaction, so it falls inside the same transaction
                // window as the data.
                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO FROTAS", "ALTERAÇÃO DE SITUAÇÃO", ids.ToArray(), "Situação <Faturada>");

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                // Undoes whatever SubmitChanges had already written. The caller sees only the
                // exception message.
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Builds and sends e-mail notifications for a list of fleet service order ids, then
        /// records one audit entry. NotificacaoDeOrdemDeServicoFrotasService turns the ids into
        /// notification DTOs using this request's Repositorio, and then sends them. Messages that
        /// were already sent are outside the database transaction, so a later rollback does not
        /// recall them.
        /// </summary>
        public DataTransfer.DTO.ApiResponseDTO EnviaEmailsDeNotificacaoDeOrdensDeServicosFrotas(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                // The service is built on this request's Repositorio, so its reads happen inside
                // the transaction opened above.
                NotificacaoDeOrdemDeServicoFrotasService service = new NotificacaoDeOrdemDeServicoFrotasService(repositorio);

                List<NotificacaoDeOrdemDeServicoJMKDTO> notificacoes = service.GeraNotificacoes(ids);

                // Sending comes before the audit write and the commit. If sending throws, the
                // catch rolls back and no audit entry remains.
                service.EnviaNotificacoes(notificacoes);

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO FROTAS", "NOTIFICAÇÃO POR E-MAIL", ids.ToArray());

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Filtered listing of purchase requisitions. The JSON body is a
        /// FiltroDeRequisicoesDeComprasDTO that goes unchanged to RequisicoesDeComprasReader.
        /// </summary>
        public ApiResponseDTO ListaRequisicoesDeCompras(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                FiltroDeRequisicoesDeComprasDTO dto = JsonConvert.DeserializeObject<FiltroDeRequisicoesDeComprasDTO>(content);

                RequisicoesDeComprasDTO requisicoes = new RequisicoesDeComprasReader().ListaRequisicoes(dto);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(requisicoes)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists the open requisitions of one company. idEmpresa arrives as URI text and is
        /// converted with the ToInt extension before the query.
        /// </summary>
        public ApiResponseDTO ListaRequisicoesDeComprasEmAberto(string sessionId, string idEmpresa)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                // The reader's list is serialized as is, so an empty list comes back as the JSON
                // text [] in Dados.
                List<RequisicaoDeCompraDTO> listaDeRequisicao = new RequisicaoDeCompraReader().ListaRequisicoesEmAberto(idEmpresa.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(listaDeRequisicao)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists requisitions through RequisicoesDeComprasProxyReader.ListaRequisicoesSemMapa. It
        /// takes no filter beyond the session.
        /// </summary>
        public ApiResponseDTO ListaRequisicoesDeComprasSemMapa(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                RequisicoesDeComprasProxyDTO requisicoes = new RequisicoesDeComprasProxyReader().ListaRequisicoesSemMapa();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(requisicoes)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns one requisition as its DTO. Whatever the reader returns for the id is
        /// serialized, and a null result becomes the JSON text null inside a success envelope.
        /// </summary>
        public ApiResponseDTO ConsultaRequisicaoDeCompra(string sessionId, string idRequisicao)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                RequisicaoDeCompraDTO requisicao = new RequisicaoDeCompraReader().ConsultaRequisicao(idRequisicao.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(requisicao)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns a stored version of a requisition rather than its current state. Versions are
        /// the snapshots SalvaRequisicaoDeCompra writes after every save. Both the requisition id
        /// and the version number come from the URI as text.
        /// </summary>
        public ApiResponseDTO ConsultaVersaoDeRequisicaoDeCompra(string sessionId, string idRequisicao, string numeroDaVersao)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                RequisicaoDeCompraDTO requisicao = new VersaoDeRequisicaoDeCompraReader().ConsultaVersaoDeRequisicao(idRequisicao.ToInt(), numeroDaVersao.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(requisicao)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Closes purchasing on a batch of requisitions. The body is a JSON id array, and every id
        /// must exist. Associa receives the loaded list, each requisition applies its own
        /// AtribuiSituacaoDeCompraEncerrada, and the batch is saved, flushed and audited with the
        /// note 'Compra encerrada' in one transaction.
        /// </summary>
        public ApiResponseDTO AtribuiSituacaoDeCompraEncerradaEmRequisicoes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                List<RequisicaoDeCompraBO> requisicoes = repositorio.RequisicoesDeCompras.ListaRequisicoes(ids);

                // Missing ids are caught by comparing counts. For example, 3 ids with 2
                // requisitions found throws 'Requisição não encontrada!' before any state changes.
                if (requisicoes.Count != ids.Count) throw new Exception("Requisição não encontrada!");

                repositorio.Associa(requisicoes);

                foreach (RequisicaoDeCompraBO requisicao in requisicoes)
                {
                    // The transition rules live in the business object. If any requisition throws,
                    // the loop stops before anything is saved or flushed, so the whole batch is
                    // left as it was.
                    requisicao.AtribuiSituacaoDeCompraEncerrada();
                }

                // The batch is saved in one call, and only after every transition has succeeded.
                repositorio.RequisicoesDeCompras.SalvaRequisicoes(requisicoes);

                repositorio.SubmitChanges();

                // A single audit call covers every requested id.
                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "ALTERAÇÃO DE SITUAÇÃO", ids, "Compra encerrada");

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Reverses the closed-purchase state on a batch of requisitions. It follows the closing
        /// operation step for step and differs only in the domain call and the audit note 'Desfez
        /// compra encerrada'.
        /// </summary>
        public ApiResponseDTO DesfazSituacaoDeCompraEncerradaEmRequisicoes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                List<RequisicaoDeCompraBO> requisicoes = repositorio.RequisicoesDeCompras.ListaRequisicoes(ids);

                // The same all-or-nothing existence check as the closing operation: any missing id
                // refuses the whole batch.
                if (requisicoes.Count != ids.Count) throw new Exception("Requisição não encontrada!");

                repositorio.Associa(requisicoes);

                foreach (RequisicaoDeCompraBO requisicao in requisicoes)
                {
                    // Each requisition decides for itself whether it can leave the closed state. A
                    // throw from any of them aborts the batch before the flush.
                    requisicao.DesfazSituacaoDeCompraEncerrada();
                }

                repositorio.RequisicoesDeCompras.SalvaRequisicoes(requisicoes);

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "ALTERAÇÃO DE SITUAÇÃO", ids, "Desfez compra encerrada");

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Creates or updates one requisition and then snapshots it as a numbered version. An Id of
        /// 0 in the body means a new requisition with a fresh Uid, and any other Id must match a
        /// stored one. The requisition is flushed first so it has a database Id before GeraVersao
        /// builds the version, which a second SubmitChanges then writes. Dados returns the
        /// requisition's Identificador.
        /// </summary>
        public ApiResponseDTO SalvaRequisicaoDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                RequisicaoDeCompraDTO dto = JsonConvert.DeserializeObject<RequisicaoDeCompraDTO>(content);

                // For example, Id 0 builds a new object with Guid.NewGuid(), while Id 57 loads
                // requisition 57. If that requisition does not exist, the null check below throws.
                RequisicaoDeCompraBO requisicao = dto.Id == 0
                    ? new RequisicaoDeCompraBO {Uid = Guid.NewGuid()}
                    : repositorio.RequisicoesDeCompras.ConsultaRequisicao(dto.Id);

                if (requisicao == null) throw new Exception("Requisição não encontrada!");

                // The Repositorio is attached before Atualiza, so the object already carries this
                // request's unit of work while it applies the DTO.
                requisicao.Repositorio = repositorio;
                requisicao.Atualiza(dto);

                repositorio.RequisicoesDeCompras.SalvaRequisicao(requisicao);

                // First flush. A new requisition gets its Id here, and both the version and the
                // audit entries below depend on that Id.
                repositorio.SubmitChanges();

                // The version is built from the state just saved, so it reflects the DTO values
                // applied above.
                VersaoDeRequisicaoDeCompraBO versao = requisicao.GeraVersao();

                // Second flush. The version row is written only after the requisition row exists.
                repositorio.VersoesDeRequisicoesDeCompras.SalvaVersao(versao);

                repositorio.SubmitChanges();

                // This is recomputed from the body rather than from requisicao.Id, because
                // requisicao.Id is no longer 0 after the first flush.
                bool criado = dto.Id == 0;

                // The audit note carries the new version number, linking the log entry to the
                // snapshot that ConsultaVersaoDeRequisicaoDeCompra can read back.
                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", criado ? "INCLUSÃO" : "ALTERAÇÃO", requisicao.Id, $"Versão: {versao.NumeroDaVersao}");

                // Approval gets its own audit entry only on creation. A new requisition that
                // Atualiza left approved is logged as both INCLUSÃO and APROVAÇÃO with the same
                // version note. An edit that leaves it approved gets only ALTERAÇÃO.
                if (criado && requisicao.IsAprovada) new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "APROVAÇÃO", requisicao.Id, $"Versão: {versao.NumeroDaVersao}");

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(requisicao.Identificador)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Asks selected users to pre-approve one requisition by e-mail. The requisition must be in
        /// one of two waiting states. GeraSolicitacoesDePreAprovacao turns the target user ids into
        /// e-mail parameter sets, each set is sent, and then the state becomes 'Aguardando
        /// pré-aprovação'. The audit entry lists every recipient joined with ';'.
        /// </summary>
        public DataTransfer.DTO.ApiResponseDTO SolicitaPreAprovacaoDeRequisicaoDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                SolicitacaoDePreAprovacaoDeRequisicaoDeCompraDTO dto = JsonConvert.DeserializeObject<SolicitacaoDePreAprovacaoDeRequisicaoDeCompraDTO>(content);

                RequisicaoDeCompraBO requisicao = repositorio.RequisicoesDeCompras.ConsultaRequisicao(dto.IdRequisicao);

                // A missing requisition stops the request before any e-mail is built.
                if (requisicao == null) throw new Exception("Requisição não encontrada!");

                requisicao.Repositorio = repositorio;

                // The state is compared as literal text. Only 'Aguardando solicitação de
                // pré-aprovação' and 'Aguardando providências para pré-aprovação' pass, and any
                // other value, including a spelling variant, is refused.
                if (requisicao.SituacaoDaRequisicao != "Aguardando solicitação de pré-aprovação" && requisicao.SituacaoDaRequisicao != "Aguardando providências para pré-aprovação") throw new Exception("Operação não permitida para requisição nesta situação!");

                List<ParametrosParaEMail> parametros = requisicao.GeraSolicitacoesDePreAprovacao(dto.IdsUsuariosDeDestino);

                // E-mails go out before the new state is saved and committed. A failure after this
                // point rolls back the data, but the messages already sent stay sent.
                foreach (ParametrosParaEMail pms in parametros)
                {
                    new EmailSender().Send(pms);
                }

                // The state is set only after every send has succeeded, so a send failure leaves
                // the requisition in its waiting state.
                requisicao.SituacaoDaRequisicao = "Aguardando pré-aprovação";

                repositorio.RequisicoesDeCompras.SalvaRequisicao(requisicao);

                repositorio.SubmitChanges();

                List<string> destinatarios = new List<string>();

                // Recipients of all messages are concatenated. For example, parameter sets with
                // recipients [a] and [b, c] produce 'a;b;c' as the audit description.
                foreach (ParametrosParaEMail parms in parametros) destinatarios.AddRange(parms.Destinatarios);

                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "SOLICITAÇÃO DE PRÉ-APROVAÇÃO", dto.IdRequisicao, destinatarios.ToSeparatedString(";"));

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Asks selected users to approve one requisition by e-mail. This method makes no state
        /// check of its own. It moves the requisition to 'Aguardando aprovação' only when
        /// IsAguardandoProvidenciasParaAprovacao is true, and flushes that change before generating
        /// and sending the messages. The audit entry lists every recipient joined with ';'.
        /// </summary>
        public DataTransfer.DTO.ApiResponseDTO SolicitaAprovacaoDeRequisicaoDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                SolicitacaoDeAprovacaoDeRequisicaoDeCompraDTO dto = JsonConvert.DeserializeObject<SolicitacaoDeAprovacaoDeRequisicaoDeCompraDTO>(content);

                RequisicaoDeCompraBO requisicao = repositorio.RequisicoesDeCompras.ConsultaRequisicao(dto.IdRequisicao);

                if (requisicao == null) throw new Exception("Requisição não encontrada!");

                requisicao.Repositorio = repositorio;

                // In any other state the requisition is not changed here, and only the messages
                // and the audit entry are produced.
                if (requisicao.IsAguardandoProvidenciasParaAprovacao)
                {
                    requisicao.SituacaoDaRequisicao = "Aguardando aprovação";

                    repositorio.RequisicoesDeCompras.SalvaRequisicao(requisicao);

                    // The state change is flushed before GeraSolicitacoesDeAprovacao runs. Both
                    // still sit inside the transaction, so a later send failure rolls the state
                    // back.
                    repositorio.SubmitChanges();
                }

                List<ParametrosParaEMail> parametros = requisicao.GeraSolicitacoesDeAprovacao(dto.IdsUsuariosDeDestino);

                foreach (ParametrosParaEMail pms in parametros)
                {
                    // Each parameter set is sent with a new EmailSender. A throw on any send skips
                    // the remaining sends and the audit entry.
                    new EmailSender().Send(pms);
                }

                List<string> destinatarios = new List<string>();

                foreach (ParametrosParaEMail parms in parametros) destinatarios.AddRange(parms.Destinatarios);

                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "SOLICITAÇÃO DE APROVAÇÃO", dto.IdRequisicao, destinatarios.ToSeparatedString(";"));

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Pre-approves a batch of requisitions given as a JSON id array. Each requisition applies
        /// its own PreAprova rules and is staged for saving, and then one SubmitChanges and one
        /// audit entry cover the batch.
        /// </summary>
        public ApiResponseDTO PreAprovaRequisicoesDeCompras(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                List<RequisicaoDeCompraBO> requisicoes = repositorio.RequisicoesDeCompras.ListaRequisicoes(ids);

                // The loaded requisitions are passed to Associa before any of them changes state.
                repositorio.Associa(requisicoes);

                foreach (RequisicaoDeCompraBO requisicao in requisicoes)
                {
                    // If PreAprova throws on any requisition, the batch aborts before the flush,
                    // so either all loaded requisitions change or none do.
                    requisicao.PreAprova();

                    // Saves are staged inside the loop, but nothing is written until the
                    // SubmitChanges after it.
                    repositorio.RequisicoesDeCompras.SalvaRequisicao(requisicao);
                }

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "PRÉ-APROVAÇÃO", ids);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Approves a batch of requisitions given as a JSON id array, with the same shape as the
        /// pre-approval batch: Associa, a per-object Aprova, staged saves, one flush and one audit
        /// entry.
        /// </summary>
        public ApiResponseDTO AprovaRequisicoesDeCompras(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                List<RequisicaoDeCompraBO> requisicoes = repositorio.RequisicoesDeCompras.ListaRequisicoes(ids);

                repositorio.Associa(requisicoes);

                foreach (RequisicaoDeCompraBO requisicao in requisicoes)
                {
                    // The approval rules are in RequisicaoDeCompraBO.Aprova. A throw here aborts
                    // the whole batch before anything is written.
                    requisicao.Aprova();

                    repositorio.RequisicoesDeCompras.SalvaRequisicao(requisicao);
                }

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "APROVAÇÃO", ids);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns one purchase order DTO by id. A null result from the reader is serialized as the
        /// JSON text null.
        /// </summary>
        public ApiResponseDTO ConsultaOrdemDeCompra(string sessionId, string idOrdem)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                OrdemDeCompraDTO ordem = new OrdemDeCompraReader().ConsultaOrdem(idOrdem.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ordem)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns the single order that OrdemDeCompraReader.ConsultaUltimaOrdem picks for the
        /// given company.
        /// </summary>
        public ApiResponseDTO ConsultaUltimaOrdemDeCompraDaEmpresa(string sessionId, string idEmpresa)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                OrdemDeCompraDTO ordem = new OrdemDeCompraReader().ConsultaUltimaOrdem(idEmpresa.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ordem)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Both dates are required. If ToDateTime yields a null nullable, .Value throws
        /// InvalidOperationException, and the catch reports that as a failure.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeComprasDoPeriodo(string sessionId, string dataInicial, string dataFinal)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                OrdensDeComprasDTO lista = new OrdensDeComprasReader().ListaOrdens(dataInicial.ToDateTime().Value, dataFinal.ToDateTime().Value);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(lista)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Takes no parameters beyond the session. The selection rule lives in
        /// OrdensDeComprasReader.ListaOrdensDeComprasDeServicosAgricolas.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeComprasDeServicosAgricolas(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                OrdensDeComprasDTO lista = new OrdensDeComprasReader().ListaOrdensDeComprasDeServicosAgricolas();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(lista)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Calls the int overload of OrdensDeComprasReader.ListaOrdens with the supplier id. The
        /// DateTime overload used by the period listing above is a different query.
        /// </summary>
        public ApiResponseDTO ListaItensDeOrdensDeComprasDoFornecedor(string sessionId, string idFornecedor)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                OrdensDeComprasDTO lista = new OrdensDeComprasReader().ListaOrdens(idFornecedor.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(lista)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// The search option and argument pass through as raw strings. How opcaoDeBusca is
        /// interpreted is up to OrdemDeCompraFrotasReader.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeComprasFrotasAVincular(string sessionId, string opcaoDeBusca, string argumentoBusca)
        {
           
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                List<DataTransfer.DTO.OrdemDeCompraFrotasDTO> lista = new OrdemDeCompraFrotasReader().ListaOrdensAVincular(opcaoDeBusca, argumentoBusca);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(lista)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// idFornecedor is required (ToInt), while idEmpresa goes through ToNulableInt, so an
        /// absent company reaches the reader as null.
        /// </summary>
        public ApiResponseDTO ListaOrdensDeCompraComSaldoAReceber(string sessionId, string idFornecedor, string idEmpresa)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                List<OrdemDeCompraComSaldoAReceberDTO> ordens = new OrdemDeCompraComSaldoAReceberReader().ListaOrdens(idFornecedor.ToInt(), idEmpresa.ToNulableInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ordens)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// The supplier is required, while the stock item and the company may be absent
        /// (ToNulableInt). All three are passed to the reader in that order.
        /// </summary>
        public ApiResponseDTO ListaItensDeOrdensDeComprasComSaldoAReceber(string sessionId, string idFornecedor, string idItemDeEstoque, string idEmpresa)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                ItensDeOrdensDeCompraAVincularDTO dto = new ItensDeOrdensDeCompraAVincularReader().Lista(idFornecedor.ToInt(), idItemDeEstoque.ToNulableInt(), idEmpresa.ToNulableInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(dto)
                };

            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };

            }
            finally
            {
                WorkingUnit.FinalizeWork();

            }
        }

        /// <summary>
        /// Creates or updates a purchase order and keeps linked requisitions, approval, commitment
        /// checks and foreign-currency documents consistent with it. The order is updated from the
        /// DTO, and requested quantities are copied back onto the linked requisition items.
        /// Approval is applied or checked against the session user's limit, and the order is
        /// flushed. Only after that flush do the steps run that need its Id: commitment validation
        /// and the foreign-currency document. Audit entries for the order, its approval and any
        /// changed requisitions are then written before the commit.
        /// </summary>
        public ApiResponseDTO SalvaOrdemDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                // The session user is loaded as a business object because the approval rules below
                // need its ValorAlcadaCompras.
                UsuarioBO usuario = repositorio.Usuarios.ConsultaUsuarioDaSessao();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                OrdemDeCompraDTO dto = JsonConvert.DeserializeObject<OrdemDeCompraDTO>(content);

                // IdOrdem 0 creates a new order with a fresh Uid. Any other value loads the stored
                // order, and a missing order stops the request at the null check.
                OrdemDeCompraBO ordem = dto.IdOrdem == 0 ? new OrdemDeCompraBO {Uid = Guid.NewGuid()} : repositorio.OrdensDeCompras.Consulta(dto.IdOrdem);

                if (ordem == null) throw new Exception("Ordem não encontrada!");

                // The Repositorio is attached before Atualiza, so the update, and the Requisicoes
                // read below, go through this request's unit of work.
                ordem.Repositorio = repositorio;

                ordem.Atualiza(dto);

                // Keyed by requisition id, so a requisition touched by several order items or
                // origins is saved and audited once.
                Dictionary<int, RequisicaoDeCompraBO> requisicoesAlteradas = new Dictionary<int, RequisicaoDeCompraBO>();

                // Walks every origin of every item in the body and copies its requested quantity
                // onto the matching item of the requisitions linked to the order. For example, an
                // origin with IdItemDeRequisicao 31 and QuantidadeRequisitada 12 against
                // requisition item 31 holding 10 sets it to 12 and marks its requisition. If the
                // item already holds 12, nothing is marked.
                foreach (OrdemDeCompraDTO.Item itemDaOrdem in dto.Itens)
                {
                    foreach (OrdemDeCompraDTO.OrigemDeItem origem in itemDaOrdem.Origens)
                    {
                        // This is read after Atualiza, so it reflects whatever requisitions the
                        // updated order carries at this point.
                        foreach (RequisicaoDeCompraBO requisicao in ordem.Requisicoes)
                        {
                            foreach (RequisicaoDeCompraBO.Item itemDeRequisicao in requisicao.Itens.Where(i => i.Id == origem.IdItemDeRequisicao))
                            {
                                if (itemDeRequisicao.Quantidade != origem.QuantidadeRequisitada)
                                {
                                    itemDeRequisicao.Quantidade = origem.QuantidadeRequisitada;

                                    if (!requisicoesAlteradas.ContainsKey(requisicao.Id)) requisicoesAlteradas.Add(requisicao.Id, requisicao);
                                }
                            }
                        }
                    }
                }

                // Only requisitions whose quantities actually changed are staged for saving.
                if (requisicoesAlteradas.Any()) repositorio.RequisicoesDeCompras.SalvaRequisicoes(requisicoesAlteradas.Values);

                // There are two approval paths. A new order that Atualiza left approved is
                // approved by the session user here. An existing approved order under limit-based
                // approval is refused when the user's limit is below the order's net value in
                // local currency. For example, a limit of 5,000.00 against 7,200.00 throws 'Alçada
                // insuficiente!', while an equal value passes because the test is strictly
                // less-than.
                if (ordem.Id == 0 && ordem.IsAprovada) ordem.Aprova(usuario);
                else if (ordem.IsAprovada && ordem.IsAprovacaoPorAlcada && usuario.ValorAlcadaCompras < ordem.ValorLiquidoEmMoedaCorrente) throw new Exception("Alçada insuficiente!");

                repositorio.OrdensDeCompras.Salva(ordem);

                // This flush assigns a new order its Id, which the commitment check, the
                // foreign-currency document and the audit entries below depend on.
                repositorio.SubmitChanges();

                // ControlarComprasPorEmpenho is a setting on the order's company. When it is on,
                // ValidaEmpenho runs after the order is written, and a throw from it rolls the
                // order back.
                if (ordem.Empresa.ControlarComprasPorEmpenho) ordem.ValidaEmpenho();

                // There are two branches keyed on currency ids. When IdMoeda is above 1 and a
                // DocumentoEmMoedaEstrangeira is present, the document is stamped with the order
                // Id and saved. When IdMoeda is 1 but IdMoedaOriginal was above 1, the document
                // stored under 'Ordem de Compra' for this Id is deleted.
                if (ordem.IdMoeda > 1 && ordem.DocumentoEmMoedaEstrangeira != null)
                {
                    // The order Id exists only after the flush above, so the document can be
                    // linked only here.
                    ordem.DocumentoEmMoedaEstrangeira.IdDocumento = ordem.Id;

                    repositorio.DocumentosEmMoedaEstrangeira.Salva(ordem.DocumentoEmMoedaEstrangeira);
                    repositorio.SubmitChanges();
                }

                if (ordem.IdMoeda == 1 && ordem.IdMoedaOriginal > 1)
                {
                    // Each branch flushes its own change, so the document insert or delete is
                    // written before the audit entries.
                    repositorio.DocumentosEmMoedaEstrangeira.Exclui("Ordem de Compra", ordem.Id);
                    repositorio.SubmitChanges();
                }

                // The operation name follows the body's IdOrdem, because ordem.Id is already
                // non-zero for a new order at this point.
                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE COMPRAS", dto.IdOrdem == 0 ? "INCLUSÃO" : "ALTERAÇÃO", ordem.Id);

                // Approval is audited from the request flag dto.Aprovar, independently of which
                // approval branch ran above.
                if (dto.Aprovar) new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE COMPRAS", "APROVAÇÃO", ordem.Id);

                // Changed requisitions get one ALTERAÇÃO audit entry listing their ids.
                if (requisicoesAlteradas.Any()) new TransacaoRealizadaService().Salva(sessionId, "REQUISIÇÕES DE COMPRAS", "ALTERAÇÃO", requisicoesAlteradas.Values.Select(r => r.Id));

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ordem.Identificador)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Approves a batch of purchase orders as the session user and returns each order's
        /// resulting Situacao, so the client can refresh its rows. The body is a JSON id array,
        /// every id must exist, and the rules live in OrdemDeCompraBO.Aprova. One SubmitChanges and
        /// one audit entry cover the batch.
        /// </summary>
        public ApiResponseDTO AprovaOrdensDeCompras(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                UsuarioBO usuario = repositorio.Usuarios.ConsultaUsuarioDaSessao();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                List<OrdemDeCompraBO> ordens = repositorio.OrdensDeCompras.ListaOrdens(ids);

                // For example, ids [3, 8] with only order 3 found throws 'Ordem não encontrada!'
                // and approves neither.
                if (ordens.Count != ids.Count) throw new Exception("Ordem não encontrada!");

                repositorio.Associa(ordens);

                foreach (OrdemDeCompraBO ordem in ordens)
                {
                    // The same session user is passed to every order. A throw from any order
                    // aborts the batch before the flush.
                    ordem.Aprova(usuario);
                }

                repositorio.OrdensDeCompras.Salva(ordens);

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE COMPRAS", "APROVAÇÃO", ids);

                // Each entry pairs an order Id with Situacao.ToString() in Dados. The query is
                // deferred and is enumerated by ToList when the response is built, after Aprova
                // has changed the states.
                IEnumerable<IdentificadorDTO> situacoes = ordens.Select(o => new IdentificadorDTO {Dados = o.Situacao.ToString(), Id = o.Id});

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(situacoes.ToList())
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes one purchase order. The body is a single JSON integer, for example 42. The order
        /// must exist. When its IdMoeda is above 1, its 'Ordem de Compra' foreign-currency document
        /// is deleted as well. One flush and an EXCLUSÃO audit entry follow.
        /// </summary>
        public ApiResponseDTO ExcluiOrdemDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                // The body is a bare JSON integer, not an object or an array.
                int idOrdem = JsonConvert.DeserializeObject<int>(content);

                OrdemDeCompraBO ordem = repositorio.OrdensDeCompras.Consulta(idOrdem);

                if (ordem == null) throw new Exception("Ordem não encontrada!");

                ordem.Repositorio = repositorio;

                // The foreign-currency document is removed before the order itself, within the
                // same flush.
                if (ordem.IdMoeda > 1) repositorio.DocumentosEmMoedaEstrangeira.Exclui("Ordem de Compra", idOrdem);

                repositorio.OrdensDeCompras.ExcluiOrdem(idOrdem);

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE COMPRAS", "EXCLUSÃO", idOrdem);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns the delivery breakdown of one purchase order item, identified by the item's id
        /// from the URI.
        /// </summary>
        public ApiResponseDTO ListaEntregasDeItemDeOrdem(string sessionId, string idItemDeOrdemDeCompra)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                DetalhamentoDeEntregasDTO detalhamento = new DetalhamentoDeEntregasReader().ListaEntregasDeItem(idItemDeOrdemDeCompra.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(detalhamento)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Asks selected users to approve one purchase order by e-mail. The order must exist.
        /// OrdemDeCompraBO.GeraSolicitacoesDeAprovacao builds the parameter sets, each set is sent,
        /// and the recipients are audited joined with ';'. This method does not change the order's
        /// state.
        /// </summary>
        public ApiResponseDTO SolicitaAprovacaoDeOrdemDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                SolicitacaoDeAprovacaoDeOrdemDeCompraDTO dto = JsonConvert.DeserializeObject<SolicitacaoDeAprovacaoDeOrdemDeCompraDTO>(content);

                OrdemDeCompraBO ordem = repositorio.OrdensDeCompras.Consulta(dto.IdOrdem);

                if (ordem == null) throw new Exception("Ordem não encontrada!");

                ordem.Repositorio = repositorio;

                // The target user ids come from the body. The order decides what each message
                // contains and who receives it.
                List<ParametrosParaEMail> parametros = ordem.GeraSolicitacoesDeAprovacao(dto.IdsUsuariosDeDestino);

                foreach (ParametrosParaEMail pms in parametros)
                {
                    // E-mails are sent before the audit entry is committed. A later rollback does
                    // not recall messages already sent.
                    new EmailSender().Send(pms);
                }

                List<string> destinatarios = new List<string>();

                foreach (ParametrosParaEMail parms in parametros) destinatarios.AddRange(parms.Destinatarios);

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE COMPRAS", "SOLICITAÇÃO DE APROVAÇÃO", dto.IdOrdem, destinatarios.ToSeparatedString(";"));

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Tells a DF-e download client whether it may fetch again. It may when no 'RESUMOS DE
        /// NFes' INCLUSÃO audit entry exists yet, or when the latest one is older than 16 seconds.
        /// SalvaResumosDeDFes writes that entry, so this throttles downloads between saved batches.
        /// </summary>
        public ApiResponseDTO AutorizaDownloadDeDFes(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                TransacaoRealizadaBO transacao = repositorio.TransacoesRealizadas.ConsultaUltimaTransacao("RESUMOS DE NFes", "INCLUSÃO");

                // For example, a latest inclusion 10 s ago gives false and one 20 s ago gives
                // true. Exactly 16 s gives false because the comparison is strict.
                TimeSpan intervaloMinimoEntreDownloads = new TimeSpan(0, 0, 16);

                bool isAutorizado = transacao == null ||
                                    (DateTime.Now - transacao.DataEHora) > intervaloMinimoEntreDownloads;

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(isAutorizado)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                // The DF-e endpoints also signal failure at HTTP level, with status 500 and the
                // message as the status description, alongside the usual failure envelope.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists NF-e summaries matching a FiltroResumosNFesDTO from the body, with HTTP 500 on
        /// failure like the other DF-e endpoints.
        /// </summary>
        public ApiResponseDTO ListaResumosDeDFes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                FiltroResumosNFesDTO dto = JsonConvert.DeserializeObject<FiltroResumosNFesDTO>(content);

                List<ResumoNFeDTO> resumos = new ResumoNFeReader().ListaResumos(dto);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(resumos)
                };
            }
            catch (Exception ex)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns one NF-e summary by id, serialized as the reader returns it.
        /// </summary>
        public ApiResponseDTO ConsultaResumoDeDFe(string sessionId, string idResumo)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                ResumoNFeDTO resumo = new ResumoNFeReader().ConsultaResumo(idResumo.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(resumo)
                };
            }
            catch (Exception ex)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns the last NSU stored for a destinatário CNPJ/CPF, which a DF-e download client
        /// can use as its starting point.
        /// </summary>
        public ApiResponseDTO ConsultaUltimoNsu(string sessionId, string cnpjCpfDoDestinatario)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                Repositorio repositorio = new Repositorio();

                ControleNsuBO controle = repositorio.ControlesNsu.ConsultaControleNsu(cnpjCpfDoDestinatario);

                // With no control row for this CNPJ/CPF, 15 zeros are returned. That is the same
                // width that SalvaUltimoNsu and SalvaResumosDeDFes store, so a new destinatário
                // starts from NSU zero.
                string ultimoNsu = controle == null ? new string('0', 15) : controle.UltimoNsu;

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ultimoNsu)
                };
            }
            catch (Exception ex)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Stores a destinatário's last NSU only if it moves forward. The body is a JSON string
        /// array of [cnpjCpf, nsu]. A new control row is created when none exists.
        /// </summary>
        public ApiResponseDTO SalvaUltimoNsu(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                int incluidos = 0;

                int comNotasFiscais = 0;

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<string> parametros = JsonConvert.DeserializeObject<List<string>>(content);

                // Parameters are positional: index 0 is the destinatário's CNPJ/CPF and index 1 is
                // the NSU. A list with fewer than two elements throws ArgumentOutOfRangeException,
                // which is reported as a failure.
                string cnpjCpfDoDestinatario = parametros[0];

                string ultimoNsu = parametros[1];

                ControleNsuBO controle = repositorio.ControlesNsu.ConsultaControleNsu(cnpjCpfDoDestinatario);

                if (controle == null)
                {
                    controle = new ControleNsuBO {CnpjCpfDestinatario = cnpjCpfDoDestinatario};

                }

                // A Repositorio already on the loaded control is kept, and this request's
                // Repositorio is supplied only when the control has none.
                controle.Repositorio = controle.Repositorio ?? repositorio;

                // The comparison is numeric, so padding does not matter. For example, '123'
                // against a stored '000000000000100' advances and is stored as '000000000000123'.
                // '90' leaves the stored value unchanged, and nothing is written.
                if (ultimoNsu.ToLong() > controle.UltimoNsu.ToLong())
                {
                    controle.UltimoNsu = ultimoNsu.PadLeft(15, '0');

                    repositorio.ControlesNsu.SalvaControleNsu(controle);
                    repositorio.SubmitChanges();
                }

                WorkingUnit.CommitTransaction();

                List<int> retorno = new List<int>() {incluidos, comNotasFiscais};

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(retorno)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Stores a batch of DF-e distribution entries in three passes: NF-e summaries by access
        /// key, export-registration events attached to outbound invoices, and raw DF-e events by
        /// NSU. It then advances the destinatário's NSU control to MaxNSU. Each pass flushes on its
        /// own, all inside one transaction. The response is [entries walked in the event pass,
        /// entries carrying a full NF-e].
        /// </summary>
        public ApiResponseDTO SalvaResumosDeDFes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                int incluidos = 0;

                int comNotasFiscais = 0;

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                ResumosNFeDTO dto = JsonConvert.DeserializeObject<ResumosNFeDTO>(content);

                // Every entry except export registrations takes part in the summary pass,
                // including other event types. Those can still update a stored summary with the
                // same access key.
                IEnumerable<ResumoNFeDTO> resumosANovo = dto.Resumos.Where(r => r.TipoDeEvento == null || r.TipoDeEvento != TipoDeEventoNFeVO.AverbacaoDeExportacao.Codigo);

                if (resumosANovo.Any())
                {
                    // Only plain summaries (no event type) seed the lookup of stored summaries,
                    // and Distinct removes repeated keys. ToDictionary throws ArgumentException if
                    // the store returns two summaries with one key, which fails the whole batch.
                    List<string> chavesDeAcesso = resumosANovo.Where(r => r.TipoDeEvento == null).Select(r => r.ChaveDeAcesso).Distinct().ToList();

                    Dictionary<string, ResumoNFeBO> resumosPorChave = chavesDeAcesso.Any()
                        ? repositorio.ResumosNFes.ListaResumosUsandoChaveDeAcesso(chavesDeAcesso).ToDictionary(r => r.ChaveDeAcesso)
                        : new Dictionary<string, ResumoNFeBO>();

                    // Entries are processed in ascending Nsu order, which is numeric order for
                    // equal-width zero-padded NSU strings. So when one key appears several times,
                    // the highest NSU is applied last.
                    foreach (ResumoNFeDTO resumo in resumosANovo.OrderBy(r => r.Nsu))
                    {
                        if (resumosPorChave.ContainsKey(resumo.ChaveDeAcesso))
                        {
                            ResumoNFeBO resumoEmBD = resumosPorChave[resumo.ChaveDeAcesso];

                            // Stale entries are skipped. With a stored NSU of 500, an incoming 480
                            // without the full NF-e is ignored. An incoming 480 that carries the
                            // NF-e still updates, as does any incoming 501.
                            if (resumo.Nsu.ToLong() <= resumoEmBD.Nsu.ToLong() && !resumo.IsContemNFe) continue;

                            resumoEmBD.Atualiza(resumo);
                        }
                        else
                        {
                            // An unknown key creates a summary only for the schemas resNFe or
                            // procNFe. Event entries whose access key is neither stored nor
                            // earlier in this batch are dropped here.
                            bool isResumoDeNFe = resumo.TipoDeSchema == "resNFe" || resumo.TipoDeSchema == "procNFe";

                            if (!isResumoDeNFe) continue;

                            ResumoNFeBO novoResumo = new ResumoNFeBO();

                            novoResumo.Atualiza(resumo);

                            // The new summary is added to the dictionary so that a later entry
                            // with the same key updates this object instead of creating a second
                            // one.
                            resumosPorChave.Add(novoResumo.ChaveDeAcesso, novoResumo);
                        }

                        // Counts entries carrying the full NF-e that were created or applied.
                        // Skipped entries leave the loop before reaching this line.
                        if (resumo.IsContemNFe) comNotasFiscais++;
                    }

                    // Saves every summary in the dictionary, including loaded ones whose entries
                    // were skipped. All of their ids are audited under 'RESUMOS DE NFes' INCLUSÃO,
                    // the entry that AutorizaDownloadDeDFes times its throttle against.
                    repositorio.ResumosNFes.SalvaResumos(resumosPorChave.Values);
                    repositorio.SubmitChanges();

                    new TransacaoRealizadaService().Salva(sessionId, "RESUMOS DE NFes", "INCLUSÃO", resumosPorChave.Values.Select(r => r.Id));
                }

                // Export-registration events are attached to the matching outbound invoice rather
                // than to a summary.
                List<ResumoNFeDTO> averbacoesDeExportacao = dto.Resumos.Where(r => r.TipoDeEvento != null && r.TipoDeEvento == TipoDeEventoNFeVO.AverbacaoDeExportacao.Codigo).ToList();

                if (averbacoesDeExportacao.Any())
                {
                    List<string> chaves = averbacoesDeExportacao.Select(r => r.ChaveDeAcesso).Distinct().ToList();

                    // Invoices are looked up once by the distinct access keys. Events whose key
                    // has no invoice are skipped in the loop.
                    Dictionary<string, NotaFiscalDeSaidaBO> notasFiscais = repositorio.NotasFiscaisDeSaida.Lista(chaves).ToDictionary(n => n.ChaveDeAcesso);

                    foreach (ResumoNFeDTO resumo in averbacoesDeExportacao)
                    {

                        Debug.WriteLine(resumo.ChaveDeAcesso + " - " + resumo.TipoDeEvento);
                        if (!notasFiscais.ContainsKey(resumo.ChaveDeAcesso)) continue;

                        NotaFiscalDeSaidaBO notaFiscal = notasFiscais[resumo.ChaveDeAcesso];

                        // The invoice builds the event record from the entry. The records are
                        // staged one by one and flushed once after the loop.
                        NotaFiscalDeSaidaBO.Evento evento = notaFiscal.RegistraAverbacaoDeExportacao(resumo);

                        repositorio.NotasFiscaisDeSaida.SalvaEvento(evento);
                    }

                    repositorio.SubmitChanges();
                }

                if (dto.Resumos.Any())
                {
                    List<EventoDFeBO> novosEventos = new List<EventoDFeBO>();

                    // The existing-event lookup uses the NSUs of every entry the loop below walks.
                    List<string> nsus = dto.Resumos.Select(r => r.Nsu).Distinct().ToList();

                    // The first entry's destinatário scopes the lookup of stored events, so the
                    // code treats a batch as belonging to a single CNPJ/CPF.
                    string cnpjCpfDestinatario = dto.Resumos.First().CnpjCpfDestinatario;

                    Dictionary<string, EventoDFeBO> eventosPorNsu = nsus.Any()
                        ? repositorio.EventosDFe.ListaEventos(cnpjCpfDestinatario, nsus).ToDictionary(e => e.Nsu)
                        : new Dictionary<string, EventoDFeBO>();

                    foreach (ResumoNFeDTO resumo in dto.Resumos)
                    {
                        // A new EventoDFeBO is created only for NSUs not found among the stored
                        // events of this destinatário.
                        if (!eventosPorNsu.ContainsKey(resumo.Nsu))
                        {
                            EventoDFeBO evento = new EventoDFeBO();

                            evento.Atualiza(resumo);

                            novosEventos.Add(evento);
                        }

                        // incluidos counts every entry walked, new or already stored. For example,
                        // 10 entries of which 3 were already known still report 10.
                        incluidos++;
                    }

                    repositorio.EventosDFe.SalvaEventos(novosEventos);
                    repositorio.SubmitChanges();
                }

                string cnpjCpfDoDestinatario = dto.Resumos.First().CnpjCpfDestinatario;

                // The control row is looked up by the first entry's CNPJ/CPF, the same key the
                // event pass used.
                ControleNsuBO controle = repositorio.ControlesNsu.ConsultaControleNsu(cnpjCpfDoDestinatario);

                if (controle == null)
                {
                    controle = new ControleNsuBO {CnpjCpfDestinatario = cnpjCpfDoDestinatario};
                }

                // A Repositorio already on the loaded control is kept, and a newly created control
                // receives this request's Repositorio.
                controle.Repositorio = controle.Repositorio ?? repositorio;

                // The NSU only advances. For example, a MaxNSU of 4567 over a stored
                // '000000000004000' is written as '000000000004567', the 15-digit format shared
                // with SalvaUltimoNsu.
                if (dto.MaxNSU > controle.UltimoNsu.ToLong())
                {
                    controle.UltimoNsu = dto.MaxNSU.ToString("000000000000000");

                    repositorio.ControlesNsu.SalvaControleNsu(controle);
                    repositorio.SubmitChanges();
                }

                WorkingUnit.CommitTransaction();

                // Sent as a two-element JSON array, [incluidos, comNotasFiscais].
                List<int> retorno = new List<int>() {incluidos, comNotasFiscais};

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(retorno)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Records the destinatário's manifestation on one stored NF-e summary. The body carries
        /// the summary id and a manifestation code. RegistraManifestacao applies the code, and the
        /// change is flushed and audited with the manifestation type's name.
        /// </summary>
        public ApiResponseDTO RegistraManifestacaoDoDestinatarioDeDFe(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                RegistroDeManifestacaoDoDestinatarioDTO dto = JsonConvert.DeserializeObject<RegistroDeManifestacaoDoDestinatarioDTO>(content);

                ResumoNFeBO resumo = repositorio.ResumosNFes.ConsultaResumo(dto.IdResumo);

                // A missing summary stops the request before any change.
                if (resumo == null) throw new Exception("Resumo da NFe não encontrado!");

                resumo.RegistraManifestacao(dto.CodigoManifestacao);

                repositorio.ResumosNFes.SalvaResumo(resumo);
                repositorio.SubmitChanges();

                // The name is resolved from the code now stored on the summary, after
                // RegistraManifestacao has applied it.
                new TransacaoRealizadaService().Salva(sessionId, "RESUMOS DE NFes", "MANIFESTAÇÃO DO DESTINATÁRIO", resumo.Id, TipoDeManifestacaoDoDestinatarioVO.Tipo(resumo.CodigoManifestacao).Nome);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Receives a zip of NF-e XML files inside a JSON envelope and attaches each XML to its
        /// summary by access key. Summaries that already hold XML are left alone. Keys without a
        /// summary get a new one built from the XML's header, issuer, recipient and totals. All
        /// changes are flushed together and audited once.
        /// </summary>
        public ApiResponseDTO ArmazenaXmls(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                NFeDeserializer deserializer = new NFeDeserializer();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                EnvelopeDTO envelopeDTO = JsonConvert.DeserializeObject<EnvelopeDTO>(content);

                // The envelope's payload is read as bytes. The zip is opened in memory with
                // leaveOpen false, so disposing the archive also closes this stream.
                MemoryStream ms = new MemoryStream(envelopeDTO.DadosAsByteArray);

                using (ZipArchive zipArchive = new ZipArchive(ms, ZipArchiveMode.Read, false))
                {
                    Dictionary<string, TNFeInfNFe> xmlsPorChave = new Dictionary<string, TNFeInfNFe>();
                    Dictionary<string, string> arquivosPorChave = new Dictionary<string, string>();

                    foreach (ZipArchiveEntry zipEntry in zipArchive.Entries)
                    {
                        // Each entry is read as UTF-8 with BOM detection. Only this exact XML
                        // declaration text is stripped before deserializing, and a declaration
                        // written any other way stays in the text.
                        Stream s = zipEntry.Open();
                        using StreamReader arquivoXmlReader = new StreamReader(s, Encoding.UTF8, true);
                        string xml = arquivoXmlReader.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");

                        var deserialized = deserializer.Deserialize(xml.ToMemoryStream());

                        // Entries that do not deserialize to TNFeInfNFe are ignored.
                        if (deserialized.GetType() != typeof(TNFeInfNFe)) continue;

                        TNFeInfNFe infNFe = deserialized as nfe400.TNFeInfNFe;

                        // The Id attribute carries an 'NFe' prefix before the access key. Removing
                        // it gives the bare key that summaries are stored under.
                        string chaveDeAcesso = infNFe.Id.Replace("NFe", "");

                        // When the zip holds the same key more than once, the first file wins.
                        if (!xmlsPorChave.ContainsKey(chaveDeAcesso))
                        {
                            xmlsPorChave.Add(chaveDeAcesso, infNFe);
                            arquivosPorChave.Add(chaveDeAcesso, xml);
                        }
                    }

                    // Stored summaries for all keys found are loaded in one query.
                    Dictionary<string, ResumoNFeBO> resumosPorChave = repositorio.ResumosNFes.ListaResumosUsandoChaveDeAcesso(xmlsPorChave.Keys).ToDictionary(r => r.ChaveDeAcesso);

                    List<ResumoNFeBO> resumosAAlterar = new List<ResumoNFeBO>();

                    foreach (KeyValuePair<string, TNFeInfNFe> kvp in xmlsPorChave)
                    {
                        if (!arquivosPorChave.ContainsKey(kvp.Key)) continue;

                        string xml = arquivosPorChave[kvp.Key];

                        if (resumosPorChave.ContainsKey(kvp.Key))
                        {
                            ResumoNFeBO resumo = resumosPorChave[kvp.Key];

                            // A summary that already has its XML is left untouched, so sending the
                            // same file again has no effect on it.
                            if (!string.IsNullOrWhiteSpace(resumo.ArquivoXml)) continue;

                            resumo.ArquivoXml = xml;
                            // The receipt date is the date part of dhEmi. Invoice number, series,
                            // recipient state registration and nature of operation are also copied
                            // from the XML.
                            resumo.DataDoRecebimento = Convert.ToDateTime(kvp.Value.ide.dhEmi).Date;
                            resumo.NumeroNotaFiscal = kvp.Value.ide.nNF;
                            resumo.SerieNotaFiscal = kvp.Value.ide.serie;
                            resumo.InscricaoEstadualDestinatario = kvp.Value.dest.IE;
                            resumo.NaturezaDaOperacao = kvp.Value.ide.natOp;

                            resumosAAlterar.Add(resumo);
                        }
                        else
                        {
                            // Summaries built from XML get an NSU of 15 zeros, operation type 0,
                            // manifestation code 0 and status Autorizada. The issuer's CNPJ or CPF
                            // is chosen by the emit choice element, leaving the other null. vNF
                            // has its dot replaced by a comma before Convert.ToDecimal, which
                            // parses with the current culture. For example, '1234.50' becomes
                            // '1234,50'.
                            ResumoNFeBO novoResumo = new ResumoNFeBO
                            {
                                Uid = Guid.NewGuid(),
                                Nsu = "000000000000000",
                                ChaveDeAcesso = kvp.Key,
                                Cnpj = kvp.Value.emit.ItemElementName == ItemChoiceType2.CNPJ ? kvp.Value.emit.Item : null,
                                Cpf = kvp.Value.emit.ItemElementName == ItemChoiceType2.CPF ? kvp.Value.emit.Item : null,
                                RazaoSocial = kvp.Value.emit.xNome,
                                InscricaoEstadual = kvp.Value.emit.IE,
                                DataDeEmissao = Convert.ToDateTime(kvp.Value.ide.dhEmi).Date,
                                TipoDeOperacao = 0,
                                Valor = Convert.ToDecimal(kvp.Value.total.ICMSTot.vNF.Replace(".", ",")),
                                DigestValue = null,
                                DataDoRecebimento = Convert.ToDateTime(kvp.Value.ide.dhEmi).Date,
                                SituacaoNFe = SituacaoNFeVO.Autorizada.Codigo,
                                CodigoManifestacao = 0,
                                CnpjCpfDestinatario = kvp.Value.dest.Item,
                                ArquivoXml = xml,
                                NumeroNotaFiscal = kvp.Value.ide.nNF,
                                SerieNotaFiscal = kvp.Value.ide.serie,
                                InscricaoEstadualDestinatario = kvp.Value.dest.IE,
                                NaturezaDaOperacao = kvp.Value.ide.natOp
                            };

                            // Registered in the dictionary so the lookup stays in step with the
                            // objects being saved.
                            resumosPorChave.Add(novoResumo.ChaveDeAcesso, novoResumo);

                            resumosAAlterar.Add(novoResumo);
                        }
                    }

                    // The flush happens only when at least one summary was created or changed.
                    if (resumosAAlterar.Any())
                    {
                        repositorio.ResumosNFes.SalvaResumos(resumosAAlterar);
                        repositorio.SubmitChanges();
                    }

                    // Logged once with object id 0 for the whole zip. Nothing is logged when every
                    // key already had its XML.
                    if (resumosAAlterar.Any()) new TransacaoRealizadaService().Salva(sessionId, "RESUMOS DE NFes", "ARMAZENAMENTO DE XML", 0);

                    // The commit and the return happen inside the using block, so the archive is
                    // disposed after the transaction ends.
                    WorkingUnit.CommitTransaction();

                    return new ApiResponseDTO
                    {
                        IsSucesso = true
                    };
                }
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists the NSUs that EventoDFeReader reports as absent for a company, so a client can
        /// request those gaps.
        /// </summary>
        public ApiResponseDTO ListaNsusAusentes(string sessionId, string idEmpresa)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                List<string> nsusAusentes = new EventoDFeReader().ListaNsusAusentes(idEmpresa.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(nsusAusentes)
                };
            }
            catch (Exception ex)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists inbound invoices for a period. Both dates use ToDateTime without .Value, so either
        /// bound may be absent. The two posting flags go through ToBool and are passed to the
        /// reader in order.
        /// </summary>
        public ApiResponseDTO ListaNotasFiscaisDeEntrada(string sessionId, string dataDeEntradaInicial, string dataDeEntradaFinal, string lancadasEmContasAPagar, string naoLancadasEmContasAPagar)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                NotasFiscaisDeEntradaDTO notasFiscaisDeEntrada = new NotasFiscaisDeEntradaReader().ListaNotas(dataDeEntradaInicial.ToDateTime(), dataDeEntradaFinal.ToDateTime(), lancadasEmContasAPagar.ToBool(), naoLancadasEmContasAPagar.ToBool());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(notasFiscaisDeEntrada)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Free-text search over inbound invoices. The body is an ArgumentosParaBuscaDTO handed to
        /// the reader's other ListaNotas overload.
        /// </summary>
        public ApiResponseDTO ListaNotasFiscaisDeEntradaContendo(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                ArgumentosParaBuscaDTO argumentos = JsonConvert.DeserializeObject<ArgumentosParaBuscaDTO>(content);

                NotasFiscaisDeEntradaDTO notasFiscaisDeEntrada = new NotasFiscaisDeEntradaReader().ListaNotas(argumentos);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(notasFiscaisDeEntrada)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Removes the link between a supplier invoice and what it generated in finance. For an
        /// advance write-off, the advance and its accounting entries are deleted. For an
        /// accounts-payable link, an unpaid title is deleted only if no other invoice shares it.
        /// The integration record is always deleted when the request succeeds. The audit entry is
        /// invoice-level, with an added title snapshot when a payable was involved.
        /// </summary>
        public ApiResponseDTO ExcluiIntegracaoDeNotaFiscalDeEntrada(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                ExclusaoDTO dto = JsonConvert.DeserializeObject<ExclusaoDTO>(content);

                // Only the first id of the ExclusaoDTO is used. An empty Ids list makes First
                // throw, which is reported as a failure.
                int idIntegracao = dto.Ids.First();

                IntegracaoDeNotaFiscalDeFornecedorBO integracao = repositorio.IntegracoesDeNotasFiscaisDeFornecedores.ConsultaIntegracao(idIntegracao);

                if (integracao == null) throw new Exception("Integração não encontrada!");

                integracao.Repositorio = repositorio;

                // This applies only to advance write-offs that point at an object. An advance that
                // is no longer found is skipped silently.
                if (integracao.IdObjeto > 0 && integracao.TipoDeIntegracao == "BAIXA DE ADIANTAMENTO")
                {
                    AdiantamentoAFornecedorBO adiantamento = repositorio.AdiantamentosAFornecedores.Consulta(integracao.IdObjeto);

                    if (adiantamento != null)
                    {
                        adiantamento.Repositorio = repositorio;

                        // The advance's accounting entries are deleted before the advance itself.
                        repositorio.LancamentosContabeis.Exclui("Adiantamento", adiantamento.Id);

                        repositorio.AdiantamentosAFornecedores.Exclui(adiantamento.Id);
                    }
                }

                ContaAPagarBO conta = null;

                if (integracao.TipoDeIntegracao == "CONTA A PAGAR")
                {
                    conta = repositorio.ContasAPagar.Consulta(integracao.IdObjeto);

                    if (conta == null) throw new Exception("Conta a pagar não encontrada!");

                    conta.Repositorio = repositorio;

                    // Any payment on the title blocks the whole removal, including the integration
                    // record.
                    if (conta.Pagamentos.Any()) throw new Exception("Operação não permitida para títulos pagos!");

                    List<IntegracaoDeNotaFiscalDeFornecedorBO> integracoes = repositorio.IntegracoesDeNotasFiscaisDeFornecedores.ListaIntegracoesDaContaAPagar(conta.Id);

                    // The payable is deleted only when every integration pointing at it belongs to
                    // this invoice. For example, integrations for invoices 5 and 5 remove it.
                    // Integrations for 5 and 8 keep it, and only this integration is deleted.
                    if (integracoes.All(i => i.IdNotaFiscal == integracao.IdNotaFiscal)) repositorio.ContasAPagar.ExcluiContaAPagar(conta.Id);
                }

                repositorio.IntegracoesDeNotasFiscaisDeFornecedores.ExcluiIntegracao(idIntegracao);

                repositorio.SubmitChanges();

                // conta stays null for every type other than CONTA A PAGAR, including advance
                // write-offs, and those get just the invoice-level entry with the optional
                // justification.
                if (conta == null) new TransacaoRealizadaService().Salva(sessionId, "NOTAS FISCAIS DE FORNECEDORES", "EXCLUSÃO DE CONTA A PAGAR", integracao.IdNotaFiscal, dto.Justificativa?.Texto);
                else
                {
                    // Builds a multi-line snapshot of the title for the audit. Optional fields
                    // appear only when filled. Amounts use the current culture's separators, for
                    // example 'Valor principal: 1,234.50'.
                    StringBuilder descricaoDoRegistro = new StringBuilder();

                    descricaoDoRegistro.AppendLine($"Emissão: {conta.DataEmissao:dd/MM/yyyy}");
                    descricaoDoRegistro.AppendLine($"Vencimento: {conta.DataVencimento:dd/MM/yyyy}");
                    descricaoDoRegistro.AppendLine("Fornecedor: " + conta.Fornecedor.Nome);
                    if (!string.IsNullOrWhiteSpace(conta.NumeroDocumento)) descricaoDoRegistro.AppendLine("Documento: " + conta.NumeroDocumento);
                    if (!string.IsNullOrWhiteSpace(conta.NumeroParcela)) descricaoDoRegistro.AppendLine("Parcela: " + conta.NumeroParcela);
                    if (!string.IsNullOrWhiteSpace(conta.Observacoes)) descricaoDoRegistro.AppendLine("Observações: " + conta.Observacoes);
                    descricaoDoRegistro.AppendLine($"Valor principal: {conta.ValorPrincipal:#,##0.00}");
                    if (conta.ValorDosJurosProvisionados > 0) descricaoDoRegistro.AppendLine($"Provisão de juros: {conta.ValorDosJurosProvisionados:#,##0.00}");
                    if (!string.IsNullOrWhiteSpace(dto.Justificativa?.Texto)) descricaoDoRegistro.AppendLine("Justificativa: " + dto.Justificativa.Texto);

                    // The payables entry is written first, then the invoice entry, both before the
                    // commit.
                    new TransacaoRealizadaService().Salva(sessionId, "CONTAS A PAGAR", "EXCLUSÃO", conta.Id, descricaoDoRegistro.ToString());
                    new TransacaoRealizadaService().Salva(sessionId, "NOTAS FISCAIS DE FORNECEDORES", "EXCLUSÃO DE CONTA A PAGAR", integracao.IdNotaFiscal, dto.Justificativa?.Texto);
                }

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };

            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };

            }
            finally
            {
                WorkingUnit.FinalizeWork();

            }
        }

        /// <summary>
        /// dataLimite is required (.Value), while the company, supplier and invoice ids are
        /// converted with ToInt before being passed to the reader.
        /// </summary>
        public ApiResponseDTO ListaCuponsFiscaisNaoAcobertados(string sessionId, string idEmpresa, string idFornecedor, string dataLimite, string idNota)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                NotasFiscaisDeEntradaDTO cuponsFiscais = new NotasFiscaisDeEntradaReader().ListaCuponsFiscaisNaoAcobertados(idEmpresa.ToInt(), idFornecedor.ToInt(), dataLimite.ToDateTime().Value, idNota.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(cuponsFiscais)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists purchase freights. The two flags go through ToBool and choose which groups the
        /// reader includes.
        /// </summary>
        public ApiResponseDTO ListaFretesDeCompras(string sessionId, string incluirFretesALiquidar, string incluirFretesLiquidados)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                FretesDeComprasDTO fretes = new FretesDeComprasReader().ListaFretes(incluirFretesALiquidar.ToBool(), incluirFretesLiquidados.ToBool());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(fretes)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// The same reader as the freight listing above, but selecting by a JSON id array from the
        /// body.
        /// </summary>
        public ApiResponseDTO ListaFretesDeComprasIdentificados(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                FretesDeComprasDTO dto = new FretesDeComprasReader().ListaFretes(ids);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(dto)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// The body carries a supplier id, a class and a list of values, which are passed unchanged
        /// to EquivalenciaFornecedorReader.
        /// </summary>
        public ApiResponseDTO ListaEquivalenciasDeFornecedorPorClasseEValor(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                EquivalenciasDeFornecedorPorClasseEValorRequest request = JsonConvert.DeserializeObject<EquivalenciasDeFornecedorPorClasseEValorRequest>(content);

                List<EquivalenciaFornecedorDTO> requisicoes = new EquivalenciaFornecedorReader().ListaEquivalencias(request.IdFornecedor, request.Classe, request.Valores);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(requisicoes)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }

        }

        /// <summary>
        /// Creates or updates a service measurement and, when it ends up pending, raises an
        /// approval for it against its purchase order's company. The measurement is flushed first
        /// so it has an Id. The DTO is then updated with that Id and TimeStamp before
        /// AprovacaoBuilder.GeraMedicaoAcimaDaContratada builds the approval. Everything is audited
        /// and committed together.
        /// </summary>
        public ApiResponseDTO SalvaMedicaoDeServico(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                // The user comes from the session, and its Id is recorded on any approval created
                // below.
                UsuarioDTO usuario = SessionController.GetSession(sessionId).Usuario;

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                MedicaoDeServicoDTO dto = JsonConvert.DeserializeObject<MedicaoDeServicoDTO>(content);

                MedicaoDeServicoBO medicao = dto.Id == 0 ? new MedicaoDeServicoBO() : repositorio.MedicoesDeServicos.ConsultaMedicao(dto.Id);

                if (medicao == null) throw new Exception("Medição não encontrada!");

                // This is chosen from the body before saving, because medicao.Id changes on the
                // first flush.
                string operacao = dto.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO";

                medicao.Repositorio = repositorio;

                medicao.Atualiza(dto);

                repositorio.MedicoesDeServicos.SalvaMedicao(medicao);

                // The first flush gives a new measurement its Id, which the approval below must
                // reference.
                repositorio.SubmitChanges();

                // IsPendente is read after Atualiza and the flush. Only then is an approval
                // raised.
                if (medicao.IsPendente)
                {
                    OrdemDeCompraBO ordemDeCompra = repositorio.OrdensDeCompras.Consulta(dto.IdOrdemDeCompra);

                    // A missing purchase order aborts after the measurement was flushed, and the
                    // rollback removes it again.
                    if (ordemDeCompra == null) throw new Exception("Ordem de compra não encontrada!");

                    ordemDeCompra.Repositorio = repositorio;

                    // The DTO is updated with the saved Id and TimeStamp before it is handed to
                    // the builder, so the approval carries the stored measurement's identity.
                    dto.Id = medicao.Id;

                    dto.TimeStamp = medicao.TimeStamp;

                    AprovacaoBO aprovacao = new AprovacaoBuilder().GeraMedicaoAcimaDaContratada(ordemDeCompra.IdEmpresa, usuario.Id, medicao.Id, dto);

                    repositorio.Aprovacoes.IncluiAprovacao(aprovacao);

                    repositorio.SubmitChanges();                    
                }

                new TransacaoRealizadaService().Salva(sessionId, "MEDIÇÕES DE SERVIÇOS", operacao, medicao.Id);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(medicao.Identificador)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns one service measurement DTO by id.
        /// </summary>
        public ApiResponseDTO ConsultaMedicaoDeServico(string sessionId, string idMedicao)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                MedicaoDeServicoDTO medicao = new MedicaoDeServicoReader().ConsultaMedicao(idMedicao.ToInt());

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(medicao)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes a batch of service measurements given as a JSON id array. Every id must exist,
        /// and none may already be linked to inbound invoice items. Otherwise nothing is deleted.
        /// </summary>
        public ApiResponseDTO ExcluiMedicoes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                List<int> ids = JsonConvert.DeserializeObject<List<int>>(content);

                // Loaded through the read-side DTOs, which expose ItensDeNotasFiscais for the
                // check below.
                List<MedicaoDeServicoDTO> medicoes = new MedicaoDeServicoReader().ListaMedicoes(ids);

                if (medicoes.Count != ids.Count) throw new Exception("Medição não encontrada!");

                // For example, if one of three measurements has an invoice item, the whole batch
                // is refused.
                if (medicoes.Any(m => m.ItensDeNotasFiscais.Any())) throw new Exception("Operação não permitida para medições já associadas a notas fiscais de entrada!");

                repositorio.MedicoesDeServicos.ExcluiMedicoes(ids);

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "MEDIÇÕES DE SERVIÇOS", "EXCLUSÃO", ids);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Saves a transport document and then regenerates what depends on it, in order: the
        /// accounting entry, then the delivery record. The document is flushed first, so later
        /// steps have its Id. On edit, the old accounting entries and deliveries are deleted before
        /// new ones are built. The delivered-quantity check runs last, and a throw from it rolls
        /// back all of the above.
        /// </summary>
        public ApiResponseDTO SalvaConhecimentoDeTransporte(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                ConhecimentoDeTransporteDTO dto = JsonConvert.DeserializeObject<ConhecimentoDeTransporteDTO>(content);

                ConhecimentoDeTransporteBO conhecimento = dto.Id == 0 ? new ConhecimentoDeTransporteBO() : repositorio.ConhecimentosDeTransporte.ConsultaConhecimento(dto.Id);

                if (conhecimento == null) throw new Exception("Conhecimento de transporte não encontrado!");

                conhecimento.Repositorio = repositorio;

                conhecimento.Atualiza(dto);

                repositorio.ConhecimentosDeTransporte.SalvaConhecimento(conhecimento);

                repositorio.SubmitChanges();

                // On edit, earlier 'FreteDeVenda' accounting entries for this document are deleted
                // before the new entry is generated, so entries are replaced rather than added to.
                if (dto.Id > 0) repositorio.LancamentosContabeis.Exclui("FreteDeVenda", conhecimento.Id);

                // Contabiliza runs after the first flush, so the document has its Id. Valida
                // throws on an invalid entry before anything is staged.
                LancamentoContabilBO lancamentoContabil = conhecimento.Contabiliza(dto.ClassificacaoContabil);

                lancamentoContabil.Valida();

                repositorio.LancamentosContabeis.Salva(lancamentoContabil);

                repositorio.SubmitChanges();

                // Deliveries tied to this document are deleted and rebuilt. GeraEntrega may return
                // null, which leaves none.
                repositorio.EntregasDeCompras.ExcluiEntregasDoConhecimentoDeTransporte(conhecimento.Id);

                EntregaDeCompraBO entrega = conhecimento.GeraEntrega();

                if (entrega != null)
                {
                    repositorio.EntregasDeCompras.Salva(entrega);
                    repositorio.SubmitChanges();

                    // This runs after the new delivery is flushed. A throw from it rolls back the
                    // document, its accounting entry and the delivery.
                    entrega.ItemDeOrdemDeCompra.ValidaQuantidadeEntregue();
                }

                string operacao = dto.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO";

                new TransacaoRealizadaService().Salva(sessionId, "CONHECIMENTOS DE TRANSPORTE", operacao, conhecimento.Id);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(conhecimento.Identificador)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns the quotation maps arranged as a tree by MapasDeCotacoesReader.ListaArvore.
        /// </summary>
        public ApiResponseDTO ListaArvoreDeMapasDeCotacoes(string sessionId)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                ArvoreDeMapasDeCotacoesDTO dtos = new MapasDeCotacoesReader().ListaArvore();

                return new ApiResponseDTO
                {
                    Dados = JsonConvert.SerializeObject(dtos),
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists quotation maps of one year, converted from URI text with ToInt.
        /// </summary>
        public ApiResponseDTO ListaMapasDeCotacoesDoAno(string sessionId, string ano)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                MapasDeCotacoesDTO dtos = new MapasDeCotacoesReader().ListaMapasDoAno(ano.ToInt());

                return new ApiResponseDTO
                {
                    Dados = JsonConvert.SerializeObject(dtos),
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists quotation maps of one month. The year and the month each come from the URI as
        /// text.
        /// </summary>
        public ApiResponseDTO ListaMapasDeCotacoesDoMes(string sessionId, string ano, string mes)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                MapasDeCotacoesDTO dtos = new MapasDeCotacoesReader().ListaMapasDoMes(ano.ToInt(), mes.ToInt());

                return new ApiResponseDTO
                {
                    Dados = JsonConvert.SerializeObject(dtos),
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Returns one quotation map DTO by id.
        /// </summary>
        public ApiResponseDTO ConsultaMapaDeCotacoes(string sessionId, string idMapa)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                MapaDeCotacoesDTO dto = new MapaDeCotacoesReader().ConsultaMapa(idMapa.ToInt());

                return new ApiResponseDTO
                {
                    Dados = JsonConvert.SerializeObject(dto),
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Creates or updates a quotation map. An Id of 0 in the body builds a new
        /// MapaDeCotacoesBO, and any other Id must match a stored map. The map is updated from the
        /// DTO, flushed, audited as INCLUSÃO or ALTERAÇÃO, and returned as its Identificador.
        /// </summary>
        public ApiResponseDTO SalvaMapaDeCotacoes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                MapaDeCotacoesDTO dto = JsonConvert.DeserializeObject<MapaDeCotacoesDTO>(content);

                MapaDeCotacoesBO mapa = dto.Id == 0 ? new MapaDeCotacoesBO() : repositorio.MapasDeCotacoes.ConsultaMapa(dto.Id);

                if (mapa == null) throw new Exception("Mapa não encontrado!");

                mapa.Repositorio = repositorio;

                mapa.Atualiza(dto);

                repositorio.MapasDeCotacoes.SalvaMapa(mapa);

                repositorio.SubmitChanges();

                // Taken from the body's Id, because mapa.Id is already set for a new map after the
                // flush.
                string operacao = dto.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO";

                new TransacaoRealizadaService().Salva(sessionId, "MAPAS DE COTAÇÕES", operacao, mapa.Id);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(mapa.Identificador)
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes one quotation map whose id is the bare JSON integer body. This method passes the
        /// id straight to ExcluiMapa, with no existence check of its own.
        /// </summary>
        public ApiResponseDTO ExcluiMapaDeCotacoes(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                int id = JsonConvert.DeserializeObject<int>(content);

                repositorio.MapasDeCotacoes.ExcluiMapa(id);

                repositorio.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "MAPAS DE COTAÇÕES", "EXCLUSÃO", id);

                WorkingUnit.CommitTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = true
                };
            }
            catch (Exception ex)
            {
                WorkingUnit.RollbackTransaction();

                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Builds a purchase order from one supplier's quotes in a map, without a transaction and
        /// without saving anything. The result is an OrdemDeCompraDTO, the same type
        /// SalvaOrdemDeCompra accepts.
        /// </summary>
        public ApiResponseDTO GeraOrdemDeCompra(string sessionId, Stream inputStream)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                Repositorio repositorio = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);

                string content = reader.ReadToEnd();

                MapaDeCotacoesDTO.FornecedorDTO dto = JsonConvert.DeserializeObject<MapaDeCotacoesDTO.FornecedorDTO>(content);

                MapaDeCotacoesBO mapa = repositorio.MapasDeCotacoes.ConsultaMapa(dto.IdMapa);

                // The error names the map id, for example 'Mapa de cotações 15 não encontrado!'.
                if (mapa == null) throw new Exception($"Mapa de cotações {dto.IdMapa} não encontrado!");

                mapa.Repositorio = repositorio;

                // The body's supplier id selects which supplier's quotes the map turns into the
                // order.
                OrdemDeCompraDTO ordem = mapa.GeraOrdemDeCompra(dto.IdFornecedor);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(ordem)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Lists fleet purchases in a period. Both dates are required, and a null from ToDateTime
        /// makes .Value throw, which is reported as a failure.
        /// </summary>
        public ApiResponseDTO ListaComprasFrotas(string sessionId, string dataInicial, string dataFinal)
        {
            SessionController.ValidateSession(sessionId);

            try
            {
                WorkingUnit.Init(sessionId);

                List<CompraFrotasDTO> lista = new ComprasFrotasReader().ListaCompras(dataInicial.ToDateTime().Value, dataFinal.ToDateTime().Value);

                return new ApiResponseDTO
                {
                    IsSucesso = true,
                    Dados = JsonConvert.SerializeObject(lista)
                };
            }
            catch (Exception ex)
            {
                return new ApiResponseDTO
                {
                    IsSucesso = false,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

    }
}
