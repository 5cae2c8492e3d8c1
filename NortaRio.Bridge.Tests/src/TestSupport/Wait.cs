namespace NortaRio.Bridge.Tests.TestSupport;

/// Polls instead of sleeping for a fixed time, so a test passes as soon as its condition holds and
/// only runs out of patience when it really has to.
public static class Wait
{
    public static async Task Until(Func<bool> condition, string what, int timeoutMs = 10000)
    {
        // The condition is checked at least once only if the timeout is positive; with zero or a
        // negative timeout it throws without checking.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (condition())
                return;
            await Task.Delay(5);
        }

        throw new TimeoutException("Timed out waiting for " + what);
    }
}
