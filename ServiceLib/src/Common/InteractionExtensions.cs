namespace ServiceLib.Common;

public static class InteractionExtensions
{
    /// <summary>
    /// Asks the interaction's handler and gives its answer; the fallback when no handler took
    /// the question or it failed.
    /// </summary>
    public static async Task<TOut> HandleSafe<TIn, TOut>(this Interaction<TIn, TOut> interaction, TIn input, TOut fallback)
    {
        try
        {
            return await interaction.Handle(input);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Interaction: the question went unanswered", ex);
            return fallback;
        }
    }
}
