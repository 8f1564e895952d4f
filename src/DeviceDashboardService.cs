/*
 * Reads one USB-connected device by running command-line tools. The lister supplies the first
 * device identifier; the info tool is then asked for general details and, concurrently, for the
 * battery and disk-usage domains. RunAsync turns timeouts, failures and non-zero exits into null,
 * so each stage falls back to an offline result or to missing fields, and only caller cancellation
 * throws. Tool output is parsed into case-insensitive dictionaries, and the numbers are checked
 * before the result is built.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VallaNex;
public sealed class DeviceDashboardService
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(9);
    public async Task<DeviceDashboardInfo> ReadAsync(CancellationToken cancellationToken = default)
    {
        var settings=SettingsManager.Load();
        var exe=Path.Combine(settings.LibimobiledevicePath,"idevice_id.exe");
        var info=Path.Combine(settings.LibimobiledevicePath,"ideviceinfo.exe");
        if(!File.Exists(exe)||!File.Exists(info))return Offline("The device tools could not be found. Check Settings → Tools.");
        var ids=await RunAsync(exe,new[]{"-l"},cancellationToken);
        // Takes the first non-empty line and its first space-separated token, so a line such as
        // "abc123 (USB)" yields "abc123"; null output leaves udid null.
        var udid=ids?.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim().Split(' ',StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()).FirstOrDefault(x=>!string.IsNullOrWhiteSpace(x));
        if(string.IsNullOrWhiteSpace(udid))return Offline("No iPhone or iPad detected. Connect, unlock and trust this computer.");
        var details=await RunAsync(info,new[]{"-u",udid},cancellationToken);
        if(string.IsNullOrWhiteSpace(details))return Offline("A device was detected but its information is unavailable. Unlock and trust it.");
        var values=ParseOutput(details);
        // Prefers the domain query's answer and falls back to the general details, so a key found
        // only in the general output still counts.
        string? ValueOrDetail(Dictionary<string,string> extra,string key)=>FindValue(extra,key)??FindValue(values,key);
        // Both domain queries start before either is awaited; a failed query parses to an empty
        // dictionary and its fields stay null.
        var batteryTask=RunAsync(info,new[]{"-u",udid,"-q","com.apple.mobile.battery"},cancellationToken);
        var storageTask=RunAsync(info,new[]{"-u",udid,"-q","com.apple.disk_usage"},cancellationToken);
        var battery=ParseOutput(await batteryTask);
        var storage=ParseOutput(await storageTask);
        var batteryPercent=ParsePercent(ValueOrDetail(battery,"BatteryCurrentCapacity"));
        var charging=ParseBoolean(ValueOrDetail(battery,"BatteryIsCharging"))??ParseBoolean(ValueOrDetail(battery,"ExternalConnected"));
        var total=ParseBytes(ValueOrDetail(storage,"TotalDataCapacity"))??ParseBytes(ValueOrDetail(storage,"TotalDiskCapacity"));
        var free=ParseBytes(ValueOrDetail(storage,"TotalDataAvailable"))??ParseBytes(ValueOrDetail(storage,"AmountDataAvailable"));
        // Rejects impossible figures, so callers never get a zero total or more free than total:
        // total 64000000000 with free 70000000000 keeps only total.
        if(total is<=0)total=null;
        if(free is<0)free=null;
        if(total is not null&&free is not null&&free.Value>total.Value)free=null;
        return new(true,FindValue(values,"DeviceName")??"Connected iOS device",FindValue(values,"ProductType")??"Unknown",FindValue(values,"ProductVersion")??"Unknown",FindValue(values,"BuildVersion")??"Unknown",MaskIdentifier(udid),batteryPercent,charging,total,free,"Connected. Battery and storage details depend on device permissions and iOS support.");
    }
    private static DeviceDashboardInfo Offline(string reason)=>new(false,"No device connected","—","—","—","—",null,null,null,null,reason);
    /// <summary>
    /// Identifiers longer than eight characters show bullets plus their last six characters;
    /// shorter ones are hidden entirely.
    /// </summary>
    private static string MaskIdentifier(string udid)=>udid.Length>8?"•••• "+udid[^6..]:"••••";
    internal static string? FindValue(Dictionary<string,string>values,string key)=>values.TryGetValue(key,out var v)?v:null;
    internal static Dictionary<string,string>ParseOutput(string? output)
    {
        var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        if(string.IsNullOrWhiteSpace(output))return values;
        foreach(var line in output.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first colon only, so values containing colons keep them; keyless lines
            // are skipped and a repeated key keeps its last value.
            var i=line.IndexOf(':');
            if(i<=0)continue;
            var key=line[..i].Trim(); var value=line[(i+1)..].Trim();
            if(key.Length>0&&value.Length>0)values[key]=value;
        }
        return values;
    }
    /// <summary>
    /// Allows one trailing percent sign and accepts 0 to 100 inclusive: "85%" gives 85, while "101"
    /// or "abc" give null.
    /// </summary>
    private static int? ParsePercent(string? text)=>int.TryParse(text?.Trim().TrimEnd('%'),NumberStyles.Integer,CultureInfo.InvariantCulture,out var p)&&p is>=0 and <=100?p:null;
    private static bool? ParseBoolean(string? text)=>text?.Trim().ToLowerInvariant() switch{"true"or"yes"or"1"=>true,"false"or"no"or"0"=>false,_=>null};
    private static long? ParseBytes(string? text)=>long.TryParse(text?.Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out var value)&&value>=0?value:null;
    internal static async Task<string?> RunAsync(string executable,IEnumerable<string> args,CancellationToken cancellationToken)
    {
        var startInfo=new ProcessStartInfo(executable){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
        foreach(var arg in args)startInfo.ArgumentList.Add(arg);
        try
        {
            using var process=new Process{StartInfo=startInfo};
            process.Start();
            // Both streams are read before waiting for exit so neither pipe can fill and stall the
            // tool; standard error is drained but discarded.
            var stdout=process.StandardOutput.ReadToEndAsync();
            var stderr=process.StandardError.ReadToEndAsync();
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(CommandTimeout);
            // On timeout the process tree is killed and null is returned, but if the caller's own
            // token fired, the cancellation is rethrown instead.
            try{await process.WaitForExitAsync(timeout.Token);}
            catch(OperationCanceledException){try{process.Kill(entireProcessTree:true);}catch{}cancellationToken.ThrowIfCancellationRequested();return null;}
            var output=await stdout;await stderr;return process.ExitCode==0?output:null;
        }
        catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){throw;}
        catch{return null;}
    }
}
