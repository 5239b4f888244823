using System.Text.Json;
using System.Threading.Tasks;

namespace BrameNex.Helper.Scan
{
    /// <summary>
    /// Interface for handling specific table operations from WebView2.
    /// </summary>
    public interface ITableHandler
    {
        /// <summary>
        /// Handles the specified table operation with the provided data.
        /// </summary>
        /// <param name="tableName">The name of the table to handle.</param>
        /// <param name="data">The JSON data for the table operation.</param>
        /// <returns>A task representing the async operation.</returns>
        Task HandleAsync(string tableName, JsonElement data);

        /// <summary>
        /// Determines if this handler can process the specified table name.
        /// </summary>
        /// <param name="tableName">The table name to check.</param>
        /// <returns>True if this handler can process the table, false otherwise.</returns>
        bool CanHandle(string tableName);
    }
}
