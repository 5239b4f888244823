/*
 * Carries one per-user daily limit row: an id, the user number, a limit type, optional maximum and
 * current values, and the date as a string.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;


namespace BrameNex.Helper.DTO
{
    public class DailyLimitDto
    {
        public int LimitId { get; set; }

        public string UserNumber { get; set; }

        public string LimitType { get; set; }

        public int? MaxLimit { get; set; }

        public int? CurrentLimit { get; set; }

        public string Date { get; set; }
    }
}
