/*
 * Wraps a single integer version number, which reads 0 when not set.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class VersionInfoDto
    {
        public int version { get; set; }
    }
}
