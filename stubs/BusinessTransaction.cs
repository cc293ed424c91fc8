// Stand-in for the common library's business transactions: plain session objects and a
// transaction that is the current context while it is open.
using System;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }

        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }

        public string LoggedCompanyCode { get; set; }

        public string CultureCode { get; set; }
    }

    public class ProcessInfo
    {
    }

    /// <summary>
    /// Opening a transaction makes it the current context; disposing it clears that.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo, bool transactional)
        {
            CurrentContext = this;
        }

        public static BusinessTransaction CurrentContext { get; private set; }

        public void Dispose()
        {
            CurrentContext = null;
        }
    }
}
