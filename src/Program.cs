/*
 * Walks buyer dossiers in id windows, finds each dossier's most recent procedure request, and logs
 * the opportunity state changes that request implies before raising one retro-compatibility
 * change-state event through ProcedureProfileHelper. Main sets up the shared writer tw, times the
 * run and catches any exception. StartMigratingBuyerDossiers owns the business transaction and the
 * paging loop, and dispatches each request by base state to one of the Process handlers. Each
 * handler branches on the request's profile name and the dossier's catalog name, and may query
 * awards, contracts, reply analyses or the tendering service. All output goes through the static
 * tw and defaultColor, so Main must set both before any other method runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using AlneDex.Entities.Marketplace.Tendering;
using AlneDex.ProcurementProcedureProfile.Engine.Entities;
using AlneDex.Services.Community.Contracts.Tendering;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Helpers;

namespace AlneDex.Database.Marketplace.Migration.OpportunitiesDossierState.Migrate
{
    /// <summary>
    /// Main console project class for retrocompatibility migrations.
    /// 
    /// Responsible for calling the command to start the migration
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Read once when the type initializes, before Main runs. It sets the width of each id
        /// window passed to the dossier query: with 500, the first window has bounds 1 and 501. A
        /// missing setting gives Convert.ToInt32(null) = 0, so each window has equal bounds. A
        /// non-numeric value makes the type initializer throw before any logging is set up.
        /// </summary>
        private static int chunkSize = Convert.ToInt32(ConfigurationManager.AppSettings["ReadDossiersChunkSize"]);

        /// <summary>
        /// Console foreground color at startup. Every write helper and the error block reset the
        /// console to this value after changing it, so the terminal is left in its own color when
        /// the run ends.
        /// </summary>
        private static ConsoleColor defaultColor;

        /// <summary>
        /// Output writer shared by every method in the class. It is assigned at the start of Main
        /// and closed in Main's finally block, so the write helpers may only be called between
        /// those two points.
        /// </summary>
        private static TextWriter tw;

        /// <summary>
        /// Main console method.
        /// 
        /// Responsible for starting the retrocompatibility scripts
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // Captured before any color change, so later resets go back to the terminal's own
            // color and not to a fixed one.
            defaultColor = Console.ForegroundColor;

            // The writer is given both Console.Out and a file writer for a log named from the
            // given prefix and the MarketplaceName setting. This line runs before the try block,
            // so a failure to create the log directory or file ends the program without the error
            // banner or the elapsed-time line.
            tw = new CustomTextWriter(Console.Out, CreateWriterInWorkingDirectory("Opportunities-State-Migration"));

            // DateTime.Now is formatted with the current culture's default pattern, so how the
            // start time looks depends on the machine's settings.
            tw.WriteLine("Starting Retrocompatibility Opportunities State Migration " + DateTime.Now.ToString());

            // Started after the writer exists, so the elapsed time covers the migration and not
            // the log setup.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // The whole migration runs inside this one call. Any exception from it, even one
                // raised while handling a single dossier, stops all remaining dossiers, because
                // this is the only catch.
                StartMigratingBuyerDossiers();
            }
            catch (Exception ex)
            {
                // The banner lines are set in red and the message lines in the default color, so
                // on the console only the frame stands out.
                Console.ForegroundColor = ConsoleColor.Red;
                tw.WriteLine("##### ERROR #####");
                Console.ForegroundColor = defaultColor;
                tw.WriteLine("");
                // Only the outer exception's message and stack trace are written; inner exceptions
                // are not walked. The exception is not rethrown, so Main returns normally once it
                // has been logged.
                tw.WriteLine(ex.Message);
                tw.WriteLine("");
                tw.WriteLine("STACK TRACE");
                tw.WriteLine("");

                tw.WriteLine(ex.StackTrace);

                tw.WriteLine("");

                Console.ForegroundColor = ConsoleColor.Red;
                tw.WriteLine("#################");
                Console.ForegroundColor = defaultColor;
            }
            finally
            {
                // Restores the color in case an exception was thrown between a color change and
                // its reset.
                Console.ForegroundColor = defaultColor;
                sw.Stop();
                tw.WriteLine("");
                // TimeSpan.ToString uses the constant format; a run of three minutes and about
                // twelve seconds prints as 00:03:12.4567890.
                tw.WriteLine("Ellapsed time: " + sw.Elapsed.ToString());
                // Flush comes before Close so buffered text reaches the log file. Nothing may
                // write to tw after this point.
                tw.Flush();
                tw.Close();
            }
        }

        #region Methods

        /// <summary>
        /// Method responsible for starting all buyer dossiers migration
        /// </summary>
        private static void StartMigratingBuyerDossiers()
        {
            // Lower bound of the current id window; the first window starts at 1.
            var lastProcessedId = 1;

            // Upper bound of the current id window. With chunkSize 500 the first query gets the
            // bounds 1 and 501.
            var maxIdToProcess = lastProcessedId + chunkSize;

            // Counts every dossier row returned, including rows with no request and rows whose
            // state falls to the default branch. It is the number of rows seen, not the number of
            // events raised.
            var processedCount = 0;

            // The full type name of Program is passed to the transaction as its application name.
            var appName = typeof(Program).FullName;

            // The application and session data describe the system itself as the caller. The user
            // and company codes come from CommonSettings, and the culture comes from the current
            // thread's culture name.
            var appInfo = new ApplicationInfo
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.Now,
            };

            var sessionInfo = new SessionInfo
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = CultureInfo.CurrentCulture.Name,
            };

            // Every query, service call and event raise below runs while this transaction is open.
            // The handlers pass BusinessTransaction.CurrentContext rather than bt. The transaction
            // is disposed after the last page and before the summary lines are written.
            using (var bt = new BusinessTransaction(appName, appInfo, sessionInfo, new ProcessInfo(), false))
            {
                // Declared outside the loop so the while condition can read HasMoreEntities from
                // the page fetched last.
                PagedList<GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet> getDossierResult;
                do
                {
                    // Each call passes the current window bounds. Whether the bounds are
                    // inclusive, and in what order rows come back, is decided by the repository
                    // query.
                    getDossierResult = BuyerDossier.Repository.GetAllBuyerDossiersForOpportunityStateMigration(lastProcessedId, maxIdToProcess);
                    foreach (var item in getDossierResult)
                    {
                        // The header is built from three WriteInfo calls with breakLine false and
                        // a closing WriteLine, so the dossier id, PPI and catalog name share one
                        // line.
                        WriteInfo("##### BUYER DOSSIER ", item.UniqueIdentifier, ConsoleColor.Green, false);
                        WriteInfo(" PPI: ", item.PPI, ConsoleColor.Green, false);
                        WriteInfo(" PPC: ", item.CatalogName, ConsoleColor.Green, false);
                        tw.WriteLine(" #####");

                        // Called with null as the profile argument. The handlers call the same
                        // method again with "ConsultaQualificacao" to fetch the earlier-phase
                        // request for the same dossier.
                        var procedureRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(item.UniqueIdentifier, null);

                        // With no request the dossier is only reported and counted; no event is
                        // raised for it.
                        if (procedureRequest != null)
                        {
                            WriteInfo("\t>>> Request Info ", procedureRequest.UniqueIdentifier, ConsoleColor.Green, false);
                            WriteInfo(" State: ", procedureRequest.State, ConsoleColor.Green, false);
                            // For a null BaseState, Nullable.ToString prints an empty string here
                            // without throwing.
                            WriteInfo(" State: ", procedureRequest.BaseState.ToString(), ConsoleColor.Green, false);
                            WriteInfo(" ProfileDocUniqueName: ", procedureRequest.ProfileDocUniqueName, ConsoleColor.Green);

                            // BaseState is nullable. Reading .Value throws
                            // InvalidOperationException when it is null, and that exception ends
                            // the whole run through Main's catch.
                            switch (procedureRequest.BaseState.Value)
                            {
                                // Draft and the three not-published or unpublished states share
                                // one handler.
                                case ProcedureRequestStateEnum.Draft:
                                case ProcedureRequestStateEnum.NotPublished:
                                case ProcedureRequestStateEnum.NotPublishedLocked:
                                case ProcedureRequestStateEnum.Unpublished:
                                    ProcessNotPublishedRequest(item, procedureRequest);
                                    break;
                                case ProcedureRequestStateEnum.Published:
                                    ProcessPublishedRequest(item, procedureRequest);
                                    break;
                                // These five states share one case label and are split again
                                // below. Cancelled and Suspended get their own handlers, while
                                // UnderAnalysis, Closed and ClosedLocked all go to
                                // ProcessUnderAnalysisRequest.
                                case ProcedureRequestStateEnum.UnderAnalysis:
                                case ProcedureRequestStateEnum.Closed:
                                case ProcedureRequestStateEnum.ClosedLocked:
                                case ProcedureRequestStateEnum.Cancelled:
                                case ProcedureRequestStateEnum.Suspended:
                                    // This is a lifted nullable comparison. BaseState is known to
                                    // be non-null here, because .Value in the switch already
                                    // succeeded.
                                    if (procedureRequest.BaseState == ProcedureRequestStateEnum.Cancelled)
                                    {
                                        ProcessCancelledRequest(item, procedureRequest);
                                    }
                                    else if (procedureRequest.BaseState == ProcedureRequestStateEnum.Suspended)
                                    {
                                        ProcessSuspendedRequest(item, procedureRequest);
                                    }
                                    else
                                    {
                                        ProcessUnderAnalysisRequest(item, procedureRequest); 
                                    }

                                    break;
                                // Only AwardedLocked reaches the award handler. Other award-like
                                // states not listed here fall to default.
                                case ProcedureRequestStateEnum.AwardedLocked:
                                    ProcessAwardedRequest(item, procedureRequest);
                                    break;
                                // Any other base state gets only its header line; no event is
                                // raised, but the dossier is still counted.
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // Dark yellow marks dossiers that are skipped, matching the "No
                            // changes needed." lines in the handlers.
                            Console.ForegroundColor = ConsoleColor.DarkYellow;
                            tw.WriteLine("No request was found.");
                            Console.ForegroundColor = defaultColor;
                        }

                        // A blank line separates one dossier's block from the next in the log.
                        tw.WriteLine();

                        processedCount++;
                    }

                    // The next window starts one past the previous upper bound and spans chunkSize
                    // more. With chunkSize 500 the bounds go (1, 501), then (502, 1002), then
                    // (1003, 1503).
                    lastProcessedId = maxIdToProcess + 1;

                    // The loop ends only when the page just read reports HasMoreEntities false. An
                    // empty page that still reports more entities makes the loop go on with the
                    // next window.
                    maxIdToProcess = lastProcessedId + chunkSize;
                } while (getDossierResult.HasMoreEntities);
            }

            tw.WriteLine("");
            // Reached only when no exception escaped the loop. On failure, Main's catch runs
            // instead and this count is never written.
            tw.WriteLine("Number of processed buyer dossier: " + processedCount);
        }

        /// <summary>
        /// Handles a cancelled latest request, with the profile name choosing the branch. For
        /// "ConsultaQualificacao" and single-phase "Consulta", the cancel event is raised only when
        /// the tendering service reports a contract notice for the dossier PPI. Multi-phase
        /// "Consulta" needs the earlier "ConsultaQualificacao" request and its qualified PPIs. Any
        /// other profile name gives no output and no event. A null profile name throws
        /// NullReferenceException from Equals.
        /// </summary>
        private static void ProcessCancelledRequest(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            // string.Equals on an instance is ordinal and case-sensitive, so the profile name must
            // match exactly.
            if (request.ProfileDocUniqueName.Equals("ConsultaQualificacao"))
            {
                // Makes one remote service call for the dossier. When no contract notice exists,
                // the opportunities are left unchanged.
                if (CheckIfAPreviousRequestWasPublished(dossier.PPI))
                {
                    // The target state and base state are only logged; they are not passed to the
                    // helper call below.
                    WriteInfo("@Change opportunities to STATE ", "DossierCanceledPhase1", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Cancelled", ConsoleColor.Yellow, true);

                    // The helper gets the request's own profile name and identifier; the same
                    // method is used by the single-phase branch further down.
                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest(dossier.CatalogName,
                                                                                                                        dossier.PPI,
                                                                                                                        request.UniqueIdentifier,
                                                                                                                        request.ProfileDocUniqueName,
                                                                                                                        BusinessTransaction.CurrentContext);
                }
                else
                {
                    // Logged in dark yellow with no event, so the dossier still counts as
                    // processed.
                    WriteInfo("No changes needed.", ConsoleColor.DarkYellow);
                }
            }
            else if (request.ProfileDocUniqueName.Equals("Consulta"))
            {
                // Whether the procedure is multi-phase is decided only by the dossier's catalog
                // name, not by the request.
                if (CheckIfProcedureIsMultiPhase(dossier.CatalogName))
                {
                    // Fetches the most recent "ConsultaQualificacao" request for the same dossier.
                    // Its identifier and qualified PPIs are what the multi-phase event below
                    // receives.
                    var previousRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(dossier.UniqueIdentifier, "ConsultaQualificacao");

                    if (previousRequest != null)
                    {
                        // Prints the earlier request on one line, using the same layout as the
                        // current request's info in the main loop.
                        WriteInfo("\t>>> Previous request Info ", previousRequest.UniqueIdentifier, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.State, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.BaseState.ToString(), ConsoleColor.Green, false);
                        WriteInfo(" ProfileDocUniqueName: ", previousRequest.ProfileDocUniqueName, ConsoleColor.Green, true);

                        // The list is empty when the earlier request has no finished award with
                        // qualified suppliers; the event is still raised with that empty list.
                        var ppis = GetRequestQualifiedPPIs(dossier, previousRequest);

                        // The label reads "awarded", but the list holds the earlier request's
                        // qualified PPIs from GetRequestQualifiedPPIs.
                        WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);

                        // Three target groups are logged for second-phase and first-phase
                        // opportunities, but only one helper call follows.
                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities to STATE ", "DossierCanceledPhase2", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Cancelled", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                        // Arguments run in this order: catalog, dossier PPI, current request id,
                        // earlier request id, PPI list, context. The other multi-phase events use
                        // the same order.
                        ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestCancelled(dossier.CatalogName,
                                                                                                                            dossier.PPI,
                                                                                                                            request.UniqueIdentifier,
                                                                                                                            previousRequest.UniqueIdentifier,
                                                                                                                            ppis,
                                                                                                                            BusinessTransaction.CurrentContext);
                    }
                    else
                    {
                        // When the earlier-phase request is missing, nothing is raised for this
                        // dossier and the run goes on with the next one.
                        WriteInfo("*** No previous phase request was found! ***", ConsoleColor.Red);
                    }
                }
                else
                {
                    // Single-phase "Consulta" makes the same contract-notice check as the
                    // "ConsultaQualificacao" branch.
                    if (CheckIfAPreviousRequestWasPublished(dossier.PPI))
                    {
                        WriteInfo("@Change opportunities to STATE ", "DossierCanceled", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Cancelled", ConsoleColor.Yellow, true);

                        // The same cancel helper as in the first-phase branch, here with profile
                        // name "Consulta".
                        ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest(dossier.CatalogName,
                                                                                                                            dossier.PPI,
                                                                                                                            request.UniqueIdentifier,
                                                                                                                            request.ProfileDocUniqueName,
                                                                                                                            BusinessTransaction.CurrentContext);
                    }
                    else
                    {
                        // No contract notice means there is nothing to cancel, so only this line
                        // is written.
                        WriteInfo("No changes needed.", ConsoleColor.DarkYellow);
                    }
                }
            }
        }

        /// <summary>
        /// Handles Draft, NotPublished, NotPublishedLocked and Unpublished requests. Unlike the
        /// cancelled handler, its final else catches every profile name that is neither
        /// "ConsultaQualificacao" nor multi-phase "Consulta". Single-phase and unknown profiles
        /// therefore all get the contract-notice check and the cancel event.
        /// </summary>
        private static void ProcessNotPublishedRequest(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            if (request.ProfileDocUniqueName.Equals("ConsultaQualificacao"))
            {
                // The cancel event is raised only when the tendering service reports a contract
                // notice for the dossier PPI.
                if (CheckIfAPreviousRequestWasPublished(dossier.PPI))
                {
                    WriteInfo("@Change opportunities to STATE ", "DossierCanceledPhase1", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Cancelled", ConsoleColor.Yellow, true);

                    // The same cancel helper used for cancelled requests, so a not-published first
                    // phase ends up with the same call as a cancelled one.
                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest(dossier.CatalogName,
                                                                                                                        dossier.PPI,
                                                                                                                        request.UniqueIdentifier,
                                                                                                                        request.ProfileDocUniqueName,
                                                                                                                        BusinessTransaction.CurrentContext);
                }
                else
                {
                    // Without a contract notice this branch writes only the skip line.
                    WriteInfo("No changes needed.", ConsoleColor.DarkYellow);
                }
            }
            else if (request.ProfileDocUniqueName.Equals("Consulta") && CheckIfProcedureIsMultiPhase(dossier.CatalogName))
            {
                // Reached only for multi-phase "Consulta". Because of the &&, a single-phase
                // "Consulta" falls to the final else instead.
                var previousRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(dossier.UniqueIdentifier, "ConsultaQualificacao");

                if (previousRequest != null)
                {
                    WriteInfo("\t>>> Previous request Info ", previousRequest.UniqueIdentifier, ConsoleColor.Green, false);
                    WriteInfo(" State: ", previousRequest.State, ConsoleColor.Green, false);
                    WriteInfo(" State: ", previousRequest.BaseState.ToString(), ConsoleColor.Green, false);
                    WriteInfo(" ProfileDocUniqueName: ", previousRequest.ProfileDocUniqueName, ConsoleColor.Green, true);

                    // Qualified PPIs of the earlier request; the list is empty when that request
                    // has no finished award with qualified suppliers.
                    var ppis = GetRequestQualifiedPPIs(dossier, previousRequest);

                    WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);


                    WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                    WriteInfo(" opportunities to STATE ", "DossierAwardedPhase1", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Cancelled", ConsoleColor.Yellow, true);

                    WriteInfo("@Change ","1st phase", ConsoleColor.Yellow, false);
                    WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                    WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                    WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                    // Uses the not-published variant of the multi-phase helper, with the same
                    // argument order as the cancelled variant.
                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestNotPublished(dossier.CatalogName,
                                                                                                                               dossier.PPI,
                                                                                                                               request.UniqueIdentifier,
                                                                                                                               previousRequest.UniqueIdentifier,
                                                                                                                               ppis,
                                                                                                                               BusinessTransaction.CurrentContext);

                }
                else
                {
                    // A missing earlier request stops this dossier only; the loop goes on.
                    WriteInfo("*** No previous phase request was found! ***", ConsoleColor.Red);
                }
            }
            else
            {
                // Covers single-phase "Consulta" and any other profile name. A null name would
                // already have thrown at the first Equals.
                if (CheckIfAPreviousRequestWasPublished(dossier.PPI))
                {
                    WriteInfo("@Change opportunities to STATE ", "DossierCanceled", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Cancelled", ConsoleColor.Yellow, true);

                    // Raised for any profile name reaching this branch, as long as a contract
                    // notice exists.
                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest(dossier.CatalogName,
                                                                                                                        dossier.PPI,
                                                                                                                        request.UniqueIdentifier,
                                                                                                                        request.ProfileDocUniqueName,
                                                                                                                        BusinessTransaction.CurrentContext);
                }
                else
                {
                    WriteInfo("No changes needed.", ConsoleColor.DarkYellow);
                }
            }
        }

        /// <summary>
        /// Handles a Published latest request. No contract-notice check is made here. The published
        /// event is raised for "ConsultaQualificacao" and single-phase "Consulta", and the
        /// multi-phase published event when the earlier request exists. Other profile names do
        /// nothing.
        /// </summary>
        private static void ProcessPublishedRequest(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            if (request.ProfileDocUniqueName.Equals("ConsultaQualificacao"))
            {
                // No reply data is read here. The two groups are only logged, and the single
                // helper call receives just the catalog, PPI, request id and profile name.
                WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierRepliedPhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierActivePhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                // This helper is shared with single-phase "Consulta" and with the private,
                // not-yet-due award path.
                ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest(dossier.CatalogName, 
                                                                                                                      dossier.PPI, 
                                                                                                                      request.UniqueIdentifier, 
                                                                                                                      request.ProfileDocUniqueName,
                                                                                                                      BusinessTransaction.CurrentContext);
            }
            else if (request.ProfileDocUniqueName.Equals("Consulta"))
            {
                // Multi-phase is decided again from the catalog name alone.
                if (CheckIfProcedureIsMultiPhase(dossier.CatalogName))
                {
                    // The earlier request is looked up by dossier id and the fixed name
                    // "ConsultaQualificacao", whatever its state.
                    var previousRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(dossier.UniqueIdentifier, "ConsultaQualificacao");

                    if (previousRequest != null)
                    {
                        WriteInfo("\t>>> Previous request Info ", previousRequest.UniqueIdentifier, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.State, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.BaseState.ToString(), ConsoleColor.Green, false);
                        WriteInfo(" ProfileDocUniqueName: ", previousRequest.ProfileDocUniqueName, ConsoleColor.Green, true);

                        // The earlier phase's qualified PPIs are the only supplier list passed to
                        // the event below.
                        var ppis = GetRequestQualifiedPPIs(dossier, previousRequest);

                        WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);

                        // Four groups are logged: second-phase replied and active, and first-phase
                        // lost and expired.
                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierRepliedPhase2", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierActivePhase2", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                        // Raised only when the earlier request was found; otherwise the red line
                        // below is written and no event is raised.
                        ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestPublished(dossier.CatalogName, 
                                                                                                                               dossier.PPI,
                                                                                                                               request.UniqueIdentifier,
                                                                                                                               previousRequest.UniqueIdentifier,
                                                                                                                               ppis,
                                                                                                                               BusinessTransaction.CurrentContext);
                    }
                    else
                    {
                        // Same missing-request handling as the other handlers: log only, keep
                        // going.
                        WriteInfo("*** No previous phase request was found! ***", ConsoleColor.Red);
                    }
                }
                else
                {
                    // Single-phase "Consulta" uses the same helper as "ConsultaQualificacao"; the
                    // two differ only in the profile name passed.
                    WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierReplied", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                    WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierActive", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest(dossier.CatalogName, 
                                                                                                                          dossier.PPI, 
                                                                                                                          request.UniqueIdentifier, 
                                                                                                                          request.ProfileDocUniqueName,
                                                                                                                          BusinessTransaction.CurrentContext);
                }
            }
        }

        /// <summary>
        /// Handles a Suspended latest request, branching the same way as the published handler.
        /// Single requests raise the suspend helper, and multi-phase second phases raise the
        /// multi-phase suspended helper. No contract-notice check is made, and other profile names
        /// do nothing.
        /// </summary>
        private static void ProcessSuspendedRequest(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            if (request.ProfileDocUniqueName.Equals("ConsultaQualificacao"))
            {
                // The suspended target states mirror the published ones, with "Suspended" appended
                // to the state name while the base states stay Replied and Active.
                WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierRepliedPhase1Suspended", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierActivePhase1Suspended", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                // A first-phase suspension raises the same helper as a single-phase one; only the
                // profile name differs.
                ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerSuspendRequest(dossier.CatalogName, 
                                                                                                                     dossier.PPI, 
                                                                                                                     request.UniqueIdentifier, 
                                                                                                                     request.ProfileDocUniqueName,
                                                                                                                     BusinessTransaction.CurrentContext);
            }
            else if (request.ProfileDocUniqueName.Equals("Consulta"))
            {
                // The catalog name decides multi-phase here, as in every handler.
                if (CheckIfProcedureIsMultiPhase(dossier.CatalogName))
                {
                    var previousRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(dossier.UniqueIdentifier, "ConsultaQualificacao");

                    if (previousRequest != null)
                    {
                        WriteInfo("\t>>> Previous request Info ", previousRequest.UniqueIdentifier, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.State, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.BaseState.ToString(), ConsoleColor.Green, false);
                        WriteInfo(" ProfileDocUniqueName: ", previousRequest.ProfileDocUniqueName, ConsoleColor.Green, true);

                        // Qualified PPIs of the earlier phase; the list is empty when that phase
                        // has no finished award.
                        var ppis = GetRequestQualifiedPPIs(dossier, previousRequest);

                        WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);

                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierRepliedPhase2Suspended", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierActivePhase2Suspended", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                        // The multi-phase suspended helper gets both request identifiers and the
                        // earlier phase's qualified PPIs.
                        ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestSuspended(dossier.CatalogName, 
                                                                                                                               dossier.PPI,
                                                                                                                               request.UniqueIdentifier,
                                                                                                                               previousRequest.UniqueIdentifier,
                                                                                                                               ppis,
                                                                                                                               BusinessTransaction.CurrentContext);
                    }
                    else
                    {
                        // No earlier phase means no event for this dossier.
                        WriteInfo("*** No previous phase request was found! ***", ConsoleColor.Red);
                    }
                }
                else
                {
                    WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierRepliedSuspended", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                    WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierActiveSuspended", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                    // Same suspend helper as the first-phase branch, with profile name "Consulta".
                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerSuspendRequest(dossier.CatalogName, 
                                                                                                                         dossier.PPI, 
                                                                                                                         request.UniqueIdentifier, 
                                                                                                                         request.ProfileDocUniqueName,
                                                                                                                         BusinessTransaction.CurrentContext);
                }
            }
        }

        /// <summary>
        /// Handles UnderAnalysis, Closed and ClosedLocked latest requests. Single requests raise
        /// the reached-due-date event. Multi-phase "Consulta" raises the multi-phase under-analysis
        /// event with the earlier request's qualified PPIs. Other profile names do nothing.
        /// </summary>
        private static void ProcessUnderAnalysisRequest(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            if (request.ProfileDocUniqueName.Equals("ConsultaQualificacao"))
            {
                // Submitted replies move to under analysis and unsubmitted ones to expired; both
                // groups are logged before one helper call.
                WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierUnderAnalysisPhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "UnderAnalysis", ConsoleColor.Yellow, true);

                WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                // The reached-due-date helper is also used by the award handler when a
                // single-phase request has no contracts.
                ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies(dossier.CatalogName,
                                                                                                                                       dossier.PPI,
                                                                                                                                       request.UniqueIdentifier,
                                                                                                                                       request.ProfileDocUniqueName,
                                                                                                                                       BusinessTransaction.CurrentContext);
            }
            else if (request.ProfileDocUniqueName.Equals("Consulta"))
            {
                // Catalog-name check for multi-phase, the same as in the other handlers.
                if (CheckIfProcedureIsMultiPhase(dossier.CatalogName))
                {
                    var previousRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(dossier.UniqueIdentifier, "ConsultaQualificacao");

                    if (previousRequest != null)
                    {
                        WriteInfo("\t>>> Previous request Info ", previousRequest.UniqueIdentifier, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.State, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.BaseState.ToString(), ConsoleColor.Green, false);
                        WriteInfo(" ProfileDocUniqueName: ", previousRequest.ProfileDocUniqueName, ConsoleColor.Green, true);

                        // Qualified PPIs of the earlier phase, passed as the single supplier list.
                        var ppis = GetRequestQualifiedPPIs(dossier, previousRequest);

                        WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);

                        // Second-phase opportunities are logged as under analysis or expired, and
                        // first-phase ones as lost or expired.
                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierUnderAnalysisPhase2", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "UnderAnalysis", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierExpiredPhase2", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                        // The same helper is used by the award handler when a multi-phase second
                        // phase has no contracts yet.
                        ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestUnderAnalysis(dossier.CatalogName,
                                                                                                                                   dossier.PPI,
                                                                                                                                   request.UniqueIdentifier,
                                                                                                                                   previousRequest.UniqueIdentifier,
                                                                                                                                   ppis,
                                                                                                                                   BusinessTransaction.CurrentContext);
                    }
                    else
                    {
                        // Log only; the run continues with the next dossier.
                        WriteInfo("*** No previous phase request was found! ***", ConsoleColor.Red);
                    }
                }
                else
                {
                    WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierUnderAnalysis", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "UnderAnalysis", ConsoleColor.Yellow, true);

                    WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                    WriteInfo(" replies to STATE ", "DossierExpired", ConsoleColor.Yellow, false);
                    WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                    // Single-phase "Consulta" takes the same reached-due-date helper as
                    // "ConsultaQualificacao", with its own profile name.
                    ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies(dossier.CatalogName, 
                                                                                                                                           dossier.PPI, 
                                                                                                                                           request.UniqueIdentifier, 
                                                                                                                                           request.ProfileDocUniqueName,
                                                                                                                                           BusinessTransaction.CurrentContext);
                }
            }
        }

        /// <summary>
        /// Handles an AwardedLocked latest request, the handler with the most branches. For
        /// "ConsultaQualificacao", the request's own qualified PPIs go to the phase-one award
        /// event. For multi-phase "Consulta", active contracts decide between the phase-two award
        /// event and, when there are none, the under-analysis event. For single-phase "Consulta",
        /// contracts lead to the single-phase award event; without them, private catalogs choose by
        /// due date and other catalogs take the reached-due-date event.
        /// </summary>
        private static void ProcessAwardedRequest(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            if (request.ProfileDocUniqueName.Equals("ConsultaQualificacao"))
            {
                // The award is read from the latest request itself here, not from an earlier
                // phase.
                var ppis = GetRequestQualifiedPPIs(dossier, request);

                WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);

                // Three groups are logged: qualified, not qualified and no reply. Only the
                // qualified list is passed on.
                WriteInfo("@Change ", "QUALIFIED", ConsoleColor.Yellow, false);
                WriteInfo(" opportunities to STATE ", "DossierAwardedPhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Awarded", ConsoleColor.Yellow, true);

                WriteInfo("@Change ", "NOT QUALIFIED", ConsoleColor.Yellow, false);
                WriteInfo(" opportunities to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                // request.UniqueIdentifier fills both request-id positions; no earlier request is
                // looked up on this path.
                ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase1(dossier.CatalogName,
                                                                                                                           dossier.PPI,
                                                                                                                           request.UniqueIdentifier,
                                                                                                                           request.UniqueIdentifier,
                                                                                                                           ppis,
                                                                                                                           BusinessTransaction.CurrentContext);
            }
            else if (request.ProfileDocUniqueName.Equals("Consulta"))
            {
                // For "Consulta", multi-phase again comes from the catalog name.
                if (CheckIfProcedureIsMultiPhase(dossier.CatalogName))
                {
                    // The is-pattern turns both a null result and an empty page into an empty
                    // list. Otherwise the supplier PPIs of active contracts for this request are
                    // collected, duplicates kept. These queries run before the earlier-request
                    // check, so they run even when that request turns out to be missing.
                    var awardedPPIs = ProcurementContract.Repository.GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIs(request.UniqueIdentifier) is PagedList<GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIsQueryResultSet> awardedContracts && awardedContracts.Count > 0 ?
                         awardedContracts.Select(item => item.SupplierPPI).ToList() : new List<string>();

                    // Queried only when some supplier holds a contract. It keeps each
                    // reply-analysis PPI that is not among the awarded ones, using exact string
                    // comparison. Example: contracts for A and replies analysed for A, B and C
                    // give awarded [A] and not awarded [B, C]. With no contracts the reply query
                    // is skipped and the list is empty.
                    var notAwardedPPIs = awardedPPIs.Count > 0 ?
                        ReplyAnalysis.Repository.GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIs(request.UniqueIdentifier) is PagedList<GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIsQueryResultSet> repliesFromAwards && repliesFromAwards.Count > 0 ?
                             repliesFromAwards.Where(item => !awardedPPIs.Exists(awardedItem => awardedItem.Equals(item.SupplierPPI))).Select(item => item.SupplierPPI).ToList() : new List<string>() : new List<string>();

                    // The earlier phase is fetched after both supplier lists are built; it is
                    // needed on both sub-branches below.
                    var previousRequest = ProcedureRequest.Repository.GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(dossier.UniqueIdentifier, "ConsultaQualificacao");

                    if (previousRequest != null)
                    {
                        WriteInfo("\t>>> Previous request Info ", previousRequest.UniqueIdentifier, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.State, ConsoleColor.Green, false);
                        WriteInfo(" State: ", previousRequest.BaseState.ToString(), ConsoleColor.Green, false);
                        WriteInfo(" ProfileDocUniqueName: ", previousRequest.ProfileDocUniqueName, ConsoleColor.Green, true);

                        // Any active contract on the current request selects the phase-two award
                        // path. With none, the dossier goes down the under-analysis path.
                        if (awardedPPIs.Count > 0)
                        {
                            // Both lists are printed, and either may be empty except the awarded
                            // one, which has at least one entry on this path.
                            WritePPIsInfo("\t>>> Request awarded PPIs: ", awardedPPIs);
                            WritePPIsInfo("\t>>> Request lost PPIs: ", notAwardedPPIs);

                            WriteInfo("@Change ", "2nd phase AWARDED", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities replies to STATE ", "DossierUnderAnalysisPhase2", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Awarded", ConsoleColor.Yellow, true);

                            WriteInfo("@Change ", "2nd phase NOT AWARDED", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities replies to STATE ", "DossierExpiredPhase2", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                            WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                            WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                            // The only event in this class that takes two supplier lists: the
                            // awarded PPIs and the not-awarded ones derived above.
                            ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase2(dossier.CatalogName,
                                                                                                                                        dossier.PPI,
                                                                                                                                        request.UniqueIdentifier,
                                                                                                                                        previousRequest.UniqueIdentifier,
                                                                                                                                        awardedPPIs,
                                                                                                                                        notAwardedPPIs,
                                                                                                                                        BusinessTransaction.CurrentContext);


                        }
                        else
                        {
                            // awardedPPIs is empty on this path, so the variable is reused for the
                            // earlier request's qualified PPIs. Those become the single list
                            // passed to the under-analysis event.
                            awardedPPIs = GetRequestQualifiedPPIs(dossier, previousRequest);

                            WritePPIsInfo("\t>>> Previous request awarded PPIs: ", awardedPPIs);

                            // The log groups match those of the multi-phase under-analysis
                            // handler, since the same helper is raised below.
                            WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierUnderAnalysisPhase2", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "UnderAnalysis", ConsoleColor.Yellow, true);

                            WriteInfo("@Change ", "2nd phase", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierExpiredPhase2", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                            WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierLostPhase1", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                            WriteInfo("@Change ", "1st phase", ConsoleColor.Yellow, false);
                            WriteInfo(" opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierExpiredPhase1", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                            ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestUnderAnalysis(dossier.CatalogName,
                                                                                                                                       dossier.PPI,
                                                                                                                                       request.UniqueIdentifier,
                                                                                                                                       previousRequest.UniqueIdentifier,
                                                                                                                                       awardedPPIs,
                                                                                                                                       BusinessTransaction.CurrentContext);
                        }
                    }
                    else
                    {
                        // Any contract or reply queries above have already run; only the event is
                        // skipped.
                        WriteInfo("*** No previous phase request was found! ***", ConsoleColor.Red);
                    }
                }
                else
                {
                    // Single-phase path, with the same null-or-empty handling as the multi-phase
                    // contract query.
                    var ppis = ProcurementContract.Repository.GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIs(request.UniqueIdentifier) is PagedList<GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIsQueryResultSet> contracts && contracts.Count > 0 ?
                         contracts.Select(item => item.SupplierPPI).ToList() : new List<string>();

                    // An award event is raised only when some supplier holds an active contract on
                    // this request.
                    if (ppis.Count > 0)
                    {
                        WritePPIsInfo("\t>>> Request awarded PPIs: ", ppis);

                        // Three groups are logged: awarded, not awarded and no reply. Only the
                        // awarded list is passed on.
                        WriteInfo("@Change ", "AWARDED", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities to STATE ", "DossierAwarded", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Awarded", ConsoleColor.Yellow, true);

                        WriteInfo("@Change ", "NOT AWARDED", ConsoleColor.Yellow, false);
                        WriteInfo(" opportunities to STATE ", "DossierLost", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Lost", ConsoleColor.Yellow, true);

                        WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                        WriteInfo(" replies to STATE ", "DossierExpired", ConsoleColor.Yellow, false);
                        WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                        // As in the phase-one award, the same request id fills both request-id
                        // positions.
                        ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForSinglePhaseOpportunityRequestAwarded(dossier.CatalogName,
                                                                                                                               dossier.PPI,
                                                                                                                               request.UniqueIdentifier,
                                                                                                                               request.UniqueIdentifier,
                                                                                                                               ppis,
                                                                                                                               BusinessTransaction.CurrentContext);
                    }
                    else
                    {
                        // With no contracts, the catalog name decides whether the due date is
                        // looked at.
                        if (CheckIfProcedureIsPrivate(dossier.CatalogName))
                        {
                            // A missing due date counts as not reached, as does one equal to or
                            // later than the current UTC time, because the comparison is strict.
                            // Example: a due date one hour before DateTime.UtcNow takes the
                            // under-analysis path; one an hour after takes the published path.
                            if (request.DueDateForReceivingReplies.HasValue && request.DueDateForReceivingReplies.Value < DateTime.UtcNow)
                            {
                                WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                                WriteInfo(" replies to STATE ", "DossierUnderAnalysis", ConsoleColor.Yellow, false);
                                WriteInfo(" and BASESTATE ", "UnderAnalysis", ConsoleColor.Yellow, true);

                                WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                                WriteInfo(" replies to STATE ", "DossierExpired", ConsoleColor.Yellow, false);
                                WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                                // A past due date gives the same event as a closed single-phase
                                // request.
                                ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies(dossier.CatalogName,
                                                                                                                                                       dossier.PPI,
                                                                                                                                                       request.UniqueIdentifier,
                                                                                                                                                       request.ProfileDocUniqueName,
                                                                                                                                                       BusinessTransaction.CurrentContext);
                            }
                            else
                            {
                                WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                                WriteInfo(" replies to STATE ", "DossierReplied", ConsoleColor.Yellow, false);
                                WriteInfo(" and BASESTATE ", "Replied", ConsoleColor.Yellow, true);

                                WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                                WriteInfo(" replies to STATE ", "DossierActive", ConsoleColor.Yellow, false);
                                WriteInfo(" and BASESTATE ", "Active", ConsoleColor.Yellow, true);

                                // A due date not yet passed gives the same event as a published
                                // single-phase request.
                                ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest(dossier.CatalogName,
                                                                                                                                      dossier.PPI,
                                                                                                                                      request.UniqueIdentifier,
                                                                                                                                      request.ProfileDocUniqueName,
                                                                                                                                      BusinessTransaction.CurrentContext);
                            }
                        }
                        else
                        {
                            // Non-private catalogs with no contracts take the reached-due-date
                            // event without looking at the date.
                            WriteInfo("@Change opportunities ", "WITH SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierUnderAnalysis", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "UnderAnalysis", ConsoleColor.Yellow, true);

                            WriteInfo("@Change opportunities ", "WITH NO SUBMITTED", ConsoleColor.Yellow, false);
                            WriteInfo(" replies to STATE ", "DossierExpired", ConsoleColor.Yellow, false);
                            WriteInfo(" and BASESTATE ", "Expired", ConsoleColor.Yellow, true);

                            ProcedureProfileHelper.RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies(dossier.CatalogName,
                                                                                                                                                   dossier.PPI,
                                                                                                                                                   request.UniqueIdentifier,
                                                                                                                                                   request.ProfileDocUniqueName,
                                                                                                                                                   BusinessTransaction.CurrentContext);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the supplier PPIs from the finished award of the given request: one entry per
        /// row, in the repository's order, duplicates kept. A null or empty result gives a new
        /// empty list, so callers never receive null. Example: rows for suppliers A and B give [A,
        /// B].
        /// </summary>
        private static List<string> GetRequestQualifiedPPIs(GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet dossier, ProcedureRequest request)
        {
            var award = Award.Repository.GetFromFinishedAwardByRequestUniqueIdentifierQualifiedSupplierPPIs(request.UniqueIdentifier);
            if (award != null && award.Count > 0)
            {
                return award.Select(ppi => ppi.SupplierPPI).ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Asks the tendering service whether a contract notice exists for the PPI. Returns true
        /// only when the response, its QueryResult and the nullable ContractNoticeRefExists are all
        /// present and the flag is true; any missing piece counts as false.
        /// </summary>
        private static bool CheckIfAPreviousRequestWasPublished(string ppi)
        {
            CheckIfContractNoticeExistsForPPIResponseMessage response;

            // A new client is created for each call and disposed by the using block; the response
            // is read only after disposal.
            using (var client = new TenderingServiceClient())
            {
                // The message takes BusinessTransaction.CurrentContext. Every caller in this class
                // runs inside the transaction opened in StartMigratingBuyerDossiers.
                var request = new CheckIfContractNoticeExistsForPPIRequestMessage(BusinessTransaction.CurrentContext);
                request.PPI = ppi;

                response = client.CheckIfContractNoticeExistsForPPI(request);
            }

            // Each null check guards the next member access, so a partial response returns false
            // instead of throwing.
            if (response != null && response.QueryResult != null && response.QueryResult.ContractNoticeRefExists != null && response.QueryResult.ContractNoticeRefExists.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes one whole line in one color, then restores the default. A call with a string and
        /// a color, such as the "No changes needed." lines, binds to this overload; a call with two
        /// strings binds to the one below.
        /// </summary>
        private static void WriteInfo(string info, ConsoleColor infoColor = ConsoleColor.Green)
        {
            Console.ForegroundColor = infoColor;
            tw.WriteLine(info);
            Console.ForegroundColor = defaultColor;
        }

        /// <summary>
        /// Writes a label in the default color, then a value in infoColor. With breakLine false the
        /// output stays on the same line, which is how the handlers build one line from several
        /// calls; the last call passes true to end it.
        /// </summary>
        private static void WriteInfo(string label, string info, ConsoleColor infoColor = ConsoleColor.Green, bool breakLine = true)
        {
            // Reset first so the label never inherits a color left by an earlier partial write.
            Console.ForegroundColor = defaultColor;
            tw.Write(label);
            Console.ForegroundColor = infoColor;
            if (breakLine)
            {
                tw.WriteLine(info);
            }
            else
            {
                tw.Write(info);
            }
            Console.ForegroundColor = defaultColor;
        }

        /// <summary>
        /// Writes the label and the PPIs joined with ", " on one line. An empty list prints only
        /// the label, and [A, B] prints "A, B". Every caller passes a list that is never null.
        /// </summary>
        private static void WritePPIsInfo(string label, List<string> ppis)
        {
            Console.ForegroundColor = defaultColor;
            tw.Write(label);
            Console.ForegroundColor = ConsoleColor.Green;
            tw.WriteLine(string.Join(", ", ppis));
            Console.ForegroundColor = defaultColor;
        }

        /// <summary>
        /// Makes sure the directory named by the LogsDirectory setting exists, then opens the log
        /// file for writing. Both branches of the return start with an empty file: File.CreateText
        /// creates a missing file, and a StreamWriter with append false overwrites an existing one.
        /// So each run replaces the earlier log for the same prefix and marketplace.
        /// </summary>
        private static TextWriter CreateWriterInWorkingDirectory(string fileName)
        {
            string filesPath = ConfigurationManager.AppSettings["LogsDirectory"];
            // Directory.CreateDirectory also creates any missing parent folders. A missing setting
            // gives null, so Exists returns false and CreateDirectory throws
            // ArgumentNullException.
            if (!Directory.Exists(filesPath))
            {
                Directory.CreateDirectory(filesPath);
            }

            // The name is built from the LogsDirectory and MarketplaceName settings and joined to
            // the folder with the system's separator. With LogsDirectory "C:\Logs" and
            // MarketplaceName "X", the path on Windows is "C:\Logs\Opportunities-State-Migration-X.txt".
            string path = Path.Combine(filesPath, string.Format("{0}-{1}.txt", fileName, ConfigurationManager.AppSettings["MarketplaceName"]));
            // The caller owns the returned writer; Main hands it to the combined writer that it
            // closes in its finally block.
            return !File.Exists(path)
                ? File.CreateText(path)
                : new StreamWriter(path, false);
        }

        /// <summary>
        /// Classifies a catalog name as multi-phase by exact, case-sensitive match against four
        /// names. Anything else, including a name that differs only in case, counts as
        /// single-phase. A null catalog name throws NullReferenceException.
        /// </summary>
        private static bool CheckIfProcedureIsMultiPhase(string catalogName)
        {
            if (catalogName.Equals("ProcedimentoPorNegociacao") || catalogName.Equals("PublicoComPreviaQualificacao") || catalogName.Equals("NegociadoConPublicidad") || catalogName.Equals("Restringido"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies a catalog name as private by exact, case-sensitive match against six names.
        /// It is used only on the single-phase award path when there are no contracts.
        /// </summary>
        private static bool CheckIfProcedureIsPrivate(string catalogName)
        {
            if (catalogName.Equals("Privado") || catalogName.Equals("PrivadoOrcamento") || catalogName.Equals("PrivadoPorConvite") || catalogName.Equals("CorporateRFI") || catalogName.Equals("CorporateRFP") || catalogName.Equals("CorporateRFPevaluation"))
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
