using System;
using System.Net;
using System.Net.Http;

namespace BraroRia.Miners.Antminer;

public static class AntminerHttpTransport
{
    public static SocketsHttpHandler CreateHandler(Uri origin, NetworkCredential login)
    {
        var cache = new CredentialCache();
        // Both schemes are registered so whichever challenge the device sends gets answered.
        cache.Add(origin, "Digest", login);
        cache.Add(origin, "Basic", login);
        // The timeout limits connecting only, not the whole request.
        return new SocketsHttpHandler
        {
            Credentials = cache,
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(3)
        };
    }
}
