/*
 * Fills the dashboard window from one service read, started on load and by the Refresh button. A
 * flag and the disabled button keep reads from overlapping. Each read gets a fresh cancellation
 * source, which closing the window cancels, and a cancelled read changes nothing further on
 * screen.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
namespace VallaNex;

public partial class DeviceDashboardWindow:Window
{
    private readonly DeviceDashboardService service=new();
    private CancellationTokenSource? scanCancellation;
    private bool scanning;
    public DeviceDashboardWindow(){InitializeComponent();}
    private async void DeviceDashboardWindow_Loaded(object sender,RoutedEventArgs e)=>await RefreshAsync();
    private async void RefreshButton_Click(object sender,RoutedEventArgs e)=>await RefreshAsync();
    private void DeviceDashboardWindow_Closed(object? sender,EventArgs e)=>scanCancellation?.Cancel();
    private async Task RefreshAsync()
    {
        // Returning early on an active scan stops the load event and a click from running two
        // reads at once.
        if(scanning)return; scanning=true;RefreshButton.IsEnabled=false;
        ConnectionText.Text="Checking…";
        StatusText.Text="Reading information from the connected device…";
        // The previous source is disposed before it is replaced; Closed only cancels the current
        // one.
        scanCancellation?.Dispose();
        scanCancellation=new CancellationTokenSource();
        try
        {
            var info=await service.ReadAsync(scanCancellation.Token);
            DeviceNameText.Text=info.DeviceName;
            DeviceModelText.Text=info.Connected?"Hardware identifier  •  "+info.ProductType:"Connect an iPhone or iPad";
            ConnectionText.Text=info.Connected?"●  Connected":"○  Offline";
            ConnectionText.Foreground=info.Connected?new SolidColorBrush(Color.FromRgb(121,244,176)):Brushes.LightGray;
            IosVersionText.Text=info.Connected?"iOS "+info.IosVersion:"—";
            BuildText.Text="Build  "+info.BuildVersion;
            IdentifierText.Text=info.MaskedUdid;
            BatteryText.Text=info.BatteryPercent is int battery?$"{battery}%":"Unavailable";
            BatteryBar.Value=info.BatteryPercent??0;
            // A missing percentage shows an empty, faded bar rather than a plain zero reading.
            BatteryBar.Opacity=info.BatteryPercent is null?.28:1;
            ChargingText.Text=info.IsCharging is true?"Charging or externally powered":info.IsCharging is false?"Not charging":"Charging status not reported";
            // Reset first so a storage figure from a previous read never lingers when this read
            // lacks one.
            StorageBar.Value=0; StorageBar.Opacity=.28;
            if(info.StorageTotalBytes is long total&&total>0)
            {
                StorageText.Text=FormatSize(total)+" total";
                if(info.StorageFreeBytes is long free&&free>=0&&free<=total)
                {
                    // The bar shows the free share: 32 GiB free of 128 GiB gives 25%, with 96 GiB
                    // used.
                    var used=total-free; var freePercent=Math.Clamp(free*100.0/total,0,100);
                    StorageBar.Value=freePercent; StorageBar.Opacity=1;
                    StorageDetailText.Text=$"{FormatSize(free)} free ({freePercent:0.#}%)  •  {FormatSize(used)} used";
                }
                else StorageDetailText.Text="Available capacity not reported";
            }
            else { StorageText.Text="Unavailable"; StorageDetailText.Text=info.StorageFreeBytes is long reportedFree?FormatSize(reportedFree)+" reported free (total unavailable)":"Storage capacity not reported"; }
            StatusText.Text=info.StatusMessage;
        }
        catch(OperationCanceledException){}
        catch(Exception exception)
        {
            ConnectionText.Text="Unavailable";
            StatusText.Text="Could not read device details: "+exception.Message;
        }
        finally{scanning=false;RefreshButton.IsEnabled=true;}
    }
    /// <summary>
    /// Uses binary units and switches to GB at 1 GiB: 64000000000 bytes shows as 59.6 GB.
    /// </summary>
    private static string FormatSize(long bytes)=>bytes<1024L*1024*1024?(bytes/1024d/1024d).ToString("0.#")+" MB":(bytes/1024d/1024d/1024d).ToString("0.#")+" GB";
}
