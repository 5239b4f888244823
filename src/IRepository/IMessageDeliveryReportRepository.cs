/*
 * Contract that saves delivery report DTOs in batches, returning an int, and fetches the reports
 * for a set of message ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;

namespace BrameNex.IRepository
{
	public interface IMessageDeliveryReportRepository
	{
		Task<int> SaveReportsAsync(IReadOnlyList<MessageDeliveryReportDto> reports);
		Task<List<MessageDeliveryReportDto>> GetReportsByMessageIdsAsync(IReadOnlyCollection<string> messageIds);
	}
}
