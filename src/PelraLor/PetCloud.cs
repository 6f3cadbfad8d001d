using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PelraLor {
/// <summary>
/// Joins the account cache and the pet ledger to the cloud service at the CloudBaseUrl setting:
/// sign-in, and the backup of PetPreferences.CloudData.
/// </summary>
internal static class PetCloud {
 private static readonly string BaseUrl=ConfigurationManager.AppSettings["CloudBaseUrl"];
 public static string LastSyncMessage{get;set;}="";
 public static PetUser Authenticate(string email,string password){
  Dictionary<string,object> reply;
  // Only a refusal becomes a message for the user; an unreachable cloud still throws WebException so
  // the sign-in can fall back to the cached account.
  try{reply=Call("POST","login",null,new{email=email,password=password});}
  catch(WebException error){if(Refused(error))throw new InvalidOperationException("邮箱或密码不正确，云端拒绝了登录。");throw;}
  var user=UserStore.CacheCloudUser(email,password,Convert.ToString(reply["role"]));
  new RemoteSession{email=user.email,token=Convert.ToString(reply["token"])}.Save();return user;
 }
 /// <summary>
 /// Runs on a thread-pool thread, so every failure becomes the returned message.
 /// </summary>
 public static string Sync(bool upload){
  try{
   var session=RemoteSession.Load()??SignInAgain();
   if(session==null)return "尚未连接云端账号，请先登录云端。";
   Dictionary<string,object> reply;
   // A refused session is dropped and replaced by a new sign-in with the remembered password.
   try{reply=Call("GET","pet-data",session.token,null);}
   catch(WebException error){
    if(!Refused(error))throw;
    RemoteSession.Clear();session=SignInAgain();
    if(session==null)return "云端登录已过期，请重新输入密码。";
    reply=Call("GET","pet-data",session.token,null);
   }
   var cloud=reply["data"] as Dictionary<string,object>;object updated;
   // A new local pet takes the cloud's copy; otherwise only a newer copy does, and never on upload.
   if(cloud!=null&&(!PetPreferences.HadLocalData||!upload&&cloud.TryGetValue("updatedAtUtcTicks",out updated)&&Convert.ToInt64(updated)>PetPreferences.DataModifiedUtcTicks)){
    PetPreferences.ImportCloudData(cloud);return "已从云端恢复桌宠数据。";
   }
   if(upload||PetPreferences.AutoSync){Call("PUT","pet-data",session.token,PetPreferences.CloudData());PetPreferences.MarkCloudSaved();return "桌宠数据已上传到云端。";}
   PetPreferences.MarkSynced(DateTime.UtcNow);return "云端已检查，没有需要同步的数据。";
  }catch(WebException){return "无法连接云端，桌宠数据先保存在本机。";}
  catch(Exception error){return "同步失败："+error.Message;}
 }
 private static RemoteSession SignInAgain(){var saved=RememberedCredentials.Load();if(saved==null)return null;Authenticate(saved.email,saved.password);return RemoteSession.Load();}
 private static bool Refused(WebException error){var response=error.Response as HttpWebResponse;return response!=null&&(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden);}
 private static Dictionary<string,object> Call(string method,string path,string token,object body){
  var request=(HttpWebRequest)WebRequest.Create(new Uri(new Uri(BaseUrl),path));
  request.Method=method;request.Timeout=15000;
  if(token!=null)request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
  if(body!=null){
   byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
   request.ContentType="application/json; charset=utf-8";
   using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
  }
  using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
   return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
 }
}
}
