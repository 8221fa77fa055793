/*
 * Downloads one object by obtaining a ticket from the authorize callback, checking that ticket
 * against the expected hash, size, host and header shape, then streaming the body while bounding
 * it by the ticket's byte count. Bytes are returned only when both the length and the lowercase
 * SHA-256 hex match. The checkOwner callback runs before each authorization, before sending and
 * after verification. Each call is limited by a three-minute linked deadline, and one 403 received
 * after the ticket's expiry leads to a single re-authorization.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiClient.Unified;

public sealed partial class CadOssDownloader:IDisposable
{
 const string ProofHeader="x-cad-download-proof";
 const string DomesticHost = "aicad-cn.storage.example";
 const string HongKongHost = "aicad-hk.storage.example";
 readonly HttpClient transport;readonly Action<string,long,int>? diagnostic;
 readonly TimeSpan publicationRetryDelay; readonly Func<bool> useHongKong;
 /// <summary>
 /// DownloadAsync reads this once at the start, so both attempts are validated against the same
 /// host even if the provider's answer changes.
 /// </summary>
 internal string ExpectedHost => useHongKong() ? HongKongHost : DomesticHost;
 // diagnostic receives phase, byte count, and a bounded ordinal only; no URL,
 // hash, object name, filename, or credential value may be passed.
 public CadOssDownloader(Action<string,long,int>? diagnostic = null):this(WrapTransport(null),diagnostic,null,false,null)
 { }
 static HttpMessageHandler WrapTransport(Func<HttpMessageHandler,HttpMessageHandler>? wrap)
 {
  // With decompression and redirects off, the body length compared with the ticket is the raw byte
  // count, and a redirect shows up as a non-200 status.
  var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false,AutomaticDecompression=System.Net.DecompressionMethods.None};
  return wrap?.Invoke(handler) ?? handler;
 }
 internal CadOssDownloader(HttpMessageHandler handler,Action<string,long,int>? diagnostic=null,TimeSpan? publicationRetryDelay=null,
   bool hongKong=false,Func<bool>? hongKongProvider=null)
 {
  useHongKong = hongKongProvider ?? (()=>hongKong);
  // The client has no timeout of its own because DownloadAsync cancels through its linked
  // three-minute token instead.
  transport=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
  // With the default two seconds and up to fifteen pending retries, readiness waits can add about
  // thirty seconds before the deadline applies.
  this.diagnostic=diagnostic;this.publicationRetryDelay=publicationRetryDelay??TimeSpan.FromSeconds(2);
 }
 internal async Task<byte[]> DownloadAsync(Func<CancellationToken,Task<CadOssTicket>> authorize,Func<CancellationToken,Task> checkOwner,
  string hash,long? size,int maximum,CancellationToken token,string kind="resource")
 {
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
  deadline.CancelAfter(TimeSpan.FromMinutes(3));
  var cancellation=deadline.Token;
  var expectedHost=ExpectedHost;
  // The catches below replace the original messages with fixed codes. CadUnifiedException is
  // excluded from the IOException catch so that OSS_DOWNLOAD_REJECTED keeps its status. A timeout
  // code is raised only when the deadline fired but the caller's token did not.
  try{
   // The second pass is reached only through the continue on an expired-ticket 403.
   for(var attempt=1;attempt<=2;attempt++)
   {
    await checkOwner(cancellation).ConfigureAwait(false);
    var ticket=await AuthorizeReadyAsync(authorize,checkOwner,kind,cancellation).ConfigureAwait(false);
    var url=Validate(ticket,hash,size,maximum,expectedHost);
    await checkOwner(cancellation).ConfigureAwait(false);
    using var request=new HttpRequestMessage(HttpMethod.Get,url);
    // Validate has already required exactly one header, this one, so the indexer finds it.
    request.Headers.Add(ProofHeader,ticket.RequiredHeaders[ProofHeader]);
    using var response=await transport.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false);
    // The server's Date header is preferred for judging expiry, with the local clock used only
    // when it is absent; a 403 on the second attempt falls through to the rejection below.
    if(response.StatusCode==System.Net.HttpStatusCode.Forbidden&&attempt==1&&(response.Headers.Date??DateTimeOffset.UtcNow)>=ticket.ExpiresAt){diagnostic?.Invoke("renew:"+kind,0,attempt);continue;}
    if(response.StatusCode!=System.Net.HttpStatusCode.OK)throw new CadUnifiedException("OSS_DOWNLOAD_REJECTED",(int)response.StatusCode);
    // Because && binds tighter than ||, this fails when a declared length differs from the ticket
    // or when any content encoding is present.
    if(response.Content.Headers.ContentLength is {} contentLength&&contentLength!=ticket.SizeBytes||
       response.Content.Headers.ContentEncoding.Count!=0)throw new InvalidDataException("OSS_DOWNLOAD_INTEGRITY_FAILED");
    await using var stream=await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
    using var output=new MemoryStream();using var digest=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[81920];
    while(await stream.ReadAsync(buffer.AsMemory(),cancellation).ConfigureAwait(false) is { } read and>0)
    {
     // The check happens before buffering: with SizeBytes 100000 and 81920 already written, a
     // 20000-byte read gives 101920 and throws.
     if(output.Length+read>ticket.SizeBytes)throw new InvalidDataException("OSS_DOWNLOAD_INTEGRITY_FAILED");
     digest.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),cancellation).ConfigureAwait(false);
    }
    if(output.Length!=ticket.SizeBytes||Convert.ToHexStringLower(digest.GetHashAndReset())!=hash)throw new InvalidDataException("OSS_DOWNLOAD_INTEGRITY_FAILED");
    await checkOwner(cancellation).ConfigureAwait(false);
    // This makes sure a deadline reached during the final owner check cannot still return data.
    cancellation.ThrowIfCancellationRequested();
    diagnostic?.Invoke("verified:"+kind,output.Length,attempt);return output.ToArray();
   }
   throw new InvalidOperationException("OSS_DOWNLOAD_RETRY_EXHAUSTED");
  }catch(HttpRequestException){throw new HttpRequestException("OSS_DOWNLOAD_NETWORK_ERROR");}
  catch(IOException error) when(error is not CadUnifiedException)
  {throw new IOException("OSS_DOWNLOAD_READ_FAILED");}
  catch(OperationCanceledException) when(!token.IsCancellationRequested&&deadline.IsCancellationRequested)
  {throw new TaskCanceledException("OSS_DOWNLOAD_TIMEOUT");}
 }
 async Task<CadOssTicket> AuthorizeReadyAsync(Func<CancellationToken,Task<CadOssTicket>> authorize,Func<CancellationToken,Task> checkOwner,
  string kind,CancellationToken token)
 {
  // At pending 15 the filter no longer matches, so authorize runs at most sixteen times before the
  // 503 propagates.
  for(var pending=0;;pending++)
  {
   await checkOwner(token).ConfigureAwait(false);
   try{return await authorize(token).ConfigureAwait(false);}
   catch(CadUnifiedException error) when(error.Status==503&&error.Code=="OBJECT_NOT_READY"&&pending<15)
   {
    diagnostic?.Invoke("pending:"+kind,0,pending+1);
    await Task.Delay(publicationRetryDelay,token).ConfigureAwait(false);
   }
  }
 }
 /// <summary>
 /// Every failed condition raises the same error code; a null size skips the size match, and the
 /// proof must be 43 base64 characters followed by one '='.
 /// </summary>
 static Uri Validate(CadOssTicket ticket,string hash,long? size,int maximum,string expectedHost)
 {
  var headers=ticket.RequiredHeaders;
  const string region=@"\A/projects/v1/cn/assets/[a-f0-9]{64}/[a-f0-9]{32}/[a-f0-9]{32}/[1-9][0-9]{0,9}\z";
  if(ticket.Transport!= "oss-v4-required-headers-v1"||!CadCanonicalJson.IsHash(hash)||ticket.Sha256!=hash||
     ticket.SizeBytes<1||ticket.SizeBytes>maximum||size is {} expected&&ticket.SizeBytes!=expected||
     ticket.ExpiresAt==default||ticket.RetentionUntil<ticket.ExpiresAt||
     !Uri.TryCreate(ticket.Url,UriKind.Absolute,out var url)||url.Scheme!=Uri.UriSchemeHttps||
     url.Host!=expectedHost||url.Port!=443||url.UserInfo.Length!=0||url.Fragment.Length!=0||url.Query.Length==0||
     !Regex.IsMatch(url.AbsolutePath,region)||headers==null||headers.Count!=1||!headers.TryGetValue(ProofHeader,out var proof)||proof==null||!Regex.IsMatch(proof,@"\A[A-Za-z0-9+/]{43}=\z"))
   throw new InvalidDataException("OSS_DOWNLOAD_TICKET_INVALID");
  return url;
 }
 /// <summary>
 /// Disposing the HttpClient also disposes the handler it was built with.
 /// </summary>
 public void Dispose()=>transport.Dispose();
}
public sealed partial class CadUnifiedException(string code,int status):IOException(code) { public string Code{get;}=code;public int Status{get;}=status; }
