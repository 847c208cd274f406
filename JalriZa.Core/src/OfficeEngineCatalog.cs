/*
 * Loads a bundled JSON list of office engine installers, checks every entry, and picks one by
 * platform and architecture. OfficeEnginePackages.Prepare then downloads that asset to disk with
 * size and SHA-256 checks. Work is serialized through a lock file in Root. The body streams into a
 * uniquely named partial file, which Verify checks before it is moved to its final name. A final
 * file that is already present is verified again instead of being downloaded.
 */
namespace JalriZa.Core;
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Net.Http;using System.Security.Cryptography;using System.Text.Json;using System.Threading;using System.Threading.Tasks;
public sealed record OfficeEngineAsset(string Id,string Platform,string Architecture,string Version,string Url,long Bytes,string Sha256){
public string Filename=>Path.GetFileName(new Uri(Url).AbsolutePath);
/// <summary>
/// Accepted entries have: platform macos or windows; architecture arm64 or x64; an Id of lowercase
/// ASCII letters, digits, '-' or '.'; an https URL on one fixed host under /libreoffice/stable/,
/// with no user info, query or fragment; .dmg for macos or .msi for windows; a size of 1 byte to 1
/// GiB; and a 64-character lowercase hex hash, so uppercase hex fails.
/// </summary>
public void Validate(){if(Platform is not("macos"or"windows")||Architecture is not("arm64"or"x64")||string.IsNullOrEmpty(Id)||Id.AsSpan().ToArray().Any(c=>!char.IsAsciiLetterLower(c)&&!char.IsAsciiDigit(c)&&c is not('-'or'.'))||!Uri.TryCreate(Url,UriKind.Absolute,out var u)||u.Scheme!="https"||u.Host!="download.documentfoundation.org"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||!u.AbsolutePath.StartsWith("/libreoffice/stable/",StringComparison.Ordinal)||!Path.GetExtension(u.AbsolutePath).Equals(Platform=="macos"?".dmg":".msi",StringComparison.Ordinal)||Bytes is <1 or>1_073_741_824L||Sha256.Length!=64||Sha256.Any(c=>!char.IsAsciiDigit(c)&&c is not((>='a'and<='f'))))throw new InvalidDataException("Office 引擎下載清單無效。");}}
/// <summary>
/// Rereads Models/office-engines.json beside the app on every call. Property names match
/// case-insensitively. A null result, any invalid entry or a repeated Id throws.
/// </summary>
public static class OfficeEngineCatalog{public static OfficeEngineAsset[]All(){var x=JsonSerializer.Deserialize<OfficeEngineAsset[]>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory,"Models","office-engines.json")),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidDataException("缺少 Office 引擎清單。");foreach(var a in x)a.Validate();if(x.Select(a=>a.Id).Distinct().Count()!=x.Length)throw new InvalidDataException("Office 引擎清單重複。");return x;}
/// <summary>
/// Matching is exact and case-sensitive, and the first match in file order wins.
/// </summary>
public static OfficeEngineAsset Asset(string platform,string architecture)=>All().FirstOrDefault(x=>x.Platform==platform && x.Architecture==architecture)??throw new InvalidDataException("此電腦尚未提供適用的 Office 排版引擎；可繼續使用內容閱讀。");}
/// <summary>
/// Root defaults to OfficeEngine/Downloads under LocalStore's shared root. A supplied handler is
/// left undisposed by the client. The default handler turns off automatic redirects and cookies, so
/// the loop below checks every hop itself.
/// </summary>
public sealed class OfficeEnginePackages(string?root=null,HttpMessageHandler?handler=null):IOfficeEnginePackageSource{readonly HttpMessageHandler?messageHandler=handler;public string Root{get;}=root??Path.Combine(new LocalStore().SharedRoot,"OfficeEngine","Downloads");
// 下載到暫存檔、校驗後移動到 Root，不把引擎拉進行程記憶體。
public async Task<string> Prepare(OfficeEngineAsset asset,Action<string,long,long>?progress=null,CancellationToken token=default){asset.Validate();token.ThrowIfCancellationRequested();Directory.CreateDirectory(Root);using var l=new FileStream(Path.Combine(Root,"prepare.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);var final=Path.Combine(Root,asset.Filename);if(File.Exists(final)){progress?.Invoke("校驗已下載引擎",asset.Bytes,asset.Bytes);await Verify(final,asset,token);return final;}if(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root))!).AvailableFreeSpace<asset.Bytes*2+1_073_741_824L)throw new IOException("磁碟空間不足，請保留至少 2 GB 供 Office 引擎下載與準備。");var partial=Path.Combine(Root,Guid.NewGuid()+".partial");try{using var wall=CancellationTokenSource.CreateLinkedTokenSource(token);wall.CancelAfter(TimeSpan.FromMinutes(30));var ct=wall.Token;using var c=new HttpClient(messageHandler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false},messageHandler==null){Timeout=Timeout.InfiniteTimeSpan};
// The lock opened with FileShare.None keeps a second Prepare on the same Root from opening it. The
// space check needs twice the size plus 1 GiB, so a 400 MB asset needs about 1.8 GB free. The
// client timeout is infinite, so only the 30-minute linked token limits the whole download.
var u=new Uri(asset.Url);var redirects=0;progress?.Invoke("下載 Office 排版引擎",0,asset.Bytes);
for(;;){using var q=new HttpRequestMessage(HttpMethod.Get,u);
// 不壓縮：Content-Length 必須是實際落地位元組數。
q.Headers.AcceptEncoding.ParseAdd("identity");
// Up to 10 redirects are followed, with a relative Location resolved against the current URL. Each
// hop must stay https with no user info, but it may change host. The final reply must be 200, not
// declare more than asset.Bytes, and carry no content encoding. A missing Content-Length passes
// this check.
using var r=await c.SendAsync(q,HttpCompletionOption.ResponseHeadersRead,ct);if(r.StatusCode is System.Net.HttpStatusCode.Moved or System.Net.HttpStatusCode.Redirect or System.Net.HttpStatusCode.RedirectMethod or System.Net.HttpStatusCode.TemporaryRedirect or System.Net.HttpStatusCode.PermanentRedirect){var next=r.Headers.Location;if(next==null||++redirects>10)throw new InvalidDataException("Office 引擎下載重新導向異常。");u=next.IsAbsoluteUri?next:new Uri(u,next);if(u.Scheme!="https"||u.UserInfo!="")throw new InvalidDataException("Office 引擎下載不接受非 HTTPS 鏡像。");continue;}if(r.StatusCode!=System.Net.HttpStatusCode.OK||r.Content.Headers.ContentLength>asset.Bytes||r.Content.Headers.ContentEncoding.Count!=0)throw new InvalidDataException("Office 引擎下載回應或大小不符。");
// Counting bytes as they arrive stops an oversized body at the first chunk past asset.Bytes,
// whatever the headers said. A short body is left for Verify to reject.
await using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))await using(var input=await r.Content.ReadAsStreamAsync(ct)){var buffer=new byte[65536];long total=0;for(int read;(read=await input.ReadAsync(buffer,ct))>0;){total+=read;if(total>asset.Bytes)throw new InvalidDataException("Office 引擎下載超出預期大小。");await output.WriteAsync(buffer.AsMemory(0,read),ct);progress?.Invoke("下載 Office 排版引擎",total,asset.Bytes);}await output.FlushAsync(ct);}
// The move happens only after the hash matches and no cancellation is pending. The finally block
// deletes the partial file on every exit.
progress?.Invoke("校驗 Office 引擎",asset.Bytes,asset.Bytes);await Verify(partial,asset,ct);ct.ThrowIfCancellationRequested();File.Move(partial,final);progress?.Invoke("引擎套件已下載，尚未安裝",asset.Bytes,asset.Bytes);return final;
}}finally{if(File.Exists(partial))File.Delete(partial);}}
/// <summary>
/// Symbolic links and wrong lengths are rejected before any hashing. The hash is compared as
/// lowercase hex, matching the form Validate enforces.
/// </summary>
static async Task Verify(string path,OfficeEngineAsset asset,CancellationToken token){var i=new FileInfo(path);if(i.LinkTarget is not null||i.Length!=asset.Bytes)throw new InvalidDataException("Office 引擎套件不完整或校驗失敗；尚未安裝。");await using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);if(Convert.ToHexStringLower(await SHA256.HashDataAsync(s,token))!=asset.Sha256)throw new InvalidDataException("Office 引擎套件校驗失敗；尚未安裝。");}}
