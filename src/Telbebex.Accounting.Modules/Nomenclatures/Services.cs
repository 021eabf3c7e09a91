/*
 * Declares the company, chart-of-accounts and sequence services as empty classes implementing the
 * matching core interfaces.
 */
using Telbebex.Accounting.Core.Interfaces.Services;

namespace Telbebex.Accounting.Modules.Nomenclatures.Services
{
    public class CompaniesService : ICompaniesService
    {
    }

    public class ChartOfAccountsService : IChartOfAccountsService
    {
    }

    public class SequencesService : ISequencesService
    {
    }
}
