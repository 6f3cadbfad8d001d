// Stand-in for the cloud account and backup service that PetCloud talks to, which cannot be had here.
// It checks email and password against the accounts in cloud-accounts.json, hands out a token for each
// sign-in, and keeps each account's uploaded pet data in a JSON store file, returning what was stored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelraLor.Stubs {
public static class CloudStandIn {
 private static readonly object Gate=new object();
 private static HttpListener Listener;
 private static List<Dictionary<string,object>> Accounts;
 private static Dictionary<string,object> Store;
 private static readonly Dictionary<string,string> Tokens=new Dictionary<string,string>();
 private static string StorePath;
 public static void Main(string[] args){
  string folder=AppDomain.CurrentDomain.BaseDirectory,prefix=args.Length>0?args[0]:"http://127.0.0.1:18774/";
  Start(prefix,Path.Combine(folder,"cloud-accounts.json"),Path.Combine(folder,"cloud-store.json"));
  Console.WriteLine("cloud stand-in on "+prefix+", store "+StorePath);Thread.Sleep(Timeout.Infinite);
 }
 public static void Start(string prefix,string accountsPath,string storePath){
  var json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  Accounts=json.Deserialize<List<Dictionary<string,object>>>(File.ReadAllText(accountsPath));
  StorePath=storePath;Store=File.Exists(storePath)?json.Deserialize<Dictionary<string,object>>(File.ReadAllText(storePath)):new Dictionary<string,object>();
  Listener=new HttpListener();Listener.Prefixes.Add(prefix);Listener.Start();Listener.BeginGetContext(HandleRequest,null);
 }
 public static void Stop(){lock(Gate)Tokens.Clear();Listener.Close();}
 private static void HandleRequest(IAsyncResult result){
  HttpListenerContext context=null;
  try{context=Listener.EndGetContext(result);Listener.BeginGetContext(HandleRequest,null);Process(context);
  }catch{try{if(context!=null)context.Response.Close();}catch{}}
 }
 private static void Process(HttpListenerContext context){
  var json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  string path=context.Request.Url.AbsolutePath,raw;
  using(var reader=new StreamReader(context.Request.InputStream,Encoding.UTF8))raw=reader.ReadToEnd();
  Console.WriteLine(context.Request.HttpMethod+" "+path);
  lock(Gate){
   if(context.Request.HttpMethod=="POST"&&path=="/login"){
    var body=json.Deserialize<Dictionary<string,object>>(raw);
    string email=Convert.ToString(body["email"]).Trim(),password=Convert.ToString(body["password"]);
    var account=Accounts.FirstOrDefault(x=>string.Equals(Convert.ToString(x["email"]),email,StringComparison.OrdinalIgnoreCase)&&Convert.ToString(x["password"])==password);
    if(account==null){Reply(context,401,new{error="invalid email or password"});return;}
    string token=Guid.NewGuid().ToString("N");Tokens[token]=Convert.ToString(account["email"]).ToLowerInvariant();
    Reply(context,200,new{token=token,role=account["role"]});return;
   }
   if(path!="/pet-data"){Reply(context,404,new{error="not found"});return;}
   string auth=context.Request.Headers["Authorization"]??"",owner;
   if(!auth.StartsWith("Bearer ")||!Tokens.TryGetValue(auth.Substring(7),out owner)){Reply(context,401,new{error="invalid token"});return;}
   if(context.Request.HttpMethod=="GET"){object data;Store.TryGetValue(owner,out data);Reply(context,200,new{data=data});return;}
   if(context.Request.HttpMethod=="PUT"){
    Store[owner]=json.Deserialize<Dictionary<string,object>>(raw);File.WriteAllText(StorePath,json.Serialize(Store),new UTF8Encoding(false));
    Reply(context,200,new{ok=true});return;
   }
   Reply(context,405,new{error="method not allowed"});
  }
 }
 private static void Reply(HttpListenerContext context,int status,object value){
  byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
  context.Response.StatusCode=status;context.Response.ContentType="application/json; charset=utf-8";context.Response.ContentLength64=bytes.Length;
  using(var stream=context.Response.OutputStream)stream.Write(bytes,0,bytes.Length);
 }
}
}
