/*
 * Carries a download ticket that CadOssDownloader.Validate checks before use; ToString returns
 * fixed text, so logging a ticket never prints its URL or proof header.
 */
namespace TorviNia.AiClient.Unified;
internal sealed class CadOssTicket
{
    public string Transport{get;init;}="";
    public string Url{get;init;}="";
    public string Sha256{get;init;}="";
    public Dictionary<string,string> RequiredHeaders{get;init;}
    public DateTimeOffset ExpiresAt{get;init;}
    public DateTimeOffset RetentionUntil{get;init;}
    public long SizeBytes{get;init;}
    public override string ToString()=>"CadOssTicket [REDACTED]";
}
