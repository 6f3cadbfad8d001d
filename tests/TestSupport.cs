using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PelraLor;
using PelraLor.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The pet window as the program runs it, on its own UI thread with a message loop; tests call into
/// that thread with Do.
/// </summary>
internal static class Ui {
    public static readonly PetUser User = UserStore.CacheCloudUser("pet@example.com", "pet-password-1", "admin");
    public static readonly PetForm Pet = Start(User);

    private static PetForm Start(PetUser user) {
        PetForm pet = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() => { pet = new PetForm(user); pet.Shown += (s, e) => shown.Set(); Application.Run(pet); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
        return pet;
    }

    public static void Do(Action action) { Pet.Invoke(action); }
    public static T Do<T>(Func<T> action) { return (T)Pet.Invoke(action); }

    public static bool WaitFor(Func<bool> condition) {
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        return condition();
    }

    /// <summary>
    /// A value of PetPreferences.CloudData as the cloud receives it.
    /// </summary>
    public static object CloudValue(string key) {
        var json = new JavaScriptSerializer();
        return json.Deserialize<Dictionary<string, object>>(json.Serialize(PetPreferences.CloudData()))[key];
    }

    /// <summary>
    /// A request to LiveMonitor's loopback service, as the browser extension sends it.
    /// </summary>
    public static int Send(string method, string path, string body = null, string origin = null) {
        string reply;
        return Send(method, path, body, origin, out reply);
    }

    public static int Send(string method, string path, string body, string origin, out string reply) {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:18773" + path);
        request.Method = method;
        if (origin != null) request.Headers["Origin"] = origin;
        if (body != null) {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        try {
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) { reply = reader.ReadToEnd(); return (int)response.StatusCode; }
        } catch (WebException error) when (error.Response is HttpWebResponse response) { reply = ""; return (int)response.StatusCode; }
    }
}

/// <summary>
/// Starts and stops the cloud stand-in at the address the program's settings name, with a store of
/// its own.
/// </summary>
internal static class Cloud {
    private static readonly string StorePath = Path.Combine(Path.GetTempPath(), "pelralor-cloud-" + Guid.NewGuid().ToString("N") + ".json");
    private static bool Running;

    public static void Start() {
        if (!Running) CloudStandIn.Start(ConfigurationManager.AppSettings["CloudBaseUrl"], Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-accounts.json"), StorePath);
        Running = true;
    }

    public static void Stop() {
        if (Running) CloudStandIn.Stop();
        Running = false;
    }

    public static Dictionary<string, object> Stored(string email) {
        return (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StorePath))[email];
    }
}
