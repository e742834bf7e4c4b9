/*
 * Keeps one device's licence and trial state, saving each change through a store and calling a
 * remote licence service to activate, refresh and deactivate. Edits are made on a JSON deep copy,
 * which replaces the live state only after the store has saved it. The three network operations
 * run one at a time behind a single semaphore.
 */
using System.Net.Http; using System.Net.Http.Json; using System.Text.Json;
namespace SnapTray.Licensing;
/// <summary>
/// The short error code travels as the message, and Code returns it.
/// </summary>
internal sealed class LicenseException:Exception{public LicenseException(string code):base(code){}public string Code=>Message;}
internal sealed class LicenseManager
{
    private readonly LicenseStore store; private readonly Func<DateTimeOffset> clock; private readonly Func<string,object,Task<JsonElement>> transport; private LicenseState state;
    private readonly SemaphoreSlim operations=new(1);
    public LicenseConfiguration Configuration{get;}
    public LicenseGrant? Grant=>Configuration.Verify(state.Receipt,state.DeviceId); public bool Revoked=>state.Revoked; public bool TrialStarted=>state.TrialStarted is not null||state.TrialBlocked;
    public DateTimeOffset? TrialEnds=>state.TrialStarted?.AddDays(ProductContract.Current.Offer.TrialDays);
    public bool CanUsePro=>LicensePolicy.CanUse(state,Configuration,clock());
    public bool StorageUnreadable=>store.Unreadable;
    internal string DeviceId=>state.DeviceId;
    public LicenseManager(string root):this(root,LicenseConfiguration.Load(),()=>DateTimeOffset.UtcNow,null){}
    internal LicenseManager(string root,LicenseConfiguration config,Func<DateTimeOffset> clock,Func<string,object,Task<JsonElement>>? transport)
    {this.clock=clock;Configuration=config;store=new LicenseStore(root);state=store.Load();this.transport=transport??Request;if(state.TrialStarted is not null&&clock()>state.LastSeen){var copy=Copy();copy.LastSeen=clock();try{Commit(copy);}catch{state.TrialBlocked=true;}}}
    /// <summary>
    /// The serialize and deserialize round trip gives an independent copy, so edits never reach the
    /// live state before Commit.
    /// </summary>
    private LicenseState Copy()=>JsonSerializer.Deserialize<LicenseState>(JsonSerializer.Serialize(state))!;
    /// <summary>
    /// The state is saved first and swapped second, so if Save throws, the current state is left as
    /// it was.
    /// </summary>
    private void Commit(LicenseState next){store.Save(next);state=next;}
    public bool StartTrial()
    {if(TrialStarted||state.Revoked)return false;var copy=Copy();copy.TrialStarted=clock();copy.LastSeen=clock();Commit(copy);return true;}
    public bool CheckAccess()
    {var valid=CanUsePro;if(state.TrialStarted!=null&&clock()>state.LastSeen.AddMinutes(5)){var copy=Copy();copy.LastSeen=clock();try{Commit(copy);}catch{return Grant!=null&&!Revoked;}}return valid;}
    public async Task ActivateAsync(string key)
    {
        await operations.WaitAsync();
        try
        {
        if(!Configuration.Ready)throw new LicenseException("not_configured");
        // After trimming, a key must be 8 to 256 characters long and contain no control
        // characters.
        key=key.Trim();if(key.Length<8||key.Length>256||key.Any(char.IsControl))throw new LicenseException("invalid_key");
        // The unchanged state is saved here so that a store that cannot be written fails before
        // the service is contacted.
        Commit(Copy());
        var receipt=JsonSerializer.Deserialize<SignedLicense>(await transport("activate",new{key,deviceId=state.DeviceId}),LicenseConfiguration.Json)!;
        if(Configuration.Verify(receipt,state.DeviceId)==null)throw new LicenseException("invalid_response");
        var copy=Copy();copy.Key=key;copy.Receipt=receipt;copy.Revoked=false;copy.LastChecked=clock();Commit(copy);
        }finally{operations.Release();}
    }
    public async Task RefreshAsync(bool force=false)
    {
        await operations.WaitAsync();
        try
        {
        // Refresh returns quietly when there is no receipt or key, or when it is not forced and
        // the last check was under 24 hours ago. For example, a check 10 hours ago sends nothing.
        if(!Configuration.Ready||state.Receipt==null||state.Key.Length==0||(!force&&state.LastChecked is {} last&&clock()-last<TimeSpan.FromHours(24)))return;
        // A license_inactive code marks the licence revoked and records the check time. Any other
        // failure, including a receipt that fails verification, changes nothing. Errors reach the
        // caller only when the refresh is forced.
        try
        {
            var receipt=JsonSerializer.Deserialize<SignedLicense>(await transport("validate",new{key=state.Key,deviceId=state.DeviceId}),LicenseConfiguration.Json)!;
            if(Configuration.Verify(receipt,state.DeviceId)==null)throw new LicenseException("invalid_response");
            var copy=Copy();copy.Receipt=receipt;copy.LastChecked=clock();copy.Revoked=false;Commit(copy);
        }
        catch(LicenseException failure) when(failure.Code=="license_inactive")
        {var copy=Copy();copy.Revoked=true;copy.LastChecked=clock();Commit(copy);if(force)throw;}
        catch{if(force)throw;}
        }finally{operations.Release();}
    }
    public async Task DeactivateAsync()
    {
        await operations.WaitAsync();
        try
        {
        if(!Configuration.Ready||state.Receipt==null)throw new LicenseException("not_configured");
        var body=await transport("deactivate",new{key=state.Key,deviceId=state.DeviceId});
        // Only a body whose deactivated field is true counts. The key and receipt are then
        // cleared, but the device id is kept.
        if(!body.TryGetProperty("deactivated",out var ok)||ok.ValueKind!=JsonValueKind.True)throw new LicenseException("invalid_response");
        var copy=Copy();copy.Key="";copy.Receipt=null;copy.LastChecked=null;copy.Revoked=false;Commit(copy);
        }finally{operations.Release();}
    }
    private async Task<JsonElement> Request(string action,object body)
    {
        // Redirects are refused, the timeout is 25 seconds, and each request creates a new client.
        using var handler=new HttpClientHandler{AllowAutoRedirect=false};
        using var http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(25)};
        using var response=await http.PostAsJsonAsync(Configuration.ServiceUrl.TrimEnd('/')+"/v1/"+action,body);
        // A body longer than 16384 characters is rejected before it is parsed.
        var text=await response.Content.ReadAsStringAsync();if(text.Length>16384)throw new LicenseException("invalid_response");
        var data=JsonDocument.Parse(text).RootElement.Clone();
        // A failed status throws the body's error code, or temporarily_unavailable if there is
        // none. license_inactive is accepted only with a 403 status.
        if(!response.IsSuccessStatusCode){var code=data.TryGetProperty("error",out var error)?error.GetString()??"temporarily_unavailable":"temporarily_unavailable";if(code=="license_inactive"&&response.StatusCode!=System.Net.HttpStatusCode.Forbidden)code="temporarily_unavailable";throw new LicenseException(code);}
        return data;
    }
}
