/*
 * Writes and reads message delivery reports, converting between the stored entity and the DTO. A
 * save builds a key from messageId, userNumber and status. It then issues one SQLite INSERT OR
 * REPLACE per row, which replaces the existing row instead of failing on a unique-constraint
 * conflict. Rows are committed in transactions of up to 500. Reads query by message Id in batches
 * of 500, which keeps each IN list bounded, and join the mapped results together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public class MessageDeliveryReportRepository : IMessageDeliveryReportRepository
    {
        private const int WriteChunk = 500;
        private const int ReadChunk = 500;

        private readonly AppDbContextFactory _factory;

        public MessageDeliveryReportRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Example: ("m1", null, "read") gives "m1__read". Null parts become empty, so a null
        /// userNumber and an empty one produce the same key.
        /// </summary>
        public static string BuildKey(string messageId, string userNumber, string status)
        {
            return $"{messageId}_{userNumber ?? ""}_{status ?? ""}";
        }

        public async Task<int> SaveReportsAsync(IReadOnlyList<MessageDeliveryReportDto> reports)
        {
            // Null rows and rows without a messageId are dropped. The count returned is the number
            // of rows sent, not the number of rows changed.
            var rows = (reports ?? Array.Empty<MessageDeliveryReportDto>())
                .Where(r => r != null && !string.IsNullOrEmpty(r.messageId))
                .ToList();
            if (rows.Count == 0) return 0;

            using var context = await _factory.CreateContextAsync();
            for (int i = 0; i < rows.Count; i += WriteChunk)
            {
                // Each chunk commits on its own, so a failure in a later chunk leaves earlier
                // chunks saved. For example, 1200 rows run as three transactions of 500, 500 and
                // 200. Disposing a transaction that was never committed rolls that chunk back.
                var tx = await context.Database.BeginTransactionAsync();
                try
                {
                    foreach (var row in rows.Skip(i).Take(WriteChunk))
                    {
                        var key = BuildKey(row.messageId, row.userNumber, row.status);
                        // ExecuteSqlInterpolatedAsync sends each interpolated value as a SQL
                        // parameter rather than as literal text.
                        await context.Database.ExecuteSqlInterpolatedAsync($@"
                        INSERT OR REPLACE INTO messageDeliveryReports (""key"", messageId, chatId, userNumber, status, dateAdded)
                        VALUES ({key}, {row.messageId}, {row.chatId}, {row.userNumber}, {row.status}, {row.dateAdded})");
                    }
                    await tx.CommitAsync();
                }
                finally
                {
                    if (tx != null) await tx.DisposeAsync();
                }
            }
            return rows.Count;
        }

        public async Task<List<MessageDeliveryReportDto>> GetReportsByMessageIdsAsync(IReadOnlyCollection<string> messageIds)
        {
            // Null, empty and duplicate Ids are removed before chunking, so no Id is queried
            // twice.
            var ids = (messageIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            var result = new List<MessageDeliveryReportDto>();
            if (ids.Count == 0) return result;

            using var context = await _factory.CreateContextAsync();
            for (int i = 0; i < ids.Count; i += ReadChunk)
            {
                var chunk = ids.Skip(i).Take(ReadChunk).ToList();
                var list = await context.MessageDeliveryReports.AsNoTracking()
                    .Where(x => chunk.Contains(x.MessageId))
                    .ToListAsync();

                // Results are appended in chunk order, and a message with several reports
                // contributes one DTO for each report.
                result.AddRange(list.Select(MapToDto));
            }
            return result;
        }

        private static MessageDeliveryReportDto MapToDto(MessageDeliveryReport x)
        {
            return new MessageDeliveryReportDto
            {
                key = x.Key,
                messageId = x.MessageId,
                chatId = x.ChatId,
                userNumber = x.UserNumber,
                status = x.Status,
                dateAdded = x.DateAdded
            };
        }
    }
}
