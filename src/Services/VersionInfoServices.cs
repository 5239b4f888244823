using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class VersionInfoServices
    {
        /// <summary>
        /// Accepts one version object or an array of them. Any other kind gives an empty list.
        /// Non-object items and rows without a usable version are skipped, since the version is
        /// the table key and cannot be null.
        /// </summary>
        public List<VersionInfo> VersionInfoParsing(JsonElement versionInfoElement)
        {
            var list = new List<VersionInfo>();
            foreach (var item in JsonHelper.Rows(versionInfoElement))
            {
                var version = JsonHelper.GetNullableInt(item, "version");

                // Skip rows without a version
                if (version == null)
                    continue;

                list.Add(new VersionInfo
                {
                    Version = version
                });
            }

            return list;
        }
    }
}
