/*
 * Builds one pool-configuration transport per selected miner, chosen by device type, and wraps
 * them in a router-backed service exposed as Service. Each API client pulls credentials from the
 * session by vendor name and IP only when a call needs them. The vendor API clients, the NerdQaxe
 * client and the Avalon client are held in fields so Dispose can release them.
 */
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Miners.Avalon;
using BraroRia.Miners.Goldshell;
using BraroRia.Miners.IceRiver;
using BraroRia.Miners.IPollo;
using BraroRia.Miners.WhatsMiner;
using BraroRia.Miners.IBeLink;
using BraroRia.Miners.NerdQaxe;

namespace BraroRia.Mobile.Core;
public sealed class MobilePoolRoutes : IDisposable {
    private readonly GoldshellApi gold;
    private readonly IceRiverApi ice;
    private readonly BraroRia.Miners.WhatsMiner.WhatsMinerApi whats;
    private readonly IPolloApi ipollo;
    private readonly IBeLinkApi ibelink;
    private readonly NerdQaxeConfigurationClient nerd=new();
    private readonly Avalon15ConfigurationClient avalon;
    public PoolConfigurationService Service { get; }
    /// <summary>
    /// The whole selection is rejected if any miner is not an ASIC, has an unlisted device type, or
    /// is an Avalon whose model the 15XP client does not support.
    /// </summary>
    public MobilePoolRoutes(MobileSession session,IReadOnlyList<Miner> selected,bool restartNerd=false) { if(selected.Any(m=>(!m.IsAsic||m.DeviceType is not ("Antminer" or "IceRiver" or "Goldshell" or "WhatsMiner" or "iPollo" or "Avalon" or "iBeLink" or "NerdQaxe"))||(m.DeviceType=="Avalon"&&!Avalon15ConfigurationClient.SupportsModel(m.Model)))) throw new ArgumentException("Use the manufacturer interface for Avalon Nano. Select supported miners. Avalon editing supports 15XP controllers with supported firmware; Nano editing remains deferred.");
        gold=new(){Credentials=ip=>session.LoginFor("Goldshell",ip)};
        ice=new(){Credentials=ip=>session.LoginFor("IceRiver",ip)};
        whats=new(){Credentials=ip=>session.LoginFor("WhatsMiner",ip)};
        ipollo=new(){Credentials=ip=>session.LoginFor("iPollo",ip)};
        ibelink=new(){Credentials=ip=>session.LoginFor("iBeLink",ip)};
        // Set before any transport is built, so saves through this instance follow the caller's
        // restart choice.
        nerd.RestartAfterSave=restartNerd;
        avalon=new(ip=>session.LoginFor("Avalon",ip));
        var ant=new AntminerConfigurationClient(ip=>session.LoginFor("Antminer",ip));
        var g=new GoldshellConfigurationClient(gold); var i=new IceRiverConfigurationClient(ice); var w=new BraroRia.Miners.WhatsMiner.WhatsMinerConfigurationClient(whats); var p=new IPolloConfigurationClient(ipollo); var b=new IBeLinkConfigurationClient(ibelink);
        // Keyed by IP, so two selected miners with the same IP make ToDictionary throw; Antminer
        // is the default branch because the type check above leaves no other type.
        var transports=selected.ToDictionary(m=>m.Ip,m=>((IPoolConfigurationTransport)(m.DeviceType switch{"Avalon"=>avalon,"NerdQaxe"=>nerd,"Goldshell"=>g,"IceRiver"=>i,"WhatsMiner"=>w,"iPollo"=>p,"iBeLink"=>b,_=>ant}))); Service=new(new PoolConfigurationRouter(transports)); }
    public void Dispose() { gold.Dispose(); ice.Dispose(); whats.Dispose(); ipollo.Dispose(); ibelink.Dispose(); nerd.Dispose(); avalon.Dispose(); }
}
