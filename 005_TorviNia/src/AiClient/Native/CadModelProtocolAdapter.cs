/*
 * Sends one model turn to a remote model service over HTTPS and maps the reply back to the shared
 * contract types, supporting three wire protocols: Chat Completions, Responses and Anthropic
 * Messages. CompleteAsync validates the inputs and builds the JSON body through BuildRequest,
 * attaches the credential read from the secret store, posts the body with a per-call timeout,
 * reads a size-capped response and hands the parsed document to Parse. Each failure surfaces as a
 * CadModelServiceException whose DispatchStatus says whether the request was never sent, was sent
 * without a response, or got a response. BuildRequest and Parse are static and share only the
 * protocol switch and the Usage helper.
 */
using TorviNia.AiServer.Contracts;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace TorviNia.AiClient.Native;
/// <summary>在隔离的 AI 客户端内把统一模型请求转换为标准 HTTPS 协议。</summary>
public sealed class CadModelProtocolAdapter : ICadModelTurnProvider, IDisposable {
 /// <summary>
 /// Caps both the serialized request body and the response body at 2 MiB (2,097,152 bytes).
 /// </summary>
 private const int MaximumBytes=2*1024*1024;
 private readonly HttpClient _client;
 private readonly ICadModelSecretStore _secrets;
 /// <summary>
 /// When null, each call uses the configuration's TimeoutSeconds instead.
 /// </summary>
 private readonly TimeSpan? _requestTimeout;
 /// <summary>
 /// An explicit timeout must lie in (0, 10 minutes]. The default handler disables redirects, so 3xx
 /// answers come back as responses, and limits response headers to 16 KiB. The client timeout is
 /// infinite because the linked token source in CompleteAsync enforces the timeout per call. A
 /// handler passed in is disposed along with the client.
 /// </summary>
 public CadModelProtocolAdapter(ICadModelSecretStore secrets,HttpMessageHandler? handler=null,TimeSpan? requestTimeout=null){
  if(requestTimeout is{}timeout&&(timeout<=TimeSpan.Zero||timeout>TimeSpan.FromMinutes(10)))throw new ArgumentOutOfRangeException(nameof(requestTimeout));
  _secrets=secrets;_requestTimeout=requestTimeout;handler??=new SocketsHttpHandler{AllowAutoRedirect=false,MaxResponseHeadersLength=16};_client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
 }
 public async Task<CadModelReply> CompleteAsync(CadModelServiceConfiguration configuration,string instructions,IReadOnlyList<CadModelMessage> messages,IReadOnlyList<CadModelToolDefinition> tools,CancellationToken cancellationToken=default){
  // The endpoint is resolved before the cancellation check, so an invalid endpoint fails even on
  // an already cancelled token.
  var endpoint=configuration.Endpoint();cancellationToken.ThrowIfCancellationRequested();
  // BuildRequest throws codes without a dispatch status; the rethrow keeps the code and marks it
  // not_dispatched.
  JsonObject body;try{body=BuildRequest(configuration,instructions,messages,tools);}catch(CadModelServiceException exception){throw new CadModelServiceException(exception.Code){DispatchStatus="not_dispatched"};}
  var payload=Encoding.UTF8.GetBytes(body.ToJsonString());if(payload.Length>MaximumBytes)throw new CadModelServiceException("MODEL_CONTEXT_LIMIT"){DispatchStatus="not_dispatched"};
  using var request=new HttpRequestMessage(HttpMethod.Post,endpoint){Content=new ByteArrayContent(payload)};request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
  if(!configuration.NoAuthentication){
   // The key is read only after the body passed the size check, so an oversized request never
   // touches the secret store.
   if(await _secrets.ReadAsync(configuration.Id,cancellationToken).ConfigureAwait(false) is not{}key)throw new CadModelServiceException("MODEL_KEY_MISSING"){DispatchStatus="not_dispatched"};
   // Blank keys, keys over 8192 characters and keys with control characters are rejected before
   // any header is built, since such values cannot form a valid header.
   if(string.IsNullOrWhiteSpace(key)||key.Length>8192||key.Any(char.IsControl))throw new CadModelServiceException("MODEL_KEY_INVALID"){DispatchStatus="not_dispatched"};
   if(configuration.Protocol==CadModelProtocol.AnthropicMessages)request.Headers.Add("x-api-key",key);else request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",key);
  }
  // The version header is sent for Anthropic even when authentication is off.
  if(configuration.Protocol==CadModelProtocol.AnthropicMessages)request.Headers.Add("anthropic-version","2023-06-01");
  // The linked source fires on either the caller's cancellation or the timeout. The catch below
  // uses that to tell the two apart.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(_requestTimeout??TimeSpan.FromSeconds(configuration.TimeoutSeconds));
  var responseReceived=false;long? receivedInput=null,receivedOutput=null;
  // The status is read when the exception is built, so a failure after the headers arrived reports
  // response_received. Token counts are included only when they were read before the failure.
  CadModelServiceException Failure(string code)=>new(code){DispatchStatus=responseReceived?"response_received":"transport_attempted",InputTokens=receivedInput,OutputTokens=receivedOutput};
  // Every exception inside this block is rewrapped by Failure, replacing any dispatch status set
  // at the throw site. A timeout becomes MODEL_TIMEOUT, while a cancellation by the caller
  // propagates unchanged. HTTP, IO and JSON-shape errors map to fixed codes.
  try{
   // ResponseHeadersRead leaves the body unread so the loop below can enforce the byte cap instead
   // of HttpClient buffering it.
   using var response=await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);responseReceived=true;
   if(!response.IsSuccessStatusCode){
    // For a 403, only the first 4096 bytes of the body are inspected. If they contain the exact
    // IP-restriction phrase, the error becomes MODEL_IP_NOT_ALLOWED; otherwise the 403 falls
    // through to the generic mapping.
    if(response.StatusCode==HttpStatusCode.Forbidden){await using var errorStream=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);var errorBytes=new byte[4096];var errorLength=await errorStream.ReadAtLeastAsync(errorBytes,errorBytes.Length,false,timeout.Token).ConfigureAwait(false);if(Encoding.UTF8.GetString(errorBytes,0,errorLength).Contains("IP access denied by API-Key restriction",StringComparison.Ordinal))throw new CadModelServiceException("MODEL_IP_NOT_ALLOWED");}
    // 3xx gives MODEL_REDIRECT_REJECTED, 5xx gives MODEL_SERVICE_UNAVAILABLE, 401/403 gives
    // MODEL_AUTHENTICATION_FAILED and 429 gives MODEL_RATE_LIMITED. Any other status, e.g. 400,
    // gives MODEL_REQUEST_REJECTED.
    throw new CadModelServiceException((response.StatusCode is>=HttpStatusCode.MultipleChoices and<HttpStatusCode.BadRequest)?"MODEL_REDIRECT_REJECTED":(response.StatusCode is >=HttpStatusCode.InternalServerError)?"MODEL_SERVICE_UNAVAILABLE":(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)?"MODEL_AUTHENTICATION_FAILED":response.StatusCode==HttpStatusCode.TooManyRequests?"MODEL_RATE_LIMITED":"MODEL_REQUEST_REJECTED");
   }
   // A declared length over the cap fails before reading. Bodies without a length are capped by
   // the loop below.
   if(response.Content.Headers.ContentLength is>MaximumBytes)throw new CadModelServiceException("MODEL_RESPONSE_LIMIT");
   await using var raw=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);using var buffer=new MemoryStream();var chunk=new byte[8192];int count;
   // The check runs before each write. A body of exactly MaximumBytes passes, one more byte fails.
   while((count=await raw.ReadAsync(chunk,timeout.Token).ConfigureAwait(false))>0){if(buffer.Length+count>MaximumBytes)throw new CadModelServiceException("MODEL_RESPONSE_LIMIT");buffer.Write(chunk,0,count);}
   // Usage is read here, ahead of Parse, so a reply rejected by Parse still reports tokens through
   // Failure. The JsonDocument is disposed on return, which is why Parse clones what it keeps.
   using var json=JsonDocument.Parse(buffer.ToArray(),new JsonDocumentOptions{MaxDepth=64});if(json.RootElement.TryGetProperty("usage",out var usage)&&usage.ValueKind==JsonValueKind.Object){receivedInput=Usage(usage,configuration.Protocol==CadModelProtocol.ChatCompletions?"prompt_tokens":"input_tokens");receivedOutput=Usage(usage,configuration.Protocol==CadModelProtocol.ChatCompletions?"completion_tokens":"output_tokens");}return Parse(configuration.Protocol,json.RootElement);
  }catch(CadModelServiceException exception){throw Failure(exception.Code);}catch(OperationCanceledException) when(!cancellationToken.IsCancellationRequested){throw Failure("MODEL_TIMEOUT");}catch(HttpRequestException){throw Failure("MODEL_NETWORK_FAILED");}catch(IOException){throw Failure("MODEL_CONNECTION_INTERRUPTED");}catch(Exception exception) when(exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException or IndexOutOfRangeException){throw Failure("MODEL_INVALID_RESPONSE");}
 }
 /// <summary>
 /// Rejects oversized input with MODEL_CONTEXT_LIMIT: over 128,000 instruction characters, 256
 /// messages or 32 tools; roles other than user, assistant or tool; over 256,000 characters of text
 /// or per result; or over 16 calls or results per message.
 /// </summary>
 internal static JsonObject BuildRequest(CadModelServiceConfiguration configuration,string instructions,IReadOnlyList<CadModelMessage> messages,IReadOnlyList<CadModelToolDefinition> tools){
  if(instructions.Length>128000||messages.Count>256||tools.Count>32||messages.Any(message=>message.Role is not("user" or "assistant" or "tool")||(message.Text?.Length??0)>256000||message.Calls.Count>16||message.Results.Count>16||message.Results.Any(result=>result.Content.Length>256000)))throw new CadModelServiceException("MODEL_CONTEXT_LIMIT");
  // JSON-object output mode cannot be combined with tools.
  var body=new JsonObject{["model"]=configuration.Model,["stream"]=false};if(configuration.JsonObjectOutput){if(tools.Count>0)throw new CadModelServiceException("MODEL_REQUEST_INVALID");body["response_format"]=new JsonObject{["type"]="json_object"};}var modelTools=new JsonArray();
  foreach(var tool in tools) {
   if(string.IsNullOrWhiteSpace(tool.Name)||tool.Name.Length>64||tool.Parameters.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("模型工具定义无效。");
   // The schema is reparsed from raw text to get an independent node. Anthropic names it
   // input_schema, the other protocols parameters.
   var function=new JsonObject{["name"]=tool.Name,["description"]=tool.Description};function[configuration.Protocol==CadModelProtocol.AnthropicMessages?"input_schema":"parameters"]=JsonNode.Parse(tool.Parameters.GetRawText());
   // Chat Completions nests the function under a type wrapper. Responses keeps it flat and adds
   // type and strict=false. Anthropic keeps it flat as built.
   if(configuration.Protocol==CadModelProtocol.ChatCompletions)modelTools.Add(new JsonObject{["type"]="function",["function"]=function});else{if(configuration.Protocol==CadModelProtocol.Responses){function["type"]="function";function["strict"]=false;}modelTools.Add(function);}
  }
  if(tools.Count>0)body["tools"]=modelTools;var chat=new JsonArray();
  // With store=false, the reasoning.encrypted_content include makes the reply carry reasoning
  // items that Parse keeps as provider items and later turns replay.
  if(configuration.Protocol==CadModelProtocol.Responses){body["instructions"]=instructions;body["store"]=false;body["include"]=new JsonArray("reasoning.encrypted_content");body["max_output_tokens"]=configuration.MaximumOutputTokens;if(tools.Count>0)body["parallel_tool_calls"]=false;}
  else if(configuration.Protocol==CadModelProtocol.AnthropicMessages){body["system"]=instructions;body["max_tokens"]=configuration.MaximumOutputTokens;}
  else{chat.Add(new JsonObject{["role"]="system",["content"]=instructions});body["max_completion_tokens"]=configuration.MaximumOutputTokens;if(tools.Count>0)body["parallel_tool_calls"]=false;}
  foreach(var message in messages) {
   // Every image is validated before counting, so malformed data reports MODEL_IMAGE_INVALID even
   // when the count limit would also fail.
   foreach(var image in message.Results.SelectMany(item=>item.Images).Concat(message.Images))ValidateImage(image);
   // At most four images per message, tool-result images included. Images attached directly to the
   // message are allowed only for the user role.
   if(message.Results.Sum(item=>item.Images.Count)+message.Images.Count>4||(message.Images.Count>0&&message.Role!="user"))throw new CadModelServiceException("MODEL_IMAGE_LIMIT");
   if(configuration.Protocol==CadModelProtocol.Responses) {
    // An assistant turn with stored provider items is replayed verbatim and skips the text and
    // call handling. Without them only its text is sent.
    if(message.Role=="assistant"&&message.ProviderItems is{ValueKind:JsonValueKind.Array}items){foreach(var item in items.EnumerateArray())chat.Add(JsonNode.Parse(item.GetRawText()));continue;}
    if(message.Role=="tool") {
     foreach(var result in message.Results)chat.Add(new JsonObject{["type"]="function_call_output",["call_id"]=result.CallId,["output"]=result.Content});
     // function_call_output here carries only the string content, so tool images go in a following
     // user message.
     AddImageMessage(chat,message,true);
    } else chat.Add(new JsonObject{["role"]=message.Role,["content"]=message.Images.Count>0?UserImageContent(message,true):message.Text??""});
   } else if(configuration.Protocol==CadModelProtocol.AnthropicMessages) {
    var content=new JsonArray();
    // Stored Anthropic blocks replace the rebuilt content entirely.
    if(message.Role=="assistant"&&message.ProviderItems is{ValueKind:JsonValueKind.Array}anthropic){foreach(var block in anthropic.EnumerateArray())content.Add(JsonNode.Parse(block.GetRawText()));}
    else{
     foreach(var result in message.Results) {
      var resultContent=new JsonArray(new JsonObject{["type"]="text",["text"]=result.Content});
      foreach(var image in result.Images)resultContent.Add(new JsonObject{["type"]="image",["source"]=new JsonObject{["type"]="base64",["media_type"]="image/png",["data"]=image.Base64}});
      // The content becomes a text-plus-image array only when the result has images; otherwise it
      // is the plain string.
      content.Add(new JsonObject{["type"]="tool_result",["tool_use_id"]=result.CallId,["content"]=result.Images.Count>0?resultContent:result.Content,["is_error"]=result.IsError});
     }
     if(!string.IsNullOrEmpty(message.Text))content.Add(new JsonObject{["type"]="text",["text"]=message.Text});
     foreach(var image in message.Images)content.Add(new JsonObject{["type"]="image",["source"]=new JsonObject{["type"]="base64",["media_type"]="image/png",["data"]=image.Base64}});
     foreach(var call in message.Calls)content.Add(new JsonObject{["type"]="tool_use",["id"]=call.Id,["name"]=call.Name,["input"]=JsonNode.Parse(call.Arguments.GetRawText())});
    }
    // Anthropic has no tool role, so tool results are sent as a user message.
    chat.Add(new JsonObject{["role"]=message.Role=="tool"?"user":message.Role,["content"]=content});
   } else if(message.Role=="tool") {
    // Each result becomes its own tool message keyed by call id.
    foreach(var result in message.Results)chat.Add(new JsonObject{["role"]="tool",["tool_call_id"]=result.CallId,["content"]=result.Content});
    AddImageMessage(chat,message,false);
   } else {
    var messageObject=new JsonObject{["role"]=message.Role,["content"]=message.Images.Count>0?UserImageContent(message,false):message.Text};
    // Arguments are sent as a JSON string, not as an object.
    if(message.Calls.Count>0){var calls=new JsonArray();foreach(var call in message.Calls)calls.Add(new JsonObject{["id"]=call.Id,["type"]="function",["function"]=new JsonObject{["name"]=call.Name,["arguments"]=call.Arguments.GetRawText()}});messageObject["tool_calls"]=calls;}
    // Matches the one-element array that Parse stores for Chat Completions. A string
    // reasoning_content in it is echoed back on the assistant message.
    if(message.Role=="assistant"&&message.ProviderItems is{ValueKind:JsonValueKind.Array}providerItems&&providerItems.GetArrayLength()==1&&providerItems[0].TryGetProperty("reasoning_content",out var reasoningContent)&&reasoningContent.ValueKind==JsonValueKind.String)messageObject["reasoning_content"]=reasoningContent.GetString();chat.Add(messageObject);
   }
  }
  // Responses names the conversation input; the other two protocols name it messages.
  body[configuration.Protocol==CadModelProtocol.Responses?"input":"messages"]=chat;
  return body;
 }
 /// <summary>
 /// The leading text part falls back to a fixed prompt when the message has no text. Images are
 /// sent as PNG data URLs at low detail, in the part shape each protocol expects.
 /// </summary>
 private static JsonArray UserImageContent(CadModelMessage message,bool responses){var content=new JsonArray{new JsonObject{["type"]=responses?"input_text":"text",["text"]=message.Text??"Inspect the attached image."}};foreach(var image in message.Images){var url="data:image/png;base64,"+image.Base64;content.Add(responses?new JsonObject{["type"]="input_image",["image_url"]=url,["detail"]="low"}:new JsonObject{["type"]="image_url",["image_url"]=new JsonObject{["url"]=url,["detail"]="low"}});}return content;}
 /// <summary>
 /// Each tool image is preceded by a label part, e.g. "Tool call_1; view front". No message is
 /// added when no result has images.
 /// </summary>
 private static void AddImageMessage(JsonArray conversation,CadModelMessage message,bool responses){var imageParts=new JsonArray();foreach(var result in message.Results)foreach(var image in result.Images){imageParts.Add(responses?new JsonObject{["type"]="input_text",["text"]="Tool "+result.CallId+"; view "+image.Name}:new JsonObject{["type"]="text",["text"]="Tool "+result.CallId+"; view "+image.Name});var url="data:image/png;base64,"+image.Base64;imageParts.Add(responses?new JsonObject{["type"]="input_image",["image_url"]=url,["detail"]="low"}:new JsonObject{["type"]="image_url",["image_url"]=new JsonObject{["url"]=url,["detail"]="low"}});}if(imageParts.Count>0)conversation.Add(new JsonObject{["role"]="user",["content"]=imageParts});}
 /// <summary>
 /// The name must be 1–64 non-blank characters. Decoding into a 262,144-byte buffer makes any image
 /// that decodes larger fail TryFromBase64String. The decoded bytes must then pass the PNG check.
 /// </summary>
 private static void ValidateImage(CadModelImage image){if(string.IsNullOrWhiteSpace(image.Name)||image.Name.Length>64||image.Base64.Length>349528)throw new CadModelServiceException("MODEL_IMAGE_LIMIT");Span<byte> decoded=new byte[262144];if(!Convert.TryFromBase64String(image.Base64,decoded,out var length)||!CadModelImageLimits.AcceptsPng(decoded[..length]))throw new CadModelServiceException("MODEL_IMAGE_INVALID");}
 /// <summary>
 /// Returns text, tool calls, provider items and token usage. Missing required properties raise
 /// KeyNotFoundException or InvalidOperationException, which CompleteAsync maps to
 /// MODEL_INVALID_RESPONSE.
 /// </summary>
 internal static CadModelReply Parse(CadModelProtocol protocol,JsonElement root){var text=new StringBuilder();var calls=new List<CadModelToolCall>();JsonElement providerItems;long? input=null,output=null;if(root.TryGetProperty("usage",out var usage)&&usage.ValueKind==JsonValueKind.Object){input=Usage(usage,protocol==CadModelProtocol.ChatCompletions?"prompt_tokens":"input_tokens");output=Usage(usage,protocol==CadModelProtocol.ChatCompletions?"completion_tokens":"output_tokens");}
  // Only the first choice is used. A finish_reason such as "length" raises
  // MODEL_INCOMPLETE_RESPONSE, and a non-empty refusal raises MODEL_REFUSED.
  if(protocol==CadModelProtocol.ChatCompletions){var choice=root.GetProperty("choices")[0];var finish=choice.GetProperty("finish_reason").GetString();if(finish is not("stop" or "tool_calls"))throw new CadModelServiceException("MODEL_INCOMPLETE_RESPONSE");var message=choice.GetProperty("message");providerItems=JsonSerializer.SerializeToElement(new[]{message});if(message.TryGetProperty("refusal",out var refusal)&&refusal.ValueKind==JsonValueKind.String&&!string.IsNullOrEmpty(refusal.GetString()))throw new CadModelServiceException("MODEL_REFUSED");
   if(message.TryGetProperty("content",out var content)&&content.ValueKind==JsonValueKind.String)text.Append(content.GetString());
   // A null tool_calls means no calls. The arguments are a string holding JSON, parsed with depth
   // 48.
   if(message.TryGetProperty("tool_calls",out var toolCalls)&&toolCalls.ValueKind!=JsonValueKind.Null){if(toolCalls.ValueKind!=JsonValueKind.Array)throw new CadModelServiceException("MODEL_INVALID_TOOL_CALL");foreach(var call in toolCalls.EnumerateArray()){if(call.GetProperty("type").GetString()!="function")throw new CadModelServiceException("MODEL_UNSUPPORTED_TOOL");var function=call.GetProperty("function");using var arguments=JsonDocument.Parse(function.GetProperty("arguments").GetString()!,new JsonDocumentOptions{MaxDepth=48});Add(call.GetProperty("id").GetString()!,function.GetProperty("name").GetString()!,arguments.RootElement);}}
  }else{
   // Responses must report status "completed". Anthropic must stop with end_turn, tool_use or
   // stop_sequence, so e.g. max_tokens is incomplete.
   var status=protocol==CadModelProtocol.Responses?"status":"stop_reason";var value=root.GetProperty(status).GetString();if(protocol==CadModelProtocol.Responses?value!="completed":value is not("end_turn"or"tool_use"or"stop_sequence"))throw new CadModelServiceException("MODEL_INCOMPLETE_RESPONSE");
   // The clone keeps the items valid after the caller disposes the document.
   var collection=root.GetProperty(protocol==CadModelProtocol.Responses?"output":"content");providerItems=collection.Clone();foreach(var item in collection.EnumerateArray()){var type=item.GetProperty("type").GetString();
    if(type=="function_call"){using var arguments=JsonDocument.Parse(item.GetProperty("arguments").GetString()!,new JsonDocumentOptions{MaxDepth=48});Add(item.GetProperty("call_id").GetString()!,item.GetProperty("name").GetString()!,arguments.RootElement);}
    else if(type=="tool_use")Add(item.GetProperty("id").GetString()!,item.GetProperty("name").GetString()!,item.GetProperty("input"));
    else if(type=="text")text.Append(item.GetProperty("text").GetString());
    else if(type=="message"){foreach(var part in item.GetProperty("content").EnumerateArray()){if(part.GetProperty("type").GetString()=="refusal")throw new CadModelServiceException("MODEL_REFUSED");if(part.GetProperty("type").GetString()=="output_text")text.Append(part.GetProperty("text").GetString());}}
    else if(type is not("reasoning"or"thinking"or"redacted_thinking"))throw new CadModelServiceException("MODEL_UNSUPPORTED_OUTPUT");
   } }
  void Add(string id,string name,JsonElement arguments){
   // Allows at most 16 calls with unique non-blank ids up to 200 characters, names up to 64
   // characters and object arguments.
   if(calls.Count>=16||string.IsNullOrWhiteSpace(id)||id.Length>200||string.IsNullOrWhiteSpace(name)||name.Length>64||arguments.ValueKind!=JsonValueKind.Object||calls.Any(call=>call.Id==id))throw new CadModelServiceException("MODEL_INVALID_TOOL_CALL");
   // Cloning detaches the arguments from the argument document disposed after each Add.
   calls.Add(new CadModelToolCall(id,name,arguments.Clone()));
  }
  // A reply with neither text nor calls is treated as an error.
  if(calls.Count==0&&text.Length==0)throw new CadModelServiceException("MODEL_EMPTY_RESPONSE");return new CadModelReply(text.ToString(),calls,providerItems,input,output);
 }
 /// <summary>
 /// Returns null unless the field is a non-negative number that fits in an Int64.
 /// </summary>
 private static long? Usage(JsonElement usage,string name)=>usage.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var result)&&result>=0?result:null;
 /// <summary>
 /// Disposing the client also disposes its handler, including one passed to the constructor.
 /// </summary>
 public void Dispose()=>_client.Dispose();
}
