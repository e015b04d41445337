/*
 * Probes one address for a device and merges what it finds, or a saved snapshot, into the Miners
 * collection behind the window's table, keeping the Found count in step. Network and storage calls
 * run off the UI thread, while every read or change of Miners goes through the Dispatcher.
 * ProbeAsync compares its current value with the shared generation field so that a pass started
 * before generation changed leaves the table alone.
 */
#pragma warning disable CS1591
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BraroRia.Miners;
using BraroRia.Core;
using BraroRia.AppServices;
using BraroRia.Networking;
namespace BraroRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Looks for a device at ip and identifies it; results are dropped once generation moves
        /// on from current. A presence-only row is added only when all devices are watched.
        /// </summary>
        async Task ProbeAsync(string ip,int current,CancellationToken ct,bool allDevices)
        {
                try
                {
                    // A null row means the address is not in the table yet, so a lighter presence
                    // check with a timeout argument of 650 runs first.
                    Miner? row=await Dispatcher.InvokeAsync(()=>Miners.FirstOrDefault(m=>m.Ip==ip));
                    if(row==null)
                    {
                        var presence=await deviceDiscovery.DiscoverAsync(ip,650,false,ct).ConfigureAwait(false);
                        if(presence==null)return;
                        await Dispatcher.InvokeAsync(()=>
                        {
                            if(current!=generation||ct.IsCancellationRequested)return;
                            // The row is looked up again because another probe or save may have
                            // added this address while the presence check ran.
                            row=Miners.FirstOrDefault(m=>m.Ip==ip);
                            if(row==null&&allDevices){row=presence;Miners.Add(row);Found.Text=Miners.Count.ToString("N0");}
                        });
                    }
                    // Deep recovery raises the timeout argument from 1600 to 2500, and this runs
                    // even when no presence row was added, so an identified miner can still be
                    // added when allDevices is false.
                    var result=await adapter.DiscoverAsync(ip,settings.DeepRecovery?2500:1600,true,ct).ConfigureAwait(false);
                    if(result==null)
                    {
                        // A row identified as a miner meanwhile keeps its identity, and a pass
                        // from an older generation changes nothing.
                        if(row!=null)
                            await Dispatcher.InvokeAsync(()=>{if(current!=generation||ct.IsCancellationRequested||row.IsAsic)return;row.Status="IP reachable — miner not identified";row.Model="Unidentified network device";row.IdentityUpdated();});
                        return;
                    }
                    await Dispatcher.InvokeAsync(()=>
                    {
                        if(current!=generation||ct.IsCancellationRequested)return;
                        row=Miners.FirstOrDefault(m=>m.Ip==ip);
                        // A new address gets the identified result itself as its row, and
                        // returning here skips IdentifyAs.
                        if(row==null){row=result;Miners.Add(row);Found.Text=Miners.Count.ToString("N0");return;}
                        // A row already marked as an ASIC keeps its identity; any other row takes
                        // on the identified details.
                        if(!row.IsAsic)row.IdentifyAs(result);
                    });
                    // If the dispatcher callback returned early, row keeps its earlier value, so a
                    // row that is still null skips enrichment.
                    if(row!=null&&row.IsAsic)
                    {
                        // A failed enrichment keeps the row and only changes its status; when
                        // cancellation is requested the exception leaves the method, since the
                        // outer filter also excludes it.
                        try{await adapter.EnrichAsync(row,ct).ConfigureAwait(false);}
                        catch(Exception) when(!ct.IsCancellationRequested){row.Status="Identified — some details unavailable";}
                    }
                }
                catch (Exception) when (!ct.IsCancellationRequested) { }
        }

        /// <summary>
        /// Saves a scanned or read miner and puts it in the table. A null allDevices follows the
        /// running scan's choice.
        /// </summary>
        async Task SaveAsync(Miner snapshot,bool? allDevices)
        {
                {
                    // A failed save only reports in the recovery summary; the table is still
                    // updated below.
                    try { poolRecovery.SaveScan(snapshot); }
                    catch (Exception) { await Dispatcher.InvokeAsync(()=>RecoverySummary.Text="Some miner data could not be saved. Check device storage and scan again."); }
                    await Dispatcher.InvokeAsync(()=>
                    {
                        var row=Miners.FirstOrDefault(m=>m.Ip==snapshot.Ip);
                        // A null allDevices falls back to watchAllDevices, and an ASIC snapshot is
                        // added either way.
                        if(row==null){if((allDevices??watchAllDevices)||snapshot.IsAsic)Miners.Add(snapshot);}
                        else if(row!=snapshot)
                        {
                            // Otherwise readings and identity fields are copied onto the existing
                            // object, so the table keeps that instance.
                            if(snapshot.IsAsic&&!row.IsAsic)row.IdentifyAs(snapshot);
                            else
                            {
                                row.UpdateReading(snapshot);
                                row.Name=snapshot.Name; row.Serial=snapshot.Serial; row.Mac=snapshot.Mac;
                                row.Firmware=snapshot.Firmware; row.IdentityStatus=snapshot.IdentityStatus; row.IdentityUpdated();
                            }
                        }
                        // The count is refreshed even when nothing was added.
                        Found.Text=Miners.Count.ToString("N0");
                    });
                }
        }
    }
}
#pragma warning restore CS1591
