/*
 * Account record that UserStore saves as JSON, holding a Base64 salt and a PBKDF2 hash instead of
 * the password.
 */
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PelraLor {
internal sealed class PetUser {
 public int id{get;set;}
 public string email{get;set;}
 public string salt{get;set;}
 public string password_hash{get;set;}
 public string role{get;set;}
 public bool enabled{get;set;}
 public bool cloud_verified{get;set;}
 public string created_at{get;set;}
}
}
