// STAND-IN: a local licence server. It always refuses: every seat request is answered
// "invalid", whatever key is sent. It is not the vendor's licence server and grants nothing.
using System.Net;

namespace AgendaPlayer.StandIns;

public sealed class LicenseServer : StandInServer
{
    public LicenseServer(int port = 0) : base(port)
    {
    }

    protected override Task HandleAsync(HttpListenerContext context) =>
        WriteJsonAsync(context.Response, new
        {
            ok = false,
            status = "invalid",
            message = "This licence key is not valid.",
        });
}
