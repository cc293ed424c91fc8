// Stand-in for the procedure profile engine, which is not rebuilt here: each event that the
// migration raises is appended as one line to the file named by the appSetting
// "ProcedureProfileEventsFile", so that a run's events can be seen.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace AlneDex.ProcurementProcedureProfile.Engine.Entities
{
    public static class ProcedureProfileHelper
    {
        public static void RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest(string catalogName, string ppi, string requestUniqueIdentifier, string profileDocUniqueName, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerCancelRequest), catalogName, ppi, requestUniqueIdentifier, profileDocUniqueName);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest(string catalogName, string ppi, string requestUniqueIdentifier, string profileDocUniqueName, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerPublishedRequest), catalogName, ppi, requestUniqueIdentifier, profileDocUniqueName);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerSuspendRequest(string catalogName, string ppi, string requestUniqueIdentifier, string profileDocUniqueName, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerSuspendRequest), catalogName, ppi, requestUniqueIdentifier, profileDocUniqueName);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies(string catalogName, string ppi, string requestUniqueIdentifier, string profileDocUniqueName, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForOpportunityFromBuyerReachedDueDateForReceivingReplies), catalogName, ppi, requestUniqueIdentifier, profileDocUniqueName);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestNotPublished(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestNotPublished), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestPublished(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestPublished), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestCancelled(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestCancelled), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestSuspended(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestSuspended), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestUnderAnalysis(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestUnderAnalysis), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase1(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase1), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForSinglePhaseOpportunityRequestAwarded(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> ppis, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForSinglePhaseOpportunityRequestAwarded), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, ppis);
        }

        public static void RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase2(string catalogName, string ppi, string requestUniqueIdentifier, string previousRequestUniqueIdentifier, List<string> awardedPPIs, List<string> notAwardedPPIs, BusinessTransaction context)
        {
            WriteEvent(nameof(RaiseRetroCompatibilityChangeStateEventForMultiPhaseOpportunityRequestAwardedPhase2), catalogName, ppi, requestUniqueIdentifier, previousRequestUniqueIdentifier, awardedPPIs, notAwardedPPIs);
        }

        /// <summary>
        /// Writes the event's name and its arguments separated by tabs, a PPI list comma-joined.
        /// </summary>
        private static void WriteEvent(string eventName, params object[] arguments)
        {
            var values = arguments.Select(argument => argument is List<string> ppis ? string.Join(",", ppis) : argument);

            File.AppendAllText(ConfigurationManager.AppSettings["ProcedureProfileEventsFile"], eventName + "\t" + string.Join("\t", values) + Environment.NewLine);
        }
    }
}
