using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PelraLor {
/// <summary>
/// The email and password saved by "记住密码", protected for the current Windows user.
/// </summary>
internal sealed class RememberedCredentials {
 private static readonly string CredentialsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelraLor","credentials.dat");
 public string email{get;set;}
 public string password{get;set;}
 /// <summary>
 /// A missing file, or one that cannot be unprotected or parsed, gives null.
 /// </summary>
 public static RememberedCredentials Load(){try{return File.Exists(CredentialsPath)?new JavaScriptSerializer().Deserialize<RememberedCredentials>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CredentialsPath),null,DataProtectionScope.CurrentUser))):null;}catch{return null;}}
 public static void Save(string email,string password){
  byte[] plain=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new RememberedCredentials{email=email,password=password}));
  Directory.CreateDirectory(Path.GetDirectoryName(CredentialsPath));File.WriteAllBytes(CredentialsPath,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser));
 }
}
}
