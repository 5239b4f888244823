/*
 * Passes delivery-report saves and lookups to the injected repository, returning its tasks
 * directly without awaiting them. A null repository is rejected at construction.
 */
using BrameNex.Helper.DTO;
using BrameNex.IRepository;

namespace BrameNex.Controllers
{
    public class MessageDeliveryReportController
    {
        private readonly IMessageDeliveryReportRepository _reportRepo;

        public MessageDeliveryReportController(IMessageDeliveryReportRepository reportRepo)
        {
            _reportRepo = reportRepo ?? throw new ArgumentNullException(nameof(reportRepo));
        }

        public Task<int> SaveReportsAsync(IReadOnlyList<MessageDeliveryReportDto> reports)
        {
            return _reportRepo.SaveReportsAsync(reports);
        }

        /// <summary>
        /// Takes a read-only collection of message ids for one lookup and returns the repository's
        /// list of report DTOs as given.
        /// </summary>
        public Task<List<MessageDeliveryReportDto>> GetReportsByMessageIdsAsync(IReadOnlyCollection<string> messageIds)
        {
            return _reportRepo.GetReportsByMessageIdsAsync(messageIds);
        }
    }
}
