using System.IO;
using System.Text.Json;
namespace SnapTray.Licensing;
/// <summary>
/// license.json in the data root. A record that cannot be read gives a fresh state whose trial is
/// blocked, so damaging the file never restarts a trial.
/// </summary>
internal sealed class LicenseStore(string root)
{
    private string FilePath=>Path.Combine(root,"license.json");
    public bool Unreadable{get;private set;}
    public LicenseState Load()
    {
        if(!File.Exists(FilePath))return new();
        try{return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(FilePath))??throw new JsonException();}
        catch(Exception e) when(e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException){Unreadable=true;return new(){TrialBlocked=true};}
    }
    /// <summary>
    /// Written to a temporary file, flushed to disk and moved over the record, so it is never left
    /// half written.
    /// </summary>
    public void Save(LicenseState state)
    {
        Directory.CreateDirectory(root);
        var temp=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,state);stream.Flush(true);}
            File.Move(temp,FilePath,true);Unreadable=false;
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
internal static class LicensePolicy
{
    /// <summary>
    /// Pro is usable with a receipt that verifies for this device and is not revoked, or during a
    /// trial that started, is not blocked, has not run its days, and whose clock was not set back
    /// before the last time seen.
    /// </summary>
    public static bool CanUse(LicenseState state,LicenseConfiguration config,DateTimeOffset now)=>
        (!state.Revoked&&config.Verify(state.Receipt,state.DeviceId) is not null)
        ||(state.TrialStarted is {} start&&!state.TrialBlocked&&now<start.AddDays(ProductContract.Current.Offer.TrialDays)&&now>=state.LastSeen);
}
