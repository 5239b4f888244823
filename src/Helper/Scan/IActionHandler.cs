using System.Text.Json;
using System.Threading.Tasks;

namespace BrameNex.Helper.Scan
{
    /// <summary>
    /// Interface for handling specific action types from WebView2.
    /// </summary>
    public interface IActionHandler
    {
        /// <summary>
        /// Handles the specified action type with the provided data.
        /// </summary>
        /// <param name="action">The action type to handle.</param>
        /// <param name="data">The JSON data associated with the action.</param>
        /// <param name="callbackId">The callback ID for sending responses.</param>
        /// <returns>Response message to send back to the React app, or null if no response needed.</returns>
        Task<object?> HandleAsync(string action, JsonElement data, string? callbackId);

        /// <summary>
        /// Determines if this handler can process the specified action type.
        /// </summary>
        /// <param name="action">The action type to check.</param>
        /// <returns>True if this handler can process the action, false otherwise.</returns>
        bool CanHandle(string action);
    }
}
