/*
 * Keeps user accounts in memory. The static constructor loads them once from data/users.json
 * beside the executable, and Save rewrites the whole file after each change. Passwords are stored
 * as Base64 PBKDF2 hashes with random 16-byte salts. Accounts made by Create never set
 * cloud_verified, so Authenticate rejects them until CacheCloudUser marks them verified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PelraLor {
internal static class UserStore {
 private static readonly string DataDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data");
 private static readonly string DbPath=Path.Combine(DataDir,"users.json");
 private static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
 public static List<PetUser> Users{get;private set;}
 /// <summary>
 /// A missing file or a JSON null gives an empty list; other read errors surface as a
 /// type-initializer exception.
 /// </summary>
 static UserStore(){Directory.CreateDirectory(DataDir);Users=File.Exists(DbPath)?Json.Deserialize<List<PetUser>>(File.ReadAllText(DbPath)):new List<PetUser>();if(Users==null)Users=new List<PetUser>();}
 public static void Save(){File.WriteAllText(DbPath,Json.Serialize(Users));}
 /// <summary>
 /// The length limit applies before trimming and the pattern after it; the pattern requires one @
 /// and a dot after it, with no whitespace.
 /// </summary>
 public static void Validate(string email,string password){if(email==null||email.Length>254||!Regex.IsMatch(email.Trim(),"^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$"))throw new InvalidOperationException("请输入有效的邮箱地址。");if(password==null||password.Length<8)throw new InvalidOperationException("密码至少需要 8 个字符。");}
 /// <summary>
 /// 150000 iterations of the default HMAC-SHA1, producing 32 bytes.
 /// </summary>
 private static string Hash(string password,byte[] salt){using(var derive=new Rfc2898DeriveBytes(password,salt,150000))return Convert.ToBase64String(derive.GetBytes(32));}
 public static PetUser Create(string email,string password,string role){
  email=(email??"").Trim().ToLowerInvariant();Validate(email,password);
  if(Users.Any(x=>x.email.Equals(email,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("这个邮箱已经注册。");
  var salt=new byte[16];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(salt);
  // A new id is the highest existing id plus one, so ids 1 and 4 give 5, and an empty store starts
  // at 1.
  var user=new PetUser{id=Users.Count==0?1:Users.Max(x=>x.id)+1,email=email,salt=Convert.ToBase64String(salt),password_hash=Hash(password,salt),role=role,enabled=true,created_at=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")};
  Users.Add(user);Save();return user;
 }
 public static PetUser Authenticate(string email,string password){
  // The email is trimmed but not lowercased; the case-insensitive comparison covers that.
  var user=Users.FirstOrDefault(x=>x.email.Equals((email??"").Trim(),StringComparison.OrdinalIgnoreCase));
  if(user==null||!user.enabled||!user.cloud_verified||password==null)return null;
  byte[] expected=Convert.FromBase64String(user.password_hash),actual=Convert.FromBase64String(Hash(password,Convert.FromBase64String(user.salt)));
  // Folds the length difference and each byte's XOR into diff, so every byte is examined instead
  // of stopping at the first mismatch.
  int diff=expected.Length^actual.Length;
  for(int i=0;i<Math.Min(expected.Length,actual.Length);i++)diff|=expected[i]^actual[i];
  return diff==0?user:null;
 }
 /// <summary>
 /// Inserts or updates an account. Every call gets a fresh salt and hash and sets role, enabled and
 /// cloud_verified; an existing id and created_at are kept.
 /// </summary>
 public static PetUser CacheCloudUser(string email,string password,string role){
  email=(email??"").Trim().ToLowerInvariant();Validate(email,password);
  var user=Users.FirstOrDefault(x=>x.email.Equals(email,StringComparison.OrdinalIgnoreCase));
  var salt=new byte[16];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(salt);
  if(user==null){
   user=new PetUser{id=Users.Count==0?1:Users.Max(x=>x.id)+1,email=email,role=role,
    created_at=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")};Users.Add(user);
  }
  user.salt=Convert.ToBase64String(salt);user.password_hash=Hash(password,salt);
  user.role=role;user.enabled=true;user.cloud_verified=true;Save();return user;
 }
 /// <summary>
 /// Counts enabled accounts whose role is exactly "admin", with case sensitivity.
 /// </summary>
 public static int ActiveAdmins(){return Users.Count(x=>x.enabled&&x.role=="admin");}
}
}
