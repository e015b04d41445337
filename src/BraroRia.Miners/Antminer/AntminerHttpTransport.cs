using System;
using System.Net;
using System.Net.Http;

namespace BraroRia.Miners.Antminer;

public static class AntminerHttpTransport
{
    public static SocketsHttpHandler CreateHandler(Uri origin, NetworkCredential login)
    {
        var cache = new CredentialCache();
        // Only Digest is registered: Basic would send the login in clear text over plain HTTP.
        cache.Add(origin, "Digest", login);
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
