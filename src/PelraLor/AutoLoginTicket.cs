using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace PelraLor {
/// <summary>
/// Records which account turned autostart on, so the next start signs it in without the sign-in form.
/// </summary>
internal static class AutoLoginTicket {
 private static readonly string TicketPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelraLor","auto-login.json");
 public static void Save(PetUser user){Directory.CreateDirectory(Path.GetDirectoryName(TicketPath));File.WriteAllText(TicketPath,new JavaScriptSerializer().Serialize(new{email=user.email}),new UTF8Encoding(false));}
 /// <summary>
 /// Gives the recorded account only while UserStore still holds it enabled; an unreadable ticket gives
 /// null.
 /// </summary>
 public static PetUser Load(){
  try{
   if(!File.Exists(TicketPath))return null;
   var dict=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(TicketPath));object email;
   if(dict==null||!dict.TryGetValue("email",out email))return null;
   return UserStore.Users.FirstOrDefault(x=>x.enabled&&x.email.Equals(Convert.ToString(email),StringComparison.OrdinalIgnoreCase));
  }catch{return null;}
 }
 public static void Clear(){File.Delete(TicketPath);}
}
}
