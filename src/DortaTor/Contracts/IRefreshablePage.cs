/*
 * Declares a single awaitable operation for pages that can reload their content.
 */
using System.Threading.Tasks;

namespace DortaTor.Contracts;

public interface IRefreshablePage
{
    Task RefreshPageAsync();
}
