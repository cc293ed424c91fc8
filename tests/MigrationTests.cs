/*
 * Runs the built migration program end to end, one process per test, on marketplace data written
 * as JSON, and checks three outputs: the text on standard output, the log file the program writes,
 * and the event lines that the procedure profile stub appends. Each fact sets up a few buyer
 * dossiers with their procedure requests, awards, contracts, reply analyses and contract notices.
 * Its assertions fix which event, if any, each dossier yields from its latest request's base
 * state, its catalog, an earlier first-phase request and the supplier lists. Run gives each
 * process a fresh temporary folder as its working directory and deletes the folder afterwards, so
 * no test sees another's files.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.OpportunitiesDossierState.Migrate.Tests
{
    /// <summary>
    /// Each test runs the built program on its own marketplace data, in a fresh folder, and reads
    /// the console output, the log file and the raised events.
    /// </summary>
    public class MigrationTests
    {
        /// <summary>
        /// The dossier Ids are spread from 1 to 1200 with gaps between them. Whatever Id windows
        /// the program reads, each dossier header must appear exactly once and in Id order, so a
        /// window that is read twice or skipped makes the test fail.
        /// </summary>
        [Fact]
        public void ReadsEveryIdWindowOnceAndLogsWhatTheConsoleShows()
        {
            // The JSON goes through the stub repository, so BaseState must be an enum name or
            // null, while State is free text that is only printed.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Publico" },
                    { "Id": 501, "UniqueIdentifier": "BD-501", "PPI": "PPI-B501", "CatalogName": "Privado" },
                    { "Id": 502, "UniqueIdentifier": "BD-502", "PPI": "PPI-B502", "CatalogName": "Publico" },
                    { "Id": 1200, "UniqueIdentifier": "BD-1200", "PPI": "PPI-B1200", "CatalogName": "Restringido" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-501", "BuyerDossierUniqueIdentifier": "BD-501", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-1200", "BuyerDossierUniqueIdentifier": "BD-1200", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "ConsultaQualificacao" } ] }
                """);

            // A header line reads "##### BUYER DOSSIER BD-501 ...", so after splitting on spaces,
            // index 3 holds the dossier identifier. The Split('\n') call assumes the output uses
            // bare newlines.
            var dossiers = run.Output.Split('\n').Where(line => line.StartsWith("##### BUYER DOSSIER ")).Select(line => line.Split(' ')[3]);
            Assert.Equal(new[] { "BD-1", "BD-501", "BD-502", "BD-1200" }, dossiers);
            // BD-1 and BD-502 have no procedure request, which gives two "No request was found."
            // lines, and neither dossier raises an event.
            Assert.Equal(2, Count(run.Output, "No request was found."));
            Assert.Contains("Number of processed buyer dossier: 4\n", run.Output);
            Assert.Contains("Ellapsed time: ", run.Output);
            // The log file must hold exactly what the console showed, including the summary and
            // elapsed-time lines.
            Assert.Equal(run.Output, run.Log);
            // Each event line holds the event name, catalog, dossier PPI, request identifier and
            // profile, separated by tabs. BD-501 and BD-1200 each have a single Published request,
            // so both get the single-request published event, in dossier order.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest\tPrivado\tPPI-B501\tREQ-501\tConsulta",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest\tRestringido\tPPI-B1200\tREQ-1200\tConsultaQualificacao",
            }, run.Events);
        }

        [Fact]
        public void NotPublishedRequestsCancelOnlyWhenAContractNoticeExists()
        {
            // Draft, NotPublished, Unpublished and NotPublishedLocked base states are mixed here.
            // Contract notices exist only for PPI-B1 and PPI-B4, which are dossier PPIs, not
            // supplier PPIs.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Publico" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "Publico" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Restringido" },
                    { "Id": 4, "UniqueIdentifier": "BD-4", "PPI": "PPI-B4", "CatalogName": "Publico" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Draft", "BaseState": "Draft", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2", "BuyerDossierUniqueIdentifier": "BD-2", "State": "NotPublished", "BaseState": "NotPublished", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3A", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-3B", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Unpublished", "BaseState": "Unpublished", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-4", "BuyerDossierUniqueIdentifier": "BD-4", "State": "Locked", "BaseState": "NotPublishedLocked", "ProfileDocUniqueName": "Other" } ],
                  "Awards": [ { "RequestUniqueIdentifier": "REQ-3A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1", "PPI-S2" ] } ],
                  "ContractNotices": [ { "PPI": "PPI-B1" }, { "PPI": "PPI-B4" } ] }
                """);

            // Only BD-2 prints "No changes needed.": its NotPublished request has no contract
            // notice for PPI-B2.
            Assert.Equal(1, Count(run.Output, "No changes needed."));
            // BD-1 (Draft) and BD-4 (NotPublishedLocked) have notices, so they get cancel events
            // that carry their own profile, even "Other". BD-3's latest request, REQ-3B, follows
            // REQ-3A, whose finished award qualified PPI-S1 and PPI-S2. It therefore gets the
            // multi-phase not-published event with REQ-3A as the previous request and
            // "PPI-S1,PPI-S2", although no notice lists PPI-B3.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest\tPublico\tPPI-B1\tREQ-1\tConsultaQualificacao",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestNotPublished\tRestringido\tPPI-B3\tREQ-3B\tREQ-3A\tPPI-S1,PPI-S2",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest\tPublico\tPPI-B4\tREQ-4\tOther",
            }, run.Events);
        }

        [Fact]
        public void PublishedRequestsRaiseThePublishedEvents()
        {
            // BD-1 and BD-2 each have one Published request. BD-3 has an awarded
            // ConsultaQualificacao request followed by a Published Consulta request.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "Privado" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "NegociadoConPublicidad" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3A", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-3B", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "Consulta" } ],
                  "Awards": [ { "RequestUniqueIdentifier": "REQ-3A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1" ] } ] }
                """);

            // The previous-phase line shows both the free-text State and the BaseState of REQ-3A,
            // with a tab in front.
            Assert.Contains("\t>>> Previous request Info REQ-3A State: Awarded State: AwardedLocked ProfileDocUniqueName: ConsultaQualificacao\n", run.Output);
            // Single requests give the single-request published event whatever their catalog or
            // profile. BD-3 gets the multi-phase published event with REQ-3A and its one qualified
            // supplier.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest\tRestringido\tPPI-B1\tREQ-1\tConsultaQualificacao",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest\tPrivado\tPPI-B2\tREQ-2\tConsulta",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestPublished\tNegociadoConPublicidad\tPPI-B3\tREQ-3B\tREQ-3A\tPPI-S1",
            }, run.Events);
        }

        [Fact]
        public void CancelledRequestsRaiseTheCancelEvents()
        {
            // BD-1 and BD-3 have contract notices; BD-2 is multi-phase without one, and BD-4 is
            // single-phase without one.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "PublicoComPreviaQualificacao" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Publico" },
                    { "Id": 4, "UniqueIdentifier": "BD-4", "PPI": "PPI-B4", "CatalogName": "Publico" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Cancelled", "BaseState": "Cancelled", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2A", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2B", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Cancelled", "BaseState": "Cancelled", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Cancelled", "BaseState": "Cancelled", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-4", "BuyerDossierUniqueIdentifier": "BD-4", "State": "Cancelled", "BaseState": "Cancelled", "ProfileDocUniqueName": "Consulta" } ],
                  "Awards": [ { "RequestUniqueIdentifier": "REQ-2A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1", "PPI-S2" ] } ],
                  "ContractNotices": [ { "PPI": "PPI-B1" }, { "PPI": "PPI-B3" } ] }
                """);

            // Only BD-4 prints "No changes needed.": it is a cancelled single request whose PPI-B4
            // has no contract notice.
            Assert.Equal(1, Count(run.Output, "No changes needed."));
            // BD-2's multi-phase cancelled event is raised although PPI-B2 has no notice, so the
            // notice check decides only for the single requests.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest\tRestringido\tPPI-B1\tREQ-1\tConsultaQualificacao",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestCancelled\tPublicoComPreviaQualificacao\tPPI-B2\tREQ-2B\tREQ-2A\tPPI-S1,PPI-S2",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest\tPublico\tPPI-B3\tREQ-3\tConsulta",
            }, run.Events);
        }

        [Fact]
        public void SuspendedRequestsRaiseTheSuspendEvents()
        {
            // No contract notices are listed, which shows that suspended requests need none.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "ProcedimentoPorNegociacao" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Privado" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Suspended", "BaseState": "Suspended", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2A", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2B", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Suspended", "BaseState": "Suspended", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Suspended", "BaseState": "Suspended", "ProfileDocUniqueName": "Consulta" } ],
                  "Awards": [ { "RequestUniqueIdentifier": "REQ-2A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1" ] } ] }
                """);

            // Both single suspended requests get the single-request suspend event. BD-2 gets the
            // multi-phase suspended event with REQ-2A's qualified PPI-S1.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerSuspendRequest\tRestringido\tPPI-B1\tREQ-1\tConsultaQualificacao",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestSuspended\tProcedimentoPorNegociacao\tPPI-B2\tREQ-2B\tREQ-2A\tPPI-S1",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerSuspendRequest\tPrivado\tPPI-B3\tREQ-3\tConsulta",
            }, run.Events);
        }

        [Fact]
        public void UnderAnalysisAndClosedRequestsRaiseTheReachedDueDateEvents()
        {
            // UnderAnalysis, Closed and ClosedLocked base states are each used once.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "Restringido" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Publico" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "UnderAnalysis", "BaseState": "UnderAnalysis", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2A", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2B", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Closed", "BaseState": "Closed", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Closed", "BaseState": "ClosedLocked", "ProfileDocUniqueName": "Consulta" } ],
                  "Awards": [ { "RequestUniqueIdentifier": "REQ-2A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1", "PPI-S2" ] } ] }
                """);

            // The UnderAnalysis request (BD-1) and the ClosedLocked request (BD-3) both give the
            // reached-due-date event. The Closed second phase on BD-2 gives the multi-phase
            // under-analysis event, with REQ-2A and "PPI-S1,PPI-S2".
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies\tRestringido\tPPI-B1\tREQ-1\tConsultaQualificacao",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestUnderAnalysis\tRestringido\tPPI-B2\tREQ-2B\tREQ-2A\tPPI-S1,PPI-S2",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies\tPublico\tPPI-B3\tREQ-3\tConsulta",
            }, run.Events);
        }

        [Fact]
        public void AwardedRequestsSplitSuppliersByAwardContractsAndDeadline()
        {
            // All seven dossiers end in an AwardedLocked request. They differ in having an earlier
            // phase, a finished award, active contracts, reply analyses and a due date that is in
            // the past (2020) or the future (2999).
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "Restringido" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Restringido" },
                    { "Id": 4, "UniqueIdentifier": "BD-4", "PPI": "PPI-B4", "CatalogName": "Publico" },
                    { "Id": 5, "UniqueIdentifier": "BD-5", "PPI": "PPI-B5", "CatalogName": "Privado" },
                    { "Id": 6, "UniqueIdentifier": "BD-6", "PPI": "PPI-B6", "CatalogName": "CorporateRFI" },
                    { "Id": 7, "UniqueIdentifier": "BD-7", "PPI": "PPI-B7", "CatalogName": "Publico" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2A", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-2B", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3A", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-3B", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-4", "BuyerDossierUniqueIdentifier": "BD-4", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-5", "BuyerDossierUniqueIdentifier": "BD-5", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta", "DueDateForReceivingReplies": "2020-01-31T12:00:00Z" },
                    { "UniqueIdentifier": "REQ-6", "BuyerDossierUniqueIdentifier": "BD-6", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta", "DueDateForReceivingReplies": "2999-01-31T12:00:00Z" },
                    { "UniqueIdentifier": "REQ-7", "BuyerDossierUniqueIdentifier": "BD-7", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta", "DueDateForReceivingReplies": "2999-01-31T12:00:00Z" } ],
                  "Awards": [
                    { "RequestUniqueIdentifier": "REQ-1", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1", "PPI-S2" ] },
                    { "RequestUniqueIdentifier": "REQ-2A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S1", "PPI-S2", "PPI-S3" ] },
                    { "RequestUniqueIdentifier": "REQ-3A", "Finished": true, "QualifiedSupplierPPIs": [ "PPI-S4" ] } ],
                  "ProcurementContracts": [
                    { "RequestUniqueIdentifier": "REQ-2B", "SupplierPPI": "PPI-S1", "Active": true },
                    { "RequestUniqueIdentifier": "REQ-2B", "SupplierPPI": "PPI-S2", "Active": false },
                    { "RequestUniqueIdentifier": "REQ-4", "SupplierPPI": "PPI-S5", "Active": true } ],
                  "ReplyAnalyses": [
                    { "RequestUniqueIdentifier": "REQ-2B", "SupplierPPI": "PPI-S1" },
                    { "RequestUniqueIdentifier": "REQ-2B", "SupplierPPI": "PPI-S2" },
                    { "RequestUniqueIdentifier": "REQ-2B", "SupplierPPI": "PPI-S3" },
                    { "RequestUniqueIdentifier": "REQ-2B", "SupplierPPI": "PPI-S3" } ] }
                """);

            // For REQ-2B, the reply analyses list S1, S2, S3 and S3, and the only active contract
            // is with S1; the S2 contract is inactive and does not count. Removing S1 leaves
            // "PPI-S2, PPI-S3, PPI-S3", so order and duplicates are kept.
            Assert.Contains("\t>>> Request lost PPIs: PPI-S2, PPI-S3, PPI-S3\n", run.Output);
            // BD-1 has a single ConsultaQualificacao request, so it gets phase 1 with REQ-1 as
            // both request and previous request, plus the award's PPIs. BD-2 gets phase 2 with
            // awarded S1 and the lost list. BD-3 has no contracts and falls back to under analysis
            // with S4. BD-4 gets single-phase awarded with contract supplier S5. BD-5 has a past
            // date and gets the reached-due-date event. BD-6 (CorporateRFI) has a future date and
            // gets the published event, while BD-7 (Publico) gets the reached-due-date event
            // despite its future date.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase1\tRestringido\tPPI-B1\tREQ-1\tREQ-1\tPPI-S1,PPI-S2",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase2\tRestringido\tPPI-B2\tREQ-2B\tREQ-2A\tPPI-S1\tPPI-S2,PPI-S3,PPI-S3",
                "RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestUnderAnalysis\tRestringido\tPPI-B3\tREQ-3B\tREQ-3A\tPPI-S4",
                "RaiseRetroCompatibilityChangeStateEventForSinglePhaseOpportunityRequestAwarded\tPublico\tPPI-B4\tREQ-4\tREQ-4\tPPI-S5",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies\tPrivado\tPPI-B5\tREQ-5\tConsulta",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest\tCorporateRFI\tPPI-B6\tREQ-6\tConsulta",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies\tPublico\tPPI-B7\tREQ-7\tConsulta",
            }, run.Events);
        }

        [Fact]
        public void AFailureEndsTheRunWithTheErrorBlock()
        {
            // BD-2's request has a null BaseState. BD-1 has no request, so no event can come
            // before the failure.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Publico" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "Publico" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Publico" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-2", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Unknown", "BaseState": null, "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "Consulta" } ] }
                """);

            // The message is the one that Nullable<T>.Value throws when there is no value, printed
            // after the error header and a blank line.
            Assert.Contains("##### ERROR #####\n\nNullable object must have a value.\n", run.Output);
            // The run stops at the first failing dossier, so BD-3 is never printed even though its
            // data is valid.
            Assert.DoesNotContain("BD-3", run.Output);
            // The processed-count summary is skipped after a failure, but the elapsed time is
            // still printed and still reaches the log.
            Assert.DoesNotContain("Number of processed buyer dossier", run.Output);
            Assert.Contains("Ellapsed time: ", run.Output);
            Assert.Equal(run.Output, run.Log);
            // No event file is written, so Run returns an empty array here.
            Assert.Empty(run.Events);
        }

        [Fact]
        public void CatalogAndProfileNamesMatchExactly()
        {
            // Lowercase catalog names and a lowercase profile name test that these names are
            // compared case-sensitively.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "privado" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Restringido" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1A", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "ConsultaQualificacao" },
                    { "UniqueIdentifier": "REQ-1B", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-2", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta", "DueDateForReceivingReplies": "2999-01-31T12:00:00Z" },
                    { "UniqueIdentifier": "REQ-3", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "consulta" } ] }
                """);

            // BD-1's catalog "restringido" is not matched, so REQ-1B gets the single-request
            // published event even though REQ-1A precedes it. BD-2 ("privado", future date) gets
            // the reached-due-date event. BD-3, which is "Restringido" but has the profile
            // "consulta", raises no event.
            Assert.Equal(new[]
            {
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest\trestringido\tPPI-B1\tREQ-1B\tConsulta",
                "RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies\tprivado\tPPI-B2\tREQ-2\tConsulta",
            }, run.Events);
        }

        [Fact]
        public void MultiPhaseRequestsWithoutAFirstPhaseRaiseNoEvent()
        {
            // Six Restringido dossiers each have only a Consulta request, one per base state, with
            // no ConsultaQualificacao request before it.
            var run = Run("""
                { "BuyerDossiers": [
                    { "Id": 1, "UniqueIdentifier": "BD-1", "PPI": "PPI-B1", "CatalogName": "Restringido" },
                    { "Id": 2, "UniqueIdentifier": "BD-2", "PPI": "PPI-B2", "CatalogName": "Restringido" },
                    { "Id": 3, "UniqueIdentifier": "BD-3", "PPI": "PPI-B3", "CatalogName": "Restringido" },
                    { "Id": 4, "UniqueIdentifier": "BD-4", "PPI": "PPI-B4", "CatalogName": "Restringido" },
                    { "Id": 5, "UniqueIdentifier": "BD-5", "PPI": "PPI-B5", "CatalogName": "Restringido" },
                    { "Id": 6, "UniqueIdentifier": "BD-6", "PPI": "PPI-B6", "CatalogName": "Restringido" } ],
                  "ProcedureRequests": [
                    { "UniqueIdentifier": "REQ-1", "BuyerDossierUniqueIdentifier": "BD-1", "State": "Draft", "BaseState": "Draft", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-2", "BuyerDossierUniqueIdentifier": "BD-2", "State": "Published", "BaseState": "Published", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-3", "BuyerDossierUniqueIdentifier": "BD-3", "State": "Cancelled", "BaseState": "Cancelled", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-4", "BuyerDossierUniqueIdentifier": "BD-4", "State": "Suspended", "BaseState": "Suspended", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-5", "BuyerDossierUniqueIdentifier": "BD-5", "State": "Closed", "BaseState": "Closed", "ProfileDocUniqueName": "Consulta" },
                    { "UniqueIdentifier": "REQ-6", "BuyerDossierUniqueIdentifier": "BD-6", "State": "Awarded", "BaseState": "AwardedLocked", "ProfileDocUniqueName": "Consulta" } ],
                  "ContractNotices": [ { "PPI": "PPI-B1" }, { "PPI": "PPI-B3" } ] }
                """);

            // Every dossier prints the missing-previous-phase message once, including the Draft
            // and Cancelled ones whose PPIs have contract notices.
            Assert.Equal(6, Count(run.Output, "*** No previous phase request was found! ***"));
            Assert.Empty(run.Events);
        }

        /// <summary>
        /// Counts non-overlapping occurrences. For example, "aXbX" split on "X" gives "a", "b" and
        /// "", which is 3 parts and so 2 occurrences. An empty value is not supported.
        /// </summary>
        private static int Count(string text, string value)
        {
            return text.Split(value).Length - 1;
        }

        /// <summary>
        /// Runs the program, as built beside the tests, on the given marketplace data.
        /// </summary>
        private static (string Output, string Log, string[] Events) Run(string marketplaceJson)
        {
            // Each call gets a new, uniquely named temporary folder, so tests never share data,
            // log or event files.
            var directory = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // The test expects the program to find marketplace.json, and to write its log and
                // events, relative to this working directory.
                File.WriteAllText(Path.Combine(directory, "marketplace.json"), marketplaceJson);
                // The program's assembly is referenced by the test project, so its path next to
                // the tests is started through the dotnet host.
                var startInfo = new ProcessStartInfo("dotnet", new[] { typeof(Program).Assembly.Location })
                {
                    // Only standard output is captured; standard error still goes to the test
                    // runner's console.
                    WorkingDirectory = directory,
                    RedirectStandardOutput = true,
                };

                using (var process = Process.Start(startInfo))
                {
                    // Reading the whole stream before WaitForExit keeps the child from blocking on
                    // a full output pipe while the test waits for it to exit.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // The events file exists only after a first event is appended, so its absence
                    // means the run raised no events.
                    var eventsFile = Path.Combine(directory, "procedure-profile-events.txt");
                    // A missing log file makes File.ReadAllText throw, which fails the test.
                    return (output,
                            File.ReadAllText(Path.Combine(directory, "logs", "Opportunities-State-Migration-Local.txt")),
                            File.Exists(eventsFile) ? File.ReadAllLines(eventsFile) : new string[0]);
                }
            }
            finally
            {
                // The folder is deleted recursively, even when reading the outputs throws.
                Directory.Delete(directory, true);
            }
        }
    }
}
