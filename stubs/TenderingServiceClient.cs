// Stand-in for the remote tendering service and its client: it answers from the marketplace data
// file instead of calling the service.
using System;
using AlneDex.Entities.Marketplace.Tendering;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace AlneDex.Services.Community.Contracts.Tendering
{
    public class TenderingServiceClient : IDisposable
    {
        /// <summary>
        /// A contract notice exists when the marketplace data lists one for the request's PPI.
        /// </summary>
        public CheckIfContractNoticeExistsForPPIResponseMessage CheckIfContractNoticeExistsForPPI(CheckIfContractNoticeExistsForPPIRequestMessage request)
        {
            return new CheckIfContractNoticeExistsForPPIResponseMessage
            {
                QueryResult = new CheckIfContractNoticeExistsForPPIQueryResult
                {
                    ContractNoticeRefExists = MarketplaceRepository.Instance.ContractNotices.Exists(notice => notice.PPI == request.PPI),
                },
            };
        }

        public void Dispose()
        {
        }
    }

    public class CheckIfContractNoticeExistsForPPIRequestMessage
    {
        /// <summary>
        /// The stand-in answers locally, so the context is not sent anywhere.
        /// </summary>
        public CheckIfContractNoticeExistsForPPIRequestMessage(BusinessTransaction context)
        {
        }

        public string PPI { get; set; }
    }

    public class CheckIfContractNoticeExistsForPPIResponseMessage
    {
        public CheckIfContractNoticeExistsForPPIQueryResult QueryResult { get; set; }
    }

    public class CheckIfContractNoticeExistsForPPIQueryResult
    {
        public bool? ContractNoticeRefExists { get; set; }
    }
}
