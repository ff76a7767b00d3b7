namespace ServiceLib.Aether;

public sealed partial class AetherSocksAnswers
{
    /// <summary>
    /// Reads the two-byte method reply to the greeting within the wait: <c>05 00</c> answers,
    /// nothing yet is waiting, and an end, a refusal (<c>0xFF</c>) or any other reply has ended.
    /// </summary>
    private async Task<Reply> ReadAsync(TcpClient client)
    {
        var reply = new byte[2];
        var read = 0;
        try
        {
            using var wait = new CancellationTokenSource(_wait);
            var stream = client.GetStream();
            while (read < reply.Length)
            {
                var n = await stream.ReadAsync(reply.AsMemory(read), wait.Token).ConfigureAwait(false);
                if (n == 0)
                {
                    return Reply.Ended;
                }
                read += n;
            }
        }
        catch (OperationCanceledException)
        {
            // A reply cut short stays unread on the kept connection, so a partial one counts as
            // ended rather than waiting.
            return read == 0 ? Reply.Waiting : Reply.Ended;
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            return Reply.Ended;
        }
        return reply[0] == SocksVersion && reply[1] == NoAuthentication ? Reply.Answered : Reply.Ended;
    }
}
