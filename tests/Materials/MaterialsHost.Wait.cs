namespace Eltador.ViewModels.Tests.Materials;

internal static class Wait
{
    /// <summary>Polls until the condition holds (work posted to the host's UI thread and fire-and-forget loads), at most 5 s.</summary>
    public static async Task UntilAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Timed out waiting for: " + what);
            }

            await Task.Delay(10);
        }
    }
}
