// Stand-in for the marketplace entities and their database: the data is read from the JSON file
// named by the connection string "Marketplace", and the repositories answer from it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Marketplace.Tendering
{
    public enum ProcedureRequestStateEnum
    {
        Draft,
        NotPublished,
        NotPublishedLocked,
        Unpublished,
        Published,
        UnderAnalysis,
        Closed,
        ClosedLocked,
        Cancelled,
        Suspended,
        AwardedLocked,
    }

    public class BuyerDossier
    {
        public static MarketplaceRepository Repository => MarketplaceRepository.Instance;

        public int Id { get; set; }

        public string UniqueIdentifier { get; set; }

        public string PPI { get; set; }

        public string CatalogName { get; set; }
    }

    public class ProcedureRequest
    {
        public static MarketplaceRepository Repository => MarketplaceRepository.Instance;

        public string UniqueIdentifier { get; set; }

        public string BuyerDossierUniqueIdentifier { get; set; }

        public string State { get; set; }

        public ProcedureRequestStateEnum? BaseState { get; set; }

        public string ProfileDocUniqueName { get; set; }

        public DateTime? DueDateForReceivingReplies { get; set; }
    }

    public class Award
    {
        public static MarketplaceRepository Repository => MarketplaceRepository.Instance;

        public string RequestUniqueIdentifier { get; set; }

        public bool Finished { get; set; }

        public List<string> QualifiedSupplierPPIs { get; set; } = new List<string>();
    }

    public class ProcurementContract
    {
        public static MarketplaceRepository Repository => MarketplaceRepository.Instance;

        public string RequestUniqueIdentifier { get; set; }

        public string SupplierPPI { get; set; }

        public bool Active { get; set; }
    }

    public class ReplyAnalysis
    {
        public static MarketplaceRepository Repository => MarketplaceRepository.Instance;

        public string RequestUniqueIdentifier { get; set; }

        public string SupplierPPI { get; set; }
    }

    public class ContractNotice
    {
        public string PPI { get; set; }
    }

    public class GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet
    {
        public string UniqueIdentifier { get; set; }

        public string PPI { get; set; }

        public string CatalogName { get; set; }
    }

    public class GetFromFinishedAwardByRequestUniqueIdentifierQualifiedSupplierPPIsQueryResultSet
    {
        public string SupplierPPI { get; set; }
    }

    public class GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIsQueryResultSet
    {
        public string SupplierPPI { get; set; }
    }

    public class GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIsQueryResultSet
    {
        public string SupplierPPI { get; set; }
    }

    /// <summary>
    /// The marketplace data, read once from the file on first use. Any list may be left out of
    /// the file.
    /// </summary>
    public class MarketplaceRepository
    {
        private static readonly Lazy<MarketplaceRepository> instance = new Lazy<MarketplaceRepository>(Load);

        public static MarketplaceRepository Instance => instance.Value;

        public List<BuyerDossier> BuyerDossiers { get; set; } = new List<BuyerDossier>();

        public List<ProcedureRequest> ProcedureRequests { get; set; } = new List<ProcedureRequest>();

        public List<Award> Awards { get; set; } = new List<Award>();

        public List<ProcurementContract> ProcurementContracts { get; set; } = new List<ProcurementContract>();

        public List<ReplyAnalysis> ReplyAnalyses { get; set; } = new List<ReplyAnalysis>();

        public List<ContractNotice> ContractNotices { get; set; } = new List<ContractNotice>();

        /// <summary>
        /// The dossiers with fromId &lt;= Id &lt;= toId, in Id order. More entities remain while
        /// some dossier has an Id above toId.
        /// </summary>
        public PagedList<GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet> GetAllBuyerDossiersForOpportunityStateMigration(int fromId, int toId)
        {
            var rows = BuyerDossiers.Where(dossier => dossier.Id >= fromId && dossier.Id <= toId)
                                    .OrderBy(dossier => dossier.Id)
                                    .Select(dossier => new GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet
                                    {
                                        UniqueIdentifier = dossier.UniqueIdentifier,
                                        PPI = dossier.PPI,
                                        CatalogName = dossier.CatalogName,
                                    });

            return new PagedList<GetAllBuyerDossiersForOpportunityStateMigrationQueryResultSet>(rows, BuyerDossiers.Any(dossier => dossier.Id > toId));
        }

        /// <summary>
        /// The dossier's last listed request, of the given profile unless it is null; null when
        /// there is none.
        /// </summary>
        public ProcedureRequest GetMostRecentProcedureRequestsByBuyerDossierUniqueIdentifier(string buyerDossierUniqueIdentifier, string profileDocUniqueName)
        {
            return ProcedureRequests.LastOrDefault(request => request.BuyerDossierUniqueIdentifier == buyerDossierUniqueIdentifier
                                                              && (profileDocUniqueName == null || request.ProfileDocUniqueName == profileDocUniqueName));
        }

        public PagedList<GetFromFinishedAwardByRequestUniqueIdentifierQualifiedSupplierPPIsQueryResultSet> GetFromFinishedAwardByRequestUniqueIdentifierQualifiedSupplierPPIs(string requestUniqueIdentifier)
        {
            return new PagedList<GetFromFinishedAwardByRequestUniqueIdentifierQualifiedSupplierPPIsQueryResultSet>(
                Awards.Where(award => award.RequestUniqueIdentifier == requestUniqueIdentifier && award.Finished)
                      .SelectMany(award => award.QualifiedSupplierPPIs)
                      .Select(ppi => new GetFromFinishedAwardByRequestUniqueIdentifierQualifiedSupplierPPIsQueryResultSet { SupplierPPI = ppi }));
        }

        public PagedList<GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIsQueryResultSet> GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIs(string requestUniqueIdentifier)
        {
            return new PagedList<GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIsQueryResultSet>(
                ProcurementContracts.Where(contract => contract.RequestUniqueIdentifier == requestUniqueIdentifier && contract.Active)
                                    .Select(contract => new GetFromActiveProcurementContractsByRequestUniqueIdentifierSupplierPPIsQueryResultSet { SupplierPPI = contract.SupplierPPI }));
        }

        public PagedList<GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIsQueryResultSet> GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIs(string requestUniqueIdentifier)
        {
            return new PagedList<GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIsQueryResultSet>(
                ReplyAnalyses.Where(analysis => analysis.RequestUniqueIdentifier == requestUniqueIdentifier)
                             .Select(analysis => new GetFromReplyAnalysisByRequestUniqueIdentifierSupplierPPIsQueryResultSet { SupplierPPI = analysis.SupplierPPI }));
        }

        private static MarketplaceRepository Load()
        {
            var path = ConfigurationManager.ConnectionStrings["Marketplace"].ConnectionString;
            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

            return JsonSerializer.Deserialize<MarketplaceRepository>(File.ReadAllText(path), options);
        }
    }
}
