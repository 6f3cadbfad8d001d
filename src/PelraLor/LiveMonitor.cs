/*
 * Runs a local HTTP endpoint that a browser extension polls for settings and posts heartbeats and
 * live-status reports to, tracking whether each of two fixed uids is live. Shared state sits
 * behind Gate. ApplyStatus updates it, ActiveRow picks row 10, 11 or 0 from it, and ReconcileState
 * pushes that row to the PetForm while StatusChanged notifies other listeners. Start must run
 * first: it stores the form, loads the saved enabled flag, starts the listener, and starts a
 * 30-second timer that relaunches the browser when heartbeats stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PelraLor {
internal static class LiveMonitor {
 /// <summary>
 /// MaxBodyLength counts decoded characters, and it is checked only after the whole body has been
 /// read.
 /// </summary>
 private const int Port=18773, MaxBodyLength=8192;
 private static readonly string SettingsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelraLor","live-monitor.json");
 private static readonly object Gate=new object();
 /// <summary>
 /// ApplyStatus accepts only these two uids; row 10 belongs to the first and row 11 to the second.
 /// </summary>
 private const string UidPhone="10000000001", UidComputer="10000000002";
 private static HttpListener Listener; private static PetForm Pet;
 public static event Action StatusChanged;
 private static bool EnabledValue;
 public static bool Enabled{get{lock(Gate) return EnabledValue;}}
 private static bool PhoneKnown, PhoneLive, ComputerKnown, ComputerLive, LoginRequired;
 private static string PhoneLiveUrl="", ComputerLiveUrl="";
 private static int SelectedLiveRow=0;
 private static DateTime LastHeartbeat=DateTime.MinValue; private static string LastError="";
 private static readonly string SessionId=Guid.NewGuid().ToString("N");
 private static Timer BrowserTimer;private static DateTime LastBrowserLaunchUtc=DateTime.MinValue;
 private static bool BackgroundLaunchAttempted;
 private static string BrowserStartupMessage="";
 /// <summary>
 /// Keeps the current selection while its uid is still known to be live; otherwise it falls back to
 /// the phone, then the computer, then 0, and stores the result. Example: SelectedLiveRow is 11,
 /// the computer went offline and the phone is live, so the getter returns 10 and remembers 10.
 /// </summary>
 public static int ActiveRow{get{lock(Gate){
   if(!EnabledValue)return 0;
   if(SelectedLiveRow==10&&PhoneKnown&&PhoneLive)return 10;
   if(SelectedLiveRow==11&&ComputerKnown&&ComputerLive)return 11;
   SelectedLiveRow=PhoneKnown&&PhoneLive?10:ComputerKnown&&ComputerLive?11:0;return SelectedLiveRow;}}}
 /// <summary>
 /// Checks run in priority order: disabled, login needed, listener failed, no heartbeat in the last
 /// three minutes, and only then the two per-uid states.
 /// </summary>
 public static string StatusText{get{lock(Gate){
   if(!EnabledValue)return "自动检测已关闭";
   if(LoginRequired)return "请先在 Edge 登录小红书";
   if(LastError.Length>0&&(Listener==null||!Listener.IsListening))return "本机检测服务未启动";
   if(LastHeartbeat==DateTime.MinValue||DateTime.Now-LastHeartbeat>TimeSpan.FromMinutes(3))return BrowserStartupMessage.Length>0?BrowserStartupMessage:"Edge 扩展未连接，请确认扩展已启用";
   string phone=PhoneKnown?(PhoneLive?"手机游戏：开播":"手机游戏：未开播"):"手机游戏：等待检测";
   string computer=ComputerKnown?(ComputerLive?"电脑游戏：开播":"电脑游戏：未开播"):"电脑游戏：等待检测";
   return phone+"  ·  "+computer;
 }}}
 public static void Start(PetForm pet){
  Pet=pet;LoadSettings();
  // Binds to loopback only. BeginGetContext starts the accept loop that HandleRequest continues.
  // On failure, LastError is set and EnsureBrowserRunning then always returns early.
  try{Listener=new HttpListener();Listener.Prefixes.Add("http://127.0.0.1:"+Port+"/");Listener.Start();Listener.BeginGetContext(HandleRequest,null);
  }catch(Exception error){lock(Gate)LastError=error.Message;}
  // Disposing the old timer keeps a repeated Start from leaving two timers ticking.
  if(BrowserTimer!=null)BrowserTimer.Dispose();
  BrowserTimer=new Timer(){Interval=30000};
  BrowserTimer.Tick+=delegate{EnsureBrowserRunning();};
  BrowserTimer.Start();
  // Runs one check right away instead of waiting for the first 30-second tick.
  EnsureBrowserRunning();
 }
 public static void Stop(){
  if(BrowserTimer!=null){BrowserTimer.Stop();BrowserTimer.Dispose();BrowserTimer=null;}
  try{
  if(Listener!=null)Listener.Close();}catch{}
 }
 /// <summary>
 /// Disabling clears all detection state and launch bookkeeping, so enabling again starts over with
 /// a hidden launch. The browser check and ReconcileState run after the lock is released.
 /// </summary>
 public static void SetEnabled(bool enabled){
  lock(Gate){
  EnabledValue=enabled;LoginRequired=false;
  if(!enabled){
   PhoneKnown=false;
   PhoneLive=false;
   ComputerKnown=false;
   ComputerLive=false;
   PhoneLiveUrl="";
   ComputerLiveUrl="";
   SelectedLiveRow=0;
  }
  SaveSettings();
  if(!enabled){BrowserStartupMessage="";LastBrowserLaunchUtc=DateTime.MinValue;BackgroundLaunchAttempted=false;}}
  if(enabled){EnsureBrowserRunning();}
  ReconcileState();RaiseChanged();
 }
 /// <summary>
 /// Returns early when disabled, when the listener is down, or when a heartbeat arrived in the last
 /// 90 seconds. If a browser window already exists, it only sets a message. Otherwise it launches
 /// at most once per 60 seconds, hidden on the first attempt since enabling and with hiddenStart
 /// false after that.
 /// </summary>
 private static void EnsureBrowserRunning(){
  bool hiddenStart;
  lock(Gate){
   if(!EnabledValue||Listener==null||!Listener.IsListening)return;
   if(LastHeartbeat!=DateTime.MinValue&&DateTime.Now-LastHeartbeat<TimeSpan.FromSeconds(90))return;
   if(EdgeMonitorSetup.HasBrowserWindow()){
    BrowserStartupMessage="Edge 已运行，等待扩展连接；请确认已安装并启用扩展";return;
   }
   if(DateTime.UtcNow-LastBrowserLaunchUtc<TimeSpan.FromSeconds(60))return;
   hiddenStart=!BackgroundLaunchAttempted;
   BackgroundLaunchAttempted=true;LastBrowserLaunchUtc=DateTime.UtcNow;
   BrowserStartupMessage=hiddenStart?"正在后台启动 Edge，等待扩展连接…":
    "正在以最小化窗口启动 Edge，等待扩展连接…";
  }
  // The launch runs outside the lock, and a failure only replaces the startup message.
  try{EdgeMonitorSetup.StartForDetection(hiddenStart);}
  catch{lock(Gate)BrowserStartupMessage="无法自动启动 Edge，请确认本机已安装 Microsoft Edge";}
  RaiseChanged();
 }
 /// <summary>
 /// A missing file or missing key leaves the default false, and any read or parse error forces
 /// false.
 /// </summary>
 private static void LoadSettings(){try{if(File.Exists(SettingsPath)){var dict=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(SettingsPath));object enabled;if(dict!=null&&dict.TryGetValue("enabled",out enabled))EnabledValue=Convert.ToBoolean(enabled);}}catch{EnabledValue=false;}}
 /// <summary>
 /// Writes UTF-8 without a BOM; a write failure is stored in LastError instead of being thrown.
 /// </summary>
 private static void SaveSettings(){try{string folder=Path.GetDirectoryName(SettingsPath);Directory.CreateDirectory(folder);File.WriteAllText(SettingsPath,new JavaScriptSerializer().Serialize(new{enabled=EnabledValue}),new UTF8Encoding(false));}catch(Exception error){LastError=error.Message;}}
 /// <summary>
 /// The next BeginGetContext is armed before this request is processed, so the loop continues. Any
 /// exception, including an unconvertible JSON value, closes the response.
 /// </summary>
 private static void HandleRequest(IAsyncResult result){
  HttpListenerContext context=null;
  try{context=Listener.EndGetContext(result);Listener.BeginGetContext(HandleRequest,null);ProcessRequest(context);
  }catch{try{if(context!=null)context.Response.Close();}catch{}}
 }
 private static void ProcessRequest(HttpListenerContext context){
  HttpListenerRequest request=context.Request;HttpListenerResponse response=context.Response;
  string origin=request.Headers["Origin"]??"";
  // A request with an Origin header must come from the chrome-extension scheme or it gets 403;
  // requests with no Origin pass through.
  if(origin.Length>0&&!origin.StartsWith("chrome-extension://",StringComparison.OrdinalIgnoreCase)){
   response.StatusCode=403;response.Close();return;
  }
  if(origin.Length>0){
   response.Headers["Access-Control-Allow-Origin"]=origin;
   response.Headers["Access-Control-Allow-Methods"]="GET, POST, OPTIONS";
   response.Headers["Access-Control-Allow-Headers"]="Content-Type";
   response.Headers["Vary"]="Origin";
  }
  response.Headers["X-Content-Type-Options"]="nosniff";
  string path=request.Url.AbsolutePath;
  // CORS preflight requests get an empty 204 once the headers above are set.
  if(request.HttpMethod=="OPTIONS"){response.StatusCode=204;response.Close();return;}
  if(request.HttpMethod=="GET"&&path=="/config"){
   bool enabled;lock(Gate)enabled=EnabledValue;
   // Returns the enabled flag, the per-process SessionId, a 30-second interval, a quiet-hours
   // block and the two uids.
   WriteJson(response,new{enabled=enabled,sessionId=SessionId,
    intervalSeconds=30,quiet=new{timeZone="Asia/Shanghai",startMinute=3,endMinute=30,
    windows=new[]{"18:00-18:10","00:00-00:30"}},
    uids=new[]{new{uid=UidPhone},new{uid=UidComputer}}});
   return;
  }
  if(request.HttpMethod!="POST"||(path!="/heartbeat"&&path!="/status"&&path!="/watch-status")){response.StatusCode=404;response.Close();return;}
  Dictionary<string,object> data;
  using(var reader=new StreamReader(request.InputStream,request.ContentEncoding??Encoding.UTF8)){
   string raw=reader.ReadToEnd();
   // An oversized body is rejected with 413 before it is parsed.
   if(raw.Length>MaxBodyLength){response.StatusCode=413;response.Close();return;}
   data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
  }
  // Every accepted POST counts as a heartbeat, so /heartbeat needs no further handling.
  lock(Gate)LastHeartbeat=DateTime.Now;
  // /watch-status passes the watching flag on and refreshes the pet, but does not raise
  // StatusChanged.
  if(path=="/watch-status"){
   PetPreferences.ReportWatching(
    ReadBool(data,"watching"),DateTime.UtcNow);
   if(Pet!=null)Pet.RefreshActivityFromLedger();
   WriteJson(response,new{ok=true});
  }else{
   if(path=="/status")ApplyStatus(data);
   WriteJson(response,new{ok=true});RaiseChanged();
  }
 }
 /// <summary>
 /// Cleans the URL before taking the lock. A loginRequired flag sets LoginRequired, and only a
 /// ready page without that flag clears it. Only ready pages change the known and live fields. A
 /// live report with no usable URL keeps the previous URL, and a not-live report clears it.
 /// </summary>
 private static void ApplyStatus(Dictionary<string,object> data){
  if(data==null)return;
  string uid=ReadString(data,"uid");if(uid!=UidPhone&&uid!=UidComputer)return;
  bool pageReady=ReadBool(data,"pageReady"),live=ReadBool(data,"isLive");
  string url=SafeXiaohongshuUrl(ReadString(data,"liveUrl"),uid);
  lock(Gate){
   // While disabled, reports are ignored so the state cleared by SetEnabled stays cleared.
   if(!EnabledValue)return;
   if(ReadBool(data,"loginRequired"))LoginRequired=true;
   else if(pageReady)LoginRequired=false;
   if(pageReady){
    if(uid==UidPhone){PhoneKnown=true;PhoneLive=live;
     PhoneLiveUrl=live?(url.Length>0?url:PhoneLiveUrl):"";}
    else if(uid==UidComputer){ComputerKnown=true;ComputerLive=live;
     ComputerLiveUrl=live?(url.Length>0?url:ComputerLiveUrl):"";}
   }
  }
  ReconcileState();
 }
 private static string ReadString(Dictionary<string,object> data,string key){object v;return data.TryGetValue(key,out v)?Convert.ToString(v):"";}
 /// <summary>
 /// Returns "" unless the value is an absolute https URL on the fixed host whose path starts with
 /// one of three live segments followed by a non-empty segment. When keyword= is missing it appends
 /// keyword=uid, so "?a=1" becomes "a=1&amp;keyword=" plus the uid.
 /// </summary>
 private static string SafeXiaohongshuUrl(string value,string uid){
  Uri uri;if(!Uri.TryCreate(value,UriKind.Absolute,out uri)||uri.Scheme!=Uri.UriSchemeHttps||
   !string.Equals(uri.Host,"www.xiaohongshu.com",StringComparison.OrdinalIgnoreCase))return "";
  if(!System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,
   @"^/(?:livestream|live_room|live)/[^/]+",
   System.Text.RegularExpressions.RegexOptions.IgnoreCase))return "";
  if((uid==UidPhone||uid==UidComputer)&&uri.Query.IndexOf("keyword=",StringComparison.OrdinalIgnoreCase)<0){
   var builder=new UriBuilder(uri);
   builder.Query=(uri.Query.Length>1?uri.Query.Substring(1)+"&":"")+"keyword="+Uri.EscapeDataString(uid);
   uri=builder.Uri;
  }
  return uri.AbsoluteUri;
 }
 /// <summary>
 /// A missing key reads as false; a value Convert.ToBoolean cannot parse throws.
 /// </summary>
 private static bool ReadBool(Dictionary<string,object> data,string key){object v;return data.TryGetValue(key,out v)&&Convert.ToBoolean(v);}
 /// <summary>
 /// Uses the stored live URL when it is live and non-empty, and the search URL otherwise; rows
 /// other than 10 and 11 get "".
 /// </summary>
 public static string UrlForRow(int row){
  lock(Gate){
   if(row==10)return PhoneLive&&PhoneLiveUrl.Length>0?PhoneLiveUrl:SearchAndOpenLiveUrl(UidPhone);
   if(row==11)return ComputerLive&&ComputerLiveUrl.Length>0?ComputerLiveUrl:SearchAndOpenLiveUrl(UidComputer);
   return "";
  }
 }
 private static string SearchAndOpenLiveUrl(string uid){
  return "https://www.xiaohongshu.com/search_result?keyword="+Uri.EscapeDataString(uid)+
   "&target_search=users#pet-open-live="+Uri.EscapeDataString(uid);
 }
 /// <summary>
 /// ActiveRow and UrlForRow take Gate again, which the re-entrant lock permits.
 /// </summary>
 public static string ActiveLiveUrl(){lock(Gate)return UrlForRow(ActiveRow);}
 private static void ReconcileState(){
  RequestPetState(ActiveRow);
 }
 private static void RequestPetState(int row){
  var pet=Pet;if(pet!=null)pet.SetStateFromMonitor(row);
 }
 /// <summary>
 /// Copies the handler before calling it and swallows any exception it throws.
 /// </summary>
 private static void RaiseChanged(){var changed=StatusChanged;if(changed!=null)try{changed();}catch{}}
 /// <summary>
 /// Sets the content length before writing; disposing the output stream ends the response.
 /// </summary>
 private static void WriteJson(HttpListenerResponse response,object value){
  byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
  response.ContentType="application/json; charset=utf-8";response.ContentLength64=bytes.Length;
  using(var stream=response.OutputStream)stream.Write(bytes,0,bytes.Length);
 }
}
}
