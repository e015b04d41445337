/*
 * Reads one log from an iPollo miner's LuCI web interface. It confirms the address serves the
 * iPollo LuCI page before sending any credentials, then posts the login and reads a 32-hex session
 * id from the resulting page. Next it checks the model and firmware from the device-info JSON,
 * runs a fixed shell command through cgi-exec with that session id, and validates the output
 * format. Every request shares one HttpClient, its cookie container and a 35-second linked
 * cancellation token.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

public sealed class IPolloLogClient : IMinerLogClient
{
    private readonly Func<string,NetworkCredential?> _credentials;
    private readonly Func<HttpMessageHandler>? _handlerFactory;
    public IPolloLogClient(Func<string,NetworkCredential?> credentials, Func<HttpMessageHandler>? handlerFactory = null){_credentials=credentials;_handlerFactory=handlerFactory;}
    public async Task<MinerLogSnapshot> ReadAsync(string ip,MinerLogKind kind,CancellationToken cancellationToken)
    {
        if(!IPAddress.TryParse(ip,out IPAddress? address)||address.AddressFamily!=AddressFamily.InterNetwork||IPAddress.IsLoopback(address)||address.Equals(IPAddress.Any)||address.GetAddressBytes()[0]>=224) throw new ArgumentException("Choose the miner's local IPv4 address.");
        if(kind!=MinerLogKind.Current && kind!=MinerLogKind.History) throw new ArgumentException("Choose a supported log source.");
        using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(35));
        var token=timeout.Token;
        // An injected handler factory replaces the default handler. The default keeps cookies for
        // the login session and leaves redirects to Send.
        HttpMessageHandler handler=_handlerFactory?.Invoke() ?? new SocketsHttpHandler{UseProxy=false,AllowAutoRedirect=false,CookieContainer=new CookieContainer(),ConnectTimeout=TimeSpan.FromSeconds(4)};
        using IDisposable handlerOwner=handler;
        using HttpClient client=new(handler){BaseAddress=new Uri($"http://{address}/"),Timeout=TimeSpan.FromSeconds(12)};
        // Sends a GET when form is null and a POST otherwise, reading at most limit bytes. The
        // body is decoded as strict UTF-8, so invalid bytes throw.
        async Task<(int Code,string Body)> Send(string path,Dictionary<string,string>? form,int limit,bool allowRedirect=false)
        {
            using HttpRequestMessage request=new(form==null?HttpMethod.Get:HttpMethod.Post,path);
            if(form!=null) request.Content=new FormUrlEncodedContent(form);
            using HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
            // Only when the caller allows it, a 302 or 303 returns an empty body so the caller can
            // re-read the page; other redirect codes fall through to the status check.
            int code=(int)response.StatusCode; if(allowRedirect && code is >=302 and <=303) return(code,"");
            // A 403 is tolerated only on the first GET of the login page, whose body is still
            // checked by IsController.
            if(!response.IsSuccessStatusCode && !(form==null&&path=="cgi-bin/luci/"&&code==403)) throw new IOException($"iPollo log read was rejected (HTTP {code}). Check login and firmware support.");
            // The declared length is rejected early; the loop below enforces the same limit when
            // no length header is sent.
            if(response.Content.Headers.ContentLength>limit) throw new InvalidDataException("iPollo response exceeds the reading limit.");
            await using Stream input=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using MemoryStream output=new(); byte[] buffer=new byte[16384]; int n;
            while((n=await input.ReadAsync(buffer,token).ConfigureAwait(false))>0){if(output.Length+n>limit) throw new InvalidDataException("iPollo response exceeds the reading limit."); output.Write(buffer,0,n);}
            return(code,new UTF8Encoding(false,true).GetString(output.ToArray()));
        }
        // The identity check comes before the credential lookup, so an unrelated host never
        // receives a login.
        var login=await Send("cgi-bin/luci/",null,256*1024).ConfigureAwait(false);
        if(!IsController(login.Body)) throw new NotSupportedException("The address does not identify as an iPollo controller. No login was sent.");
        NetworkCredential credentials=_credentials(ip)??throw new InvalidOperationException("Set the iPollo login in Settings first.");
        var auth=await Send("cgi-bin/luci/",new(){["luci_username"]=credentials.UserName,["luci_password"]=credentials.Password},512*1024,true).ConfigureAwait(false);
        // After a redirect, a GET with the cookies from the POST fetches the page that should hold
        // the session id.
        if(auth.Code is 302 or 303) auth=await Send("cgi-bin/luci/",null,512*1024,false).ConfigureAwait(false);
        // Matches text like "sessionid" : "followed by exactly 32 hex digits in quotes"; shorter
        // or non-hex values fail the login.
        Match session=Regex.Match(auth.Body,"\"sessionid\"\\s*:\\s*\"([a-fA-F0-9]{32})\"");
        if(!IsController(auth.Body)||!session.Success) throw new UnauthorizedAccessException("iPollo login rejected. Check Settings.");
        string deviceJson=(await Send("cgi-bin/luci/admin/ipollo_main/ipollo_devinfo/cmapi",null,256*1024).ConfigureAwait(false)).Body;
        using JsonDocument device=JsonDocument.Parse(deviceJson);JsonElement root=device.RootElement;
        // Model must be a string beginning with "iPollo" in any case, and OSVERSION must be a
        // string; both are reused in the snapshot.
        if(!root.TryGetProperty("Model",out JsonElement model)||model.ValueKind!=JsonValueKind.String||!model.GetString()!.StartsWith("iPollo",StringComparison.OrdinalIgnoreCase)||!root.TryGetProperty("OSVERSION",out JsonElement firmware)||firmware.ValueKind!=JsonValueKind.String) throw new InvalidDataException("iPollo device identity was not verified; no log command was sent.");
        string command=kind==MinerLogKind.Current?"/bin/dmesg -r":"/bin/cat /tmp/errorlog.txt";
        // Uses the same byte limit as the Antminer client.
        string text=(await Send("cgi-bin/cgi-exec",new(){["sessionid"]=session.Groups[1].Value,["command"]=command},AntminerLogClient.MaxBytes).ConfigureAwait(false)).Body;
        ValidateLog(text,kind);
        return new MinerLogSnapshot(text,model.GetString()!,firmware.GetString()!,ip,kind,kind==MinerLogKind.Current?"iPollo dashboard Running Log (kernel ring buffer; boot-relative timestamps, not a complete mining log)":"iPollo dashboard Error Log (retained coded events; not a complete history archive; epoch dates decoded as UTC)");
    }
    /// <summary>
    /// Both the iPollo static path and the "iPollo - LuCI" title are required; the title regex
    /// gives up after 100 ms.
    /// </summary>
    private static bool IsController(string body)=>body.Contains("/luci-static/ipolloeth/",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(body,"<title>\\s*iPollo\\s*-\\s*LuCI\\s*</title>",RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(100));
    public static void ValidateLog(string text,MinerLogKind kind)
    {
        if(string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("iPollo returned no entries for this source.");
        string[] lines=text.Split('\n').Where(l=>!string.IsNullOrWhiteSpace(l)).ToArray();
        // Current lines look like "<6>[   12.5] ..."; History lines look like ten digits, a colon,
        // a number, a colon and an integer, such as "1234567890:3.5:17".
        string pattern=kind==MinerLogKind.Current ? "^(?:<\\d+>)?\\[\\s*\\d+(?:\\.\\d+)?\\]" : "^\\d{10}:\\d+(?:\\.\\d+)?:\\d+";
        // Any "<html" fails, and at least one trimmed non-blank line must match the pattern.
        if(text.Contains("<html",StringComparison.OrdinalIgnoreCase)||!lines.Any(l=>Regex.IsMatch(l.Trim(),pattern,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))) throw new InvalidDataException("iPollo returned an unsupported log format; no other data was substituted.");
    }
}
