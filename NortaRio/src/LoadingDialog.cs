using System;
using System.Threading.Tasks;
using NortaRio.Utils;

namespace NortaRio;

/// <summary>
/// Shows the "Please Wait..." blocker in the window's dialog host while work runs.
/// </summary>
public static class LoadingDialog
{
    /// <summary>
    /// The blocker is taken down before the result or the exception is handed back, so the caller
    /// can show its own dialog next.
    /// </summary>
    public static async Task<T> DoAsync<T>(Func<Task<T>> work)
    {
        WindowUtils.IsLoading = true;
        try
        {
            return await work();
        }
        finally
        {
            WindowUtils.IsLoading = false;
        }
    }
}
