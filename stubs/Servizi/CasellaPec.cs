// Stand-in for the PEC provider's mailbox (see Program.cs): it lets in only its own mailbox and
// password, and keeps each message it accepts as <id>.eml in its folder, answering with that id.
using System.Buffers;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

sealed class CasellaPec(string cartella, string casellaAmmessa, string passwordAmmessa) : MessageStore, IUserAuthenticator
{
    int messaggi;

    public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
        Task.FromResult(user == casellaAmmessa && password == passwordAmmessa);

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        string id = $"{DateTime.Now:yyyyMMddHHmmss}-{Interlocked.Increment(ref messaggi)}";
        await File.WriteAllBytesAsync(Path.Combine(cartella, id + ".eml"), buffer.ToArray(), cancellationToken);
        return new SmtpResponse(SmtpReplyCode.Ok, "Messaggio accettato come " + id);
    }
}
