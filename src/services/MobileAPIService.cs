/*
 * Exposes the mobile API: a login that opens a session, read-only listings, and write operations
 * for input applications, stock withdrawals and returns, work-order time entries, closing work
 * orders and approving them. Request bodies arrive as JSON streams and are deserialized with
 * Newtonsoft.Json. Every session-bound method first calls SessionController.ValidateSession, then
 * WorkingUnit.Init, and ends with WorkingUnit.FinalizeWork in a finally block; write methods also
 * open a transaction and roll it back on any exception. A fresh Repositorio is handed to each
 * loaded business object, and domain work is flushed step by step with SubmitChanges before the
 * commit. Stock-card locks from FichaDeEstoqueLockControl are taken around stock changes and
 * released in finally.
 */
namespace GerenteRuralDataServices.services
{
    using BusinessObjects.service;
    using DataAccess.Context;
    using DataAccess.Reader;
    using DataTransfer.DTO;
    using DataTransfer.Events;
    using Domain.Administracao;
    using Domain.ControleAgricola;
    using Domain.ContabilidadeGerencial;
    using Domain.dto;
    using Domain.Estoques;
    using Domain.Evento;
    using Domain.interfaces;
    using Domain.PlanejamentoAgricola;
    using Newtonsoft.Json;
    using RemoteMobileDataTransfer.DTO;
    using RemoteMobileDataTransfer.Events;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;

    public class MobileAPIService : IMobileAPIService
    {
        /// <summary>
        /// Returns the executing assembly's version as text, for example four dot-separated
        /// numbers, so a client can check which service build it is talking to.
        /// </summary>
        public string ConsultaVersaoDoServico()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Trim();
        }

