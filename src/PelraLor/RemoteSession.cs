using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PelraLor {
/// <summary>
/// The cloud session PetCloud.Authenticate keeps, beside the other settings files. Property names are
/// the JSON keys.
/// </summary>
internal sealed class RemoteSession {
 private static readonly string SessionPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelraLor","cloud-session.json");
 public string email{get;set;}
 public string token{get;set;}
 /// <summary>
 /// A missing or unreadable file both give null, so the caller signs in again.
 /// </summary>
 public static RemoteSession Load(){try{return File.Exists(SessionPath)?new JavaScriptSerializer().Deserialize<RemoteSession>(File.ReadAllText(SessionPath)):null;}catch{return null;}}
 public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));File.WriteAllText(SessionPath,new JavaScriptSerializer().Serialize(this),new UTF8Encoding(false));}
 public static void Clear(){File.Delete(SessionPath);}
}
}