        /// <summary>
        /// Authenticates a device and returns a new session id, the permitted mobile feature ids
        /// and the number of approvals a work order needs. The result goes back inside
        /// ApiResponseMDTO.Dados as a JSON string, so the client deserializes twice. Errors never
        /// escape; they become IsSucesso = false with the exception message.
        /// </summary>
        public ApiResponseMDTO Login(Stream inputStream)
        {
            try
            {
                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                LoginRequestMDTO request = JsonConvert.DeserializeObject<LoginRequestMDTO>(resultadoDoPost);

                // There is no session yet, so the unit of work is opened with the database name
                // from the request alone, normalized the same way as in the credentials below.
                WorkingUnit.InitWithoutSession(request.DatabaseName.Trim().ToUpper());
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                OperationContext operationContext = OperationContext.Current;
                MessageProperties messageProperties = operationContext.IncomingMessageProperties;
                // The client IP comes from the WCF remote endpoint property of the incoming
                // message and is stored with the credentials for auditing.
                RemoteEndpointMessageProperty endpointProperty = messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                String ipAddress = endpointProperty.Address;

                // Names are normalized before lookup: a user name of " joao " becomes "JOAO", and
                // the password is trimmed and lower-cased before being hashed with
                // CryptografyProvider.asMD5, so the comparison is case-insensitive on both fields.
                CredenciaisDeUsuario credenciaisDeUsuario = new CredenciaisDeUsuario()
                {
                    EnderecoIpDoComputadorCliente = ipAddress,
                    NomeDoBancoDeDados = request.DatabaseName.Trim().ToUpper(),
                    NomeDoComputadorCliente = request.DeviceName,
                    NomeDoUsuario = request.UserName.Trim().ToUpper(),
                    SenhaDoUsuario = CryptografyProvider.asMD5(request.Password.Trim().ToLower())
                };

                // The license is checked before any user lookup, so an invalid license fails the
                // login whatever the credentials are.
                new LicencaController().Valida();

                UsuarioBO usuario = r.Usuarios.ConsultaUsuario(credenciaisDeUsuario.NomeDoUsuario, credenciaisDeUsuario.SenhaDoUsuario);

                // A missing user and one with Id 0 are treated alike; the denial is recorded
                // before the exception so the attempt is logged with the credentials used.
                if (usuario == null || usuario.Id == 0)
                {
                    new TransacaoRealizadaService().Salva(credenciaisDeUsuario, "LOGIN", "LOGIN", "Acesso negado. Nome e/ou senha incorretos!");
                    throw new Exception("Acesso negado!");
                }

                if (!usuario.Ativo)
                {
                    new TransacaoRealizadaService().Salva(credenciaisDeUsuario, "LOGIN", "LOGIN,", "Acesso negado. Usuário inativo!");
                    throw new Exception("Acesso negado!");
                }

                usuario.Repositorio = r;
                // Only a session on a different device blocks the login; existing sessions whose
                // NomeDoComputadorCliente equals the request's DeviceName are allowed, and an
                // empty list passes.
                List<Session> sessions = SessionController.GetMobileSessions(credenciaisDeUsuario.NomeDoBancoDeDados, usuario.Id);
                if (sessions.Any(s => s.NomeDoComputadorCliente != request.DeviceName))
                    throw new Exception("Há uma sessão ativa de " + request.UserName + " em outro dispositivo!");

                Session session = SessionController.CreateSession(credenciaisDeUsuario.NomeDoBancoDeDados, usuario, credenciaisDeUsuario);
                // Permissions are read by the user's profile id, not by user, so every user on the
                // same profile receives the same feature list.
                var ids = new PermissaoPorFuncionalidadeReader().ListaPermissoesMobile(usuario.IdPerfil);
                // The same system parameter is read again by AprovaOrdemDeServico when enforcing
                // the approval limit, so the client and the server use one value.
                Int32 mobileApprovals = r.ParametrosDeSistema.ValorDeParametroAsInt("QUANTIDADE_DE_APROVACOES_PARA_OS");

                new TransacaoRealizadaService().Salva(session.SessionId, "LOGIN", "LOGIN");

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true, Dados = JsonConvert.SerializeObject(new LoginResponseMDTO() { SessionId = session.SessionId, IdsFuncionalidadesPermitidas = ids, NumeroDeAprovacoesDaOS = mobileApprovals }) };
            }
            catch (Exception e)
            {
                // On failure the unit is committed rather than rolled back, so writes already made
                // in this unit, such as the denial record, are not undone here; a second failure
                // during commit is swallowed so the original message is still returned.
                try
                {
                    WorkingUnit.CommitTransaction();
                }
                catch { }
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Read-only listing of input applications for the session's database; no transaction is
        /// opened.
        /// </summary>
        public AplicacoesDeInsumosMDTO ListaAplicacoesDeInsumos(string sessionId)
        {
            try
            {
                // The session is validated before the unit is initialized from it, so an unknown
                // or expired id fails here and reaches the catch.
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                return new AplicacoesDeInsumosMDTOReader().ListaAplicacoes();
            }
            catch (Exception e)
            {
                // Unlike the write methods, listing failures are reported through HTTP: status 500
                // with the exception message as the status description and a null body.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = e.Message;
                return null;
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Read-only listing of work orders; same session, error and cleanup handling as
        /// ListaAplicacoesDeInsumos.
        /// </summary>
        public OrdensDeServicosMDTO ListaOrdensDeServicos(string sessionId)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                return new OrdensDeServicosMDTOReader().ListaOrdens();
            }
            catch (Exception e)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = e.Message;
                return null;
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Adds one input application: finds or creates the application sheet, records the
        /// application, deducts the item from the stock card, posts accounting entries and saves
        /// any stock events, all in one transaction. Events are published to EventosService only
        /// after the commit succeeds.
        /// </summary>
        public ApiResponseMDTO IncluiAplicacaoDeInsumo(string sessionId, Stream inputStream)
        {
            FichaDeEstoqueLockControl lockControl = new FichaDeEstoqueLockControl();
            // Holds the (storage location, stock item) pair whose stock card lock must be released
            // in finally; it stays null when the method fails before reaching the lock step.
            Tuple<Int32, Int32> bloqueio = null;

            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();
                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                AplicacaoDeInsumoIncluida aplicacaoIncluida = JsonConvert.DeserializeObject<AplicacaoDeInsumoIncluida>(resultadoDoPost);

                // The session user supplies the name used when a new sheet has to be created.
                UsuarioBO usuario = r.Usuarios.ConsultaUsuarioDaSessao() ?? throw new Exception("Usuário não encontrado");
                usuario.Repositorio = usuario.Repositorio ?? r;
                LavouraBO lavoura = r.Lavouras.Consulta(aplicacaoIncluida.IdLavoura) ?? throw new Exception("Lavoura não encontrada");
                lavoura.Repositorio = lavoura.Repositorio ?? r;

                // A sheet is keyed by the field's agricultural year and farm plus the storage
                // location and date of the application; when none matches, the factory builds a
                // new one.
                FichaDeAplicacaoDeInsumosBO ficha = r.FichasDeAplicacaoDeInsumos.ConsultaFicha(lavoura.IdAnoAgricola, lavoura.IdFazenda, aplicacaoIncluida.IdLocalDeArmazenagem, aplicacaoIncluida.Data) ?? new FichaDeAplicacaoDeInsumosFactory().CriaFicha(usuario.Nome, lavoura, aplicacaoIncluida);
                ficha.Repositorio = r;
                // Computed before saving because a new sheet has Id 0 until it is stored;
                // afterwards the audit record would no longer know it was an inclusion.
                String origem = ficha.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO";

                FichaDeAplicacaoDeInsumosBO.Aplicacao aplicacao = new FichaDeAplicacaoDeInsumosBO.Aplicacao()
                {
                    Area = aplicacaoIncluida.Area,
                    Dose = aplicacaoIncluida.Dose,
                    IdItemDeEstoque = aplicacaoIncluida.IdItemDeEstoque,
                    IdLavoura = aplicacaoIncluida.IdLavoura,
                    QuantidadeTotal = aplicacaoIncluida.QuantidadeTotal,
                    Uid = aplicacaoIncluida.UidAplicacao,
                };

                // Uid comes from the device, and AlteraAplicacaoDeInsumo and
                // ExcluiAplicacaoDeInsumo find the application by it later.
                ficha.AdicionaAplicacao(aplicacao);

                r.FichasDeAplicacaoDeInsumos.SalvaFicha(ficha);
                // The sheet is flushed before the stock step so its data is in the database when
                // the stock card is consulted and the deduction is made.
                r.SubmitChanges();

                bloqueio = new Tuple<Int32, Int32>(ficha.IdLocalDeArmazenagem, aplicacao.IdItemDeEstoque);
                // The lock is per storage location and stock item, so another request on the same
                // card is refused with a retry message instead of waiting.
                if (!lockControl.BloqueiaFicha(aplicacaoIncluida.IdLocalDeArmazenagem, aplicacaoIncluida.IdItemDeEstoque))
                    throw new Exception("Ficha de estoque em uso. Tente novamente mais tarde.");

                // The stock card is consulted for the application's date, and BaixaEstoque returns
                // the domain events produced by the deduction.
                FichaDeEstoqueBO fichaDeEstoque = r.FichasDeEstoque.ConsultaFicha(ficha.IdLocalDeArmazenagem, aplicacao.IdItemDeEstoque, null, ficha.DataDaAplicacao);
                fichaDeEstoque.Repositorio = r;
                List<EventoBO> eventos = ficha.BaixaEstoque(fichaDeEstoque, aplicacao);
                r.FichasDeEstoque.SalvaFicha(fichaDeEstoque);

                // Accounting entries are rebuilt from the whole sheet, not only from the new
                // application.
                var lancamentos = ficha.Contabiliza();
                r.LancamentosContabeis.Salva(lancamentos);
                r.SubmitChanges();

                // Events are stored in the transaction only when there are any, avoiding an empty
                // save and flush.
                if (eventos.Any())
                {
                    r.Eventos.SalvaEventos(eventos);
                    r.SubmitChanges();
                }

                new TransacaoRealizadaService().Salva(sessionId, "FICHAS DE APLICAÇÃO DE INSUMOS", origem, ficha.Id);

                WorkingUnit.CommitTransaction();
                // Runs after the commit, so if the commit throws, no events are published; the
                // database name is taken from the unit's open connection.
                EventosService.IncluiEventos(WorkingUnit.GetDb().Connection.Database, eventos);

                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                // Rolling back here undoes the sheet, stock, accounting and event writes already
                // flushed by the earlier SubmitChanges calls.
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                if (bloqueio != null) lockControl.DesbloqueiaFicha(bloqueio.Item1, bloqueio.Item2);
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Changes an existing input application, possibly moving it to another sheet and to
        /// another stock card. It adjusts both the original and the new stock deductions, rebuilds
        /// accounting for every sheet touched and records an audit entry for each.
        /// </summary>
        public ApiResponseMDTO AlteraAplicacaoDeInsumo(string sessionId, Stream inputStream)
        {
            FichaDeEstoqueLockControl lockControl = new FichaDeEstoqueLockControl();
            // Only pairs whose lock was actually obtained are added, so finally releases just
            // those.
            List<Tuple<Int32, Int32>> bloqueios = new List<Tuple<Int32, Int32>>();
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();

                Repositorio r = new Repositorio();
                List<FichaDeAplicacaoDeInsumosBO> fichasAplicacao = new List<FichaDeAplicacaoDeInsumosBO>();
                List<FichaDeEstoqueBO> fichasEstoque = new List<FichaDeEstoqueBO>();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                AplicacaoDeInsumoAlterada aplicacaoAlterada = JsonConvert.DeserializeObject<AplicacaoDeInsumoAlterada>(resultadoDoPost);

                // The application is located by the device Uid, and its original sheet, location
                // and item are captured before any field is overwritten, because the stock
                // reversal needs the old values.
                FichaDeAplicacaoDeInsumosBO.Aplicacao aplicacao = r.FichasDeAplicacaoDeInsumos.ConsultaAplicacao(aplicacaoAlterada.UidAplicacao) ?? throw new Exception("Aplicação não encontrada.");
                aplicacao.Repositorio = r;

                FichaDeAplicacaoDeInsumosBO fichaOriginal = r.FichasDeAplicacaoDeInsumos.ConsultaFicha(aplicacao.IdFicha) ?? throw new Exception("Ficha de aplicação original não encontrada.");
                fichaOriginal.Repositorio = r;
                fichasAplicacao.Add(fichaOriginal);

                DateTime dataAplicacaoOriginal = fichaOriginal.DataDaAplicacao;

                var idLocalOriginal = fichaOriginal.IdLocalDeArmazenagem;
                var idItemOriginal = aplicacao.IdItemDeEstoque;

                UsuarioBO usuario = r.Usuarios.ConsultaUsuarioDaSessao() ?? throw new Exception("Usuário não encontrado");
                usuario.Repositorio = usuario.Repositorio ?? r;
                LavouraBO lavoura = r.Lavouras.Consulta(aplicacaoAlterada.IdLavoura) ?? throw new Exception("Lavoura não encontrada");
                lavoura.Repositorio = lavoura.Repositorio ?? r;

                // The application stays on its sheet only when all four keys match: agricultural
                // year, farm, storage location and date. Changing only the date, for example,
                // makes this false and moves the application to another sheet.
                Boolean mesmaFichaDeAplicacao = lavoura.IdAnoAgricola == fichaOriginal.IdAnoAgricola && lavoura.IdFazenda == fichaOriginal.IdFazenda && aplicacaoAlterada.IdLocalDeArmazenagem == fichaOriginal.IdLocalDeArmazenagem && aplicacaoAlterada.Data == fichaOriginal.DataDaAplicacao;

                FichaDeAplicacaoDeInsumosBO ficha;
                String origem;

                if (mesmaFichaDeAplicacao)
                {
                    //Mantém aplicação na ficha original
                    ficha = fichaOriginal;
                    // The instance held in fichaOriginal.Aplicacoes replaces the one loaded by
                    // Uid, so the field updates below land on the object the sheet will save.
                    aplicacao = fichaOriginal.Aplicacoes.FirstOrDefault(a => a.Uid == aplicacao.Uid) ?? throw new Exception("Aplicação não consta na ficha de aplicações.");
                    origem = "ALTERAÇÃO";
                }
                else
                {
                    //Remove a aplicação da ficha original, consulta ou cria e adiciona a nova ficha. Se for nova ficha, salva-a para poder associar o estoque corretamente
                    fichaOriginal.RemoveAplicacao(aplicacao.Uid);

                    ficha = r.FichasDeAplicacaoDeInsumos.ConsultaFicha(lavoura.IdAnoAgricola, lavoura.IdFazenda, aplicacaoAlterada.IdLocalDeArmazenagem, aplicacaoAlterada.Data) ?? new FichaDeAplicacaoDeInsumosFactory().CriaFicha(usuario.Nome, lavoura, aplicacaoAlterada);
                    ficha.Repositorio = r;
                    ficha.AdicionaAplicacao(aplicacao);
                    fichasAplicacao.Add(ficha);
                    origem = ficha.Id == 0 ? "INCLUSÃO" : "ALTERAÇÃO";
                }

                //Atualiza a aplicação
                aplicacao.Area = aplicacaoAlterada.Area;
                aplicacao.Dose = aplicacaoAlterada.Dose;
                // For a newly created sheet Id is still 0 here; SalvaFichas and the following
                // SubmitChanges persist the sheets before the stock step uses them.
                aplicacao.IdFicha = ficha.Id;
                aplicacao.IdItemDeEstoque = aplicacaoAlterada.IdItemDeEstoque;
                aplicacao.IdLavoura = aplicacaoAlterada.IdLavoura;
                aplicacao.QuantidadeTotal = aplicacaoAlterada.QuantidadeTotal;

                r.FichasDeAplicacaoDeInsumos.SalvaFichas(fichasAplicacao);
                r.SubmitChanges();

                // The original card is always locked first; a second lock is taken only if the
                // location or the item changed, so an unchanged card is not locked twice.
                var bloqueio = new Tuple<Int32, Int32>(idLocalOriginal, idItemOriginal);
                if (!lockControl.BloqueiaFicha(idLocalOriginal, idItemOriginal))
                    throw new Exception("Ficha de estoque em uso. Tente novamente mais tarde.");
                bloqueios.Add(bloqueio);

                if (aplicacaoAlterada.IdLocalDeArmazenagem != idLocalOriginal || aplicacaoAlterada.IdItemDeEstoque != idItemOriginal)
                {
                    // At this point aplicacao.IdItemDeEstoque already holds the new item, so the
                    // recorded pair describes the new card.
                    bloqueio = new Tuple<Int32, Int32>(ficha.IdLocalDeArmazenagem, aplicacao.IdItemDeEstoque);
                    if (!lockControl.BloqueiaFicha(aplicacaoAlterada.IdLocalDeArmazenagem, aplicacaoAlterada.IdItemDeEstoque))
                        throw new Exception("Ficha de estoque em uso. Tente novamente mais tarde.");
                    bloqueios.Add(bloqueio);
                }

                // The stock cards are read from the earlier of the two dates so the reversal and
                // the new deduction are both covered; original day 10 and new day 5 gives day 5.
                var primeiraDataDeBaixa = dataAplicacaoOriginal < aplicacaoAlterada.Data ? dataAplicacaoOriginal : aplicacaoAlterada.Data;

                var fichaOriginalDeEstoque = r.FichasDeEstoque.ConsultaFicha(idLocalOriginal, idItemOriginal, null, primeiraDataDeBaixa);
                // Stays null when location and item are unchanged; AlteraBaixaDeEstoque then works
                // on the original card alone.
                FichaDeEstoqueBO fichaNovaDeEstoque = null;
                fichaOriginalDeEstoque.Repositorio = r;
                fichasEstoque.Add(fichaOriginalDeEstoque);

                if (fichaOriginalDeEstoque.IdLocalDeArmazenagem != aplicacaoAlterada.IdLocalDeArmazenagem || fichaOriginalDeEstoque.IdItemDeEstoque != aplicacao.IdItemDeEstoque)
                {
                    fichaNovaDeEstoque = r.FichasDeEstoque.ConsultaFicha(aplicacaoAlterada.IdLocalDeArmazenagem, aplicacaoAlterada.IdItemDeEstoque, null, primeiraDataDeBaixa);
                    fichasEstoque.Add(fichaNovaDeEstoque);
                    fichaNovaDeEstoque.Repositorio = r;
                }

                // Returns the domain events from reversing the old deduction and applying the new
                // one.
                var eventos = ficha.AlteraBaixaDeEstoque(fichaOriginalDeEstoque, fichaNovaDeEstoque, aplicacao);

                r.FichasDeEstoque.SalvaFichas(fichasEstoque);

                // When the application moved, both sheets change, so accounting is rebuilt for
                // each; otherwise only the original sheet is posted.
                var lancamentos = fichaOriginal.Contabiliza();
                if (!mesmaFichaDeAplicacao) lancamentos.AddRange(ficha.Contabiliza());
                r.LancamentosContabeis.Salva(lancamentos);

                r.SubmitChanges();

                if (eventos.Any())
                {
                    r.Eventos.SalvaEventos(eventos);
                    r.SubmitChanges();
                }

                // The original sheet is always audited as an alteration; the target sheet gets its
                // own entry with INCLUSÃO or ALTERAÇÃO only when the application moved.
                new TransacaoRealizadaService().Salva(sessionId, "FICHAS DE APLICAÇÃO DE INSUMOS", "ALTERAÇÃO", fichaOriginal.Id);
                if (!mesmaFichaDeAplicacao) new TransacaoRealizadaService().Salva(sessionId, "FICHAS DE APLICAÇÃO DE INSUMOS", origem, ficha.Id);

                WorkingUnit.CommitTransaction();
                // As in IncluiAplicacaoDeInsumo, events are handed to EventosService only after a
                // successful commit.
                EventosService.IncluiEventos(WorkingUnit.GetDb().Connection.Database, eventos);

                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                foreach (var bloqueio in bloqueios)
                {
                    lockControl.DesbloqueiaFicha(bloqueio.Item1, bloqueio.Item2);
                }
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes an input application by Uid, reverses its stock deduction, rebuilds the sheet's
        /// accounting and records the change against the sheet, which remains in place.
        /// </summary>
        public ApiResponseMDTO ExcluiAplicacaoDeInsumo(string sessionId, Stream inputStream)
        {
            FichaDeEstoqueLockControl lockControl = new FichaDeEstoqueLockControl();
            Tuple<int, int> bloqueio = null;
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();

                AplicacaoDeInsumoExcluida aplicacaoExcluida = JsonConvert.DeserializeObject<AplicacaoDeInsumoExcluida>(resultadoDoPost);

                FichaDeAplicacaoDeInsumosBO.Aplicacao aplicacao = r.FichasDeAplicacaoDeInsumos.ConsultaAplicacao(aplicacaoExcluida.UidAplicacao) ?? throw new Exception("Aplicação não encontrada.");
                aplicacao.Repositorio = r;

                FichaDeAplicacaoDeInsumosBO ficha = r.FichasDeAplicacaoDeInsumos.ConsultaFicha(aplicacao.IdFicha) ?? throw new Exception("Ficha de aplicação não encontrada.");
                ficha.Repositorio = r;
                // The application keeps its location, item and sheet data after removal, and these
                // are used below to find the stock card.
                ficha.RemoveAplicacao(aplicacao.Uid);

                r.FichasDeAplicacaoDeInsumos.SalvaFicha(ficha);
                r.SubmitChanges();

                bloqueio = new Tuple<Int32, Int32>(ficha.IdLocalDeArmazenagem, aplicacao.IdItemDeEstoque);
                if (!lockControl.BloqueiaFicha(ficha.IdLocalDeArmazenagem, aplicacao.IdItemDeEstoque))
                    throw new Exception("Ficha de estoque em uso. Tente novamente mais tarde.");

                // The stock card is read at the sheet's date, the same date used when the
                // deduction was originally made.
                FichaDeEstoqueBO fichaDeEstoque = r.FichasDeEstoque.ConsultaFicha(ficha.IdLocalDeArmazenagem, aplicacao.IdItemDeEstoque, null, ficha.DataDaAplicacao);
                fichaDeEstoque.Repositorio = r;
                List<EventoBO> eventos = ficha.ExcluiBaixaDeEstoque(fichaDeEstoque, aplicacao);
                r.FichasDeEstoque.SalvaFicha(fichaDeEstoque);

                var lancamentos = ficha.Contabiliza();
                r.LancamentosContabeis.Salva(lancamentos);

                if (eventos.Any())
                {
                    r.Eventos.SalvaEventos(eventos);
                    r.SubmitChanges();
                }

                // Flushes the stock card and the accounting entries; when events exist they were
                // already flushed together with them just above.
                r.SubmitChanges();

                // Logged as ALTERAÇÃO because the sheet itself is not deleted, only one of its
                // applications.
                new TransacaoRealizadaService().Salva(sessionId, "FICHAS DE APLICAÇÃO DE INSUMOS", "ALTERAÇÃO", ficha.Id);

                WorkingUnit.CommitTransaction();
                EventosService.IncluiEventos(WorkingUnit.GetDb().Connection.Database, eventos);

                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                if (bloqueio != null) lockControl.DesbloqueiaFicha(bloqueio.Item1, bloqueio.Item2);
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Records a stock withdrawal against a work order and returns the new movement id as text
        /// in Mensagem, for example "57", so the device can reference it when deleting.
        /// </summary>
        public ApiResponseMDTO SalvaRetiradaDeInsumo(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                RetiradaDeInsumoIncluida retirada = JsonConvert.DeserializeObject<RetiradaDeInsumoIncluida>(resultadoDoPost);

                OrdemDeServicoBO ordem = r.OrdensDeServicos.ConsultaOrdem(retirada.IdOrdem) ?? throw new Exception("Ordem de serviço não encontrada!");
                ordem.Repositorio = r;

                // The work order builds the outgoing stock movement from the request.
                MovimentoDeEstoqueBO movimento = ordem.BaixaEstoque(retirada);
                r.MovimentosDeEstoque.SalvaMovimento(movimento);
                // Flushed before validation so the balance check includes the new movement; if the
                // balance is not valid, the exception rolls the movement back.
                r.SubmitChanges();

                r.SaldosDeEstoque.Valida(movimento);

                // The accounting entry is derived from the stored movement, so it is created only
                // after the movement passed validation.
                LancamentoContabilBO lancamento = ordem.ContabilizaRetiradaDeEstoque(movimento);
                r.LancamentosContabeis.Salva(lancamento);

                r.SubmitChanges();

                // The item name is stored with the audit entry to identify which input was
                // withdrawn.
                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO", "RETIRADA", ordem.Id, movimento.ItemDeEstoque.Nome);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true, Mensagem = movimento.Id.ToString() };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes a withdrawal movement together with the accounting entries linked to it under
        /// the "MovimentoDeEstoque" key and the movement id.
        /// </summary>
        public ApiResponseMDTO ExcluiRetiradaDeInsumo(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                RetiradaDeInsumoExcluida retirada = JsonConvert.DeserializeObject<RetiradaDeInsumoExcluida>(resultadoDoPost);

                // Loaded before deletion only to keep its history text for the audit; if it is not
                // found, movimento is null and the null-conditional leaves the detail empty.
                MovimentoDeEstoqueBO movimento = r.MovimentosDeEstoque.Consulta(retirada.IdMovimento);
                r.MovimentosDeEstoque.ExcluiMovimento(retirada.IdMovimento);
                r.LancamentosContabeis.Exclui("MovimentoDeEstoque", retirada.IdMovimento);

                r.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO", "EXCLUSÃO DE MOVIMENTOS", retirada.IdOrdem, movimento?.Historico);

                WorkingUnit.CommitTransaction();
                // "0" is returned as the id on success, unlike the save methods, which return the
                // movement id.
                return new ApiResponseMDTO() { IsSucesso = true, Mensagem = "0" };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Records a return of inputs to stock for a work order and returns the new movement id in
        /// Mensagem.
        /// </summary>
        public ApiResponseMDTO SalvaDevolucaoDeInsumo(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                DevolucaoDeInsumoIncluida devolucao = JsonConvert.DeserializeObject<DevolucaoDeInsumoIncluida>(resultadoDoPost);

                OrdemDeServicoBO ordem = r.OrdensDeServicos.ConsultaOrdem(devolucao.IdOrdem) ?? throw new Exception("Ordem de serviço não encontrada!");
                ordem.Repositorio = r;

                // The work order builds the incoming stock movement; it is flushed so the
                // accounting entry below can be derived from it.
                MovimentoDeEstoqueBO movimento = ordem.DevolveEstoque(devolucao);
                r.MovimentosDeEstoque.SalvaMovimento(movimento);
                r.SubmitChanges();

                LancamentoContabilBO lancamento = ordem.ContabilizaDevolucaoDeEstoque(movimento);
                r.LancamentosContabeis.Salva(lancamento);

                r.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO", "DEVOLUÇÃO", ordem.Id, movimento.ItemDeEstoque.Nome);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true, Mensagem = movimento.Id.ToString() };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes a return movement and its accounting entries, validating stock balances once the
        /// movement is gone.
        /// </summary>
        public ApiResponseMDTO ExcluiDevolucaoDeInsumo(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                DevolucaoDeInsumoExcluida devolucao = JsonConvert.DeserializeObject<DevolucaoDeInsumoExcluida>(resultadoDoPost);

                // Read before deletion so its history text is available for the audit and the
                // movement can be passed to the balance check.
                MovimentoDeEstoqueBO movimento = r.MovimentosDeEstoque.Consulta(devolucao.IdMovimento);
                r.MovimentosDeEstoque.ExcluiMovimento(devolucao.IdMovimento);

                r.SubmitChanges();

                // Runs after the deletion has been flushed, so the balances checked no longer
                // include the returned quantity; a failure rolls the deletion back.
                r.SaldosDeEstoque.Valida(movimento);

                r.LancamentosContabeis.Exclui("MovimentoDeEstoque", devolucao.IdMovimento);

                r.SubmitChanges();

                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO", "EXCLUSÃO DE MOVIMENTOS", devolucao.IdOrdem, movimento?.Historico);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true, Mensagem = "0" };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Creates or updates a time entry on a work order. When the entry uses fuel, it deducts
        /// fuel from the stock card of the fueling location and posts the consumption to
        /// accounting.
        /// </summary>
        public ApiResponseMDTO SalvaApontamentoDeOrdemDeServico(string sessionId, Stream inputStream)
        {
            FichaDeEstoqueLockControl lockControl = new FichaDeEstoqueLockControl();
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                ApontamentoDeOrdemDeServicoAtualizado apontamentoAtualizado = JsonConvert.DeserializeObject<ApontamentoDeOrdemDeServicoAtualizado>(resultadoDoPost);

                // IdApontamento 0 means a new entry; any other id is loaded and must exist.
                OrdemDeServicoBO.ApontamentoBO apontamento = apontamentoAtualizado.IdApontamento == 0 ? new OrdemDeServicoBO.ApontamentoBO() : r.OrdensDeServicos.ConsultaApontamento(apontamentoAtualizado.IdApontamento);

                if (apontamento == null)
                    throw new Exception("Apontamento não encontrado!");

                apontamento.Repositorio = r;

                // Applies only to an existing entry, since a new one has no earlier movements to
                // remove.
                if (apontamento.Id > 0)
                {
                    // Because && binds tighter than ||, this reads (old fuel set and different) or
                    // (old location set and different). Old fuel 3 and new fuel 4 gives true; an
                    // entry that had no fuel before gives false for that half.
                    Boolean mudouOCombustivelOuOAbastecimento = apontamento.IdCombustivel != null && apontamento.IdCombustivel != apontamentoAtualizado.IdCombustivel || apontamento.IdLocalDeAbastecimento != null && apontamento.IdLocalDeAbastecimento != apontamentoAtualizado.IdLocalDeAbastecimento;
                    if (mudouOCombustivelOuOAbastecimento)
                    {
                        // Movements and accounting entries keyed by "Apontamento de OS" and the
                        // entry id are deleted so the fuel deduction below is rebuilt from the new
                        // values.
                        r.MovimentosDeEstoque.ExcluiMovimentos("Apontamento de OS", apontamento.Id);
                        r.LancamentosContabeis.Exclui("Apontamento de OS", apontamento.Id);
                        r.SubmitChanges();
                    }
                }

                // Fields are copied from the request before validation, so Valida checks the new
                // state.
                apontamento.Atualiza(apontamentoAtualizado);
                apontamento.Valida();

                r.OrdensDeServicos.SalvaApontamento(apontamento);
                r.SubmitChanges();

                // Entries without fuel quantity skip the whole stock and accounting step.
                if (apontamento.QuantidadeDeCombustivel > 0)
                {
                    if (!lockControl.BloqueiaFicha((int)apontamento.IdLocalDeAbastecimento, (int)apontamento.IdCombustivel))
                        throw new Exception("Ficha de estoque do combustível em uso");

                    // The fuel card is read at the date of the entry's end time.
                    FichaDeEstoqueBO ficha = r.FichasDeEstoque.ConsultaFicha((int)apontamento.IdLocalDeAbastecimento, (int)apontamento.IdCombustivel, null, apontamento.DataEHoraTermino.Value.Date);
                    ficha.Repositorio = r;
                    List<EventoBO> eventos = apontamento.BaixaEstoqueDeCombustivel(ficha);
                    r.FichasDeEstoque.SalvaFicha(ficha);
                    r.SubmitChanges();
                    // The card lock is released right after the stock save; the later
                    // DesbloqueiaFichas call in finally covers exits between the lock and this
                    // line.
                    lockControl.DesbloqueiaFicha(ficha.IdLocalDeArmazenagem, ficha.IdItemDeEstoque);

                    // The movement value is looked up on the card by the "Apontamento de OS"
                    // origin and the entry id; 0 is used when no such item exists.
                    decimal valorMovimento = ficha.RecuperaItem("Apontamento de OS", apontamento.Id)?.ValorMovimento ?? 0;

                    LancamentoContabilBO lancamento = apontamento.ContabilizaConsumoDeCombustivel(valorMovimento);
                    r.LancamentosContabeis.Salva(lancamento);

                    r.SubmitChanges();

                    if (eventos.Any())
                    {
                        r.Eventos.SalvaEventos(eventos);
                        r.SubmitChanges();
                    }
                }

                // Decided from the request id rather than apontamento.Id, which is no longer 0
                // after the save.
                String origem = apontamentoAtualizado.IdApontamento == 0 ? "INCLUSÃO" : "ALTERAÇÃO";
                new TransacaoRealizadaService().Salva(sessionId, "APONTAMENTOS EM ORDENS DE SERVIÇOS", origem, apontamento.Id);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                lockControl.DesbloqueiaFichas();
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Deletes a time entry after first removing the stock movements and accounting entries
        /// keyed by "Apontamento de OS" and its id, all in one SubmitChanges.
        /// </summary>
        public ApiResponseMDTO ExcluiApontamentoDeOrdemDeServico(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                ApontamentoDeOrdemDeServicoExcluido apontamentoExcluido = JsonConvert.DeserializeObject<ApontamentoDeOrdemDeServicoExcluido>(resultadoDoPost);
                r.MovimentosDeEstoque.ExcluiMovimentos("Apontamento de OS", apontamentoExcluido.IdApontamento);
                r.LancamentosContabeis.Exclui("Apontamento de OS", apontamentoExcluido.IdApontamento);
                r.OrdensDeServicos.ExcluiApontamento(apontamentoExcluido.IdApontamento);
                r.SubmitChanges();

                // The audit entry is recorded against the work order id, because the deleted
                // entry's own id no longer points to a record.
                new TransacaoRealizadaService().Salva(sessionId, "APONTAMENTOS EM ORDENS DE SERVIÇOS", "EXCLUSÃO", apontamentoExcluido.IdOrdem);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Closes a work order from a mobile device; orders linked to a purchase order are refused.
        /// </summary>
        public ApiResponseMDTO EncerraOrdemDeServico(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                OrdemDeServicoEncerrada ordemEncerrada = JsonConvert.DeserializeObject<OrdemDeServicoEncerrada>(resultadoDoPost);

                OrdemDeServicoBO ordem = r.OrdensDeServicos.ConsultaOrdem(ordemEncerrada.IdOrdem) ?? throw new Exception("Ordem de serviço não encontrada");
                ordem.Repositorio = r;
                // A non-null IdOrdemDeCompra marks the order as outsourced, and such orders must
                // be closed in the desktop application.
                if (ordem.IdOrdemDeCompra != null) throw new Exception("O encerramento de ordens de serviços terceirizadas deve ser realizado através do Gerente Rural desktop!");

                // The closing DTO carries only the order id, so any other closing data is left to
                // the Encerra method.
                ordem.Encerra(new EncerramentoDeOrdemDeServicoDTO() { IdOrdemDeServico = ordem.Id });

                r.OrdensDeServicos.SalvaOrdem(ordem);
                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO", "ENCERRAMENTO", ordemEncerrada.IdOrdem);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }

        /// <summary>
        /// Adds one approval to a work order, limited by the QUANTIDADE_DE_APROVACOES_PARA_OS
        /// system parameter and by one approval per user per order.
        /// </summary>
        public ApiResponseMDTO AprovaOrdemDeServico(string sessionId, Stream inputStream)
        {
            try
            {
                SessionController.ValidateSession(sessionId);
                WorkingUnit.Init(sessionId);
                WorkingUnit.StartTransaction();
                Repositorio r = new Repositorio();

                var usuario = r.Usuarios.ConsultaUsuarioDaSessao();

                StreamReader reader = new StreamReader(inputStream);
                String resultadoDoPost = reader.ReadToEnd();
                OrdemDeServicoAprovada ordemAprovada = JsonConvert.DeserializeObject<OrdemDeServicoAprovada>(resultadoDoPost);

                OrdemDeServicoBO ordem = r.OrdensDeServicos.ConsultaOrdem(ordemAprovada.IdOrdem) ?? throw new Exception("Ordem de serviço não encontrada");
                ordem.Repositorio = r;

                var numeroDeAprovacoesDosParametrosDeSistema = r.ParametrosDeSistema.ValorDeParametroAsInt("QUANTIDADE_DE_APROVACOES_PARA_OS");

                // With the parameter at 2, an order that already has 2 approvals is refused, while
                // one with 1 moves to 2 below.
                if (ordem.NumeroDeAprovacoes >= numeroDeAprovacoesDosParametrosDeSistema)
                    throw new Exception("A ordem já contém as aprovações necessárias!");

                // Earlier approvals are detected from the audit trail: any "APROVAÇÃO" transaction
                // on this order made by a user whose name equals the session user's name, compared
                // case-sensitively.
                var transacoes = r.TransacoesRealizadas.ListaTransacoes("ORDENS DE SERVIÇO", ordemAprovada.IdOrdem);

                if (transacoes.Any(t => t.Operacao == "APROVAÇÃO" && String.Equals(t.NomeDoUsuario, usuario.Nome)))
                    throw new Exception("Um usuário só pode aprovar cada OS uma única vez!");

                ordem.NumeroDeAprovacoes += 1;
                r.OrdensDeServicos.SalvaOrdem(ordem);
                r.SubmitChanges();

                // This audit record is what the duplicate check above reads on the next approval,
                // so it has to be written in the same transaction as the increment.
                new TransacaoRealizadaService().Salva(sessionId, "ORDENS DE SERVIÇO", "APROVAÇÃO", ordemAprovada.IdOrdem);

                WorkingUnit.CommitTransaction();
                return new ApiResponseMDTO() { IsSucesso = true };
            }
            catch (Exception e)
            {
                WorkingUnit.RollbackTransaction();
                return new ApiResponseMDTO() { IsSucesso = false, Mensagem = e.Message };
            }
            finally
            {
                WorkingUnit.FinalizeWork();
            }
        }
    }
}
