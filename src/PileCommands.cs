/*
 * Adds two console commands for Pile Storage. vpp_status lists loaded managed piles with their
 * stored count, read from the network object, against capacity. ConvertManagedPilesBackToVanilla
 * scans every managed pile object in the world, loaded or not, and by default only prints what
 * would be dropped and reserved. Given confirm, it takes each pile's native build cost from the
 * player, drops the pile's contents at it and strips the pile's storage keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus;

internal static class PileCommands
{
    internal static void Register()
    {
        new Terminal.ConsoleCommand("ConvertManagedPilesBackToVanilla","Preview offline rollback of ALL managed piles. Append confirm to reserve native recipe resources, drop contents, and restore piles.",args=>Convert(args));
        new Terminal.ConsoleCommand("vpp_status","Report loaded Pile Storage objects and resources.",args=>Status(args.Context));
    }
    static void Status(Terminal terminal)
    {
        int managed=0;
        foreach(var pile in UnityEngine.Object.FindObjectsByType<PileStorage>(FindObjectsSortMode.None))
        {
            if(!pile.Managed)continue;
            managed++;
            string count;
            // A count that fails to read or validate is shown as an error string instead of
            // stopping the listing.
            try{count=PileData.Validate(PileData.ReadInventory(pile.View.GetZDO()),pile.Capacity,pile.Resource).ToString();}
            catch(Exception error){count="PRESERVED ERROR: "+error.Message;}
            terminal.AddString(pile.Definition.Prefab+" "+pile.Id+": "+pile.Resource+"="+count+"/"+pile.Capacity+", ready="+pile.Ready+", owner="+pile.View.IsOwner());
        }
        terminal.AddString("Loaded managed piles: "+managed+". Old unmarked piles remain vanilla.");
    }
    static void Convert(Terminal.ConsoleEventArgs args)
    {
        // Runs only on a host with no connected peers and a local player, since it draws from that
        // player's inventory and rewrites world objects.
        if(ZNet.instance==null||!ZNet.instance.IsServer()||ZNet.instance.GetPeers().Count!=0||Player.m_localPlayer==null||ZDOMan.instance==null||ObjectDB.instance==null){args.Context.AddString("Rollback is available only to the local host with no connected peers. Load a local copy for uninstall migration.");return;}
        try{
            // Reads ZDOMan's private object table so piles in unloaded zones are included.
            var objects=Traverse.Create(ZDOMan.instance).Field<Dictionary<ZDOID,ZDO>>("m_objectsByID").Value;
            if(objects==null)throw new InvalidOperationException("Cannot inspect the complete world; no changes made.");
            var plan=new List<Plan>();
            var amounts=new Dictionary<string,int>(StringComparer.Ordinal);
            var contents=new Dictionary<string,int>(StringComparer.Ordinal);
            // The plan is built and every cost checked before any change. A pile whose native
            // prefab yields no positive build cost aborts the command, and checked sums abort on
            // overflow. Two wood piles costing 10 each reserve 20 wood.
            foreach(var zdo in objects.Values.Where(PileData.IsManaged).ToArray())
            {
                var definition=PileData.Definition(zdo);
                int cost=PileData.BuildCost(ZNetScene.instance.GetPrefab(definition.Prefab)?.GetComponent<Piece>());
                if(cost<=0)throw new InvalidOperationException("Cannot determine refundable recipe: "+definition.Prefab);
                var items=PileData.ReadInventory(zdo);
                plan.Add(new Plan{Zdo=zdo,Definition=definition,Cost=cost,Contents=items});
                amounts.TryGetValue(definition.ItemPrefab,out int existing);
                amounts[definition.ItemPrefab]=checked(existing+cost);
                contents.TryGetValue(definition.ItemPrefab,out int storedExisting);
                contents[definition.ItemPrefab]=checked(storedExisting+PileTransfers.Count(items,definition.ItemPrefab));
            }
            args.Context.AddString("Managed piles in entire world (including unloaded zones): "+plan.Count);
            foreach(var amount in amounts.OrderBy(p=>p.Key))args.Context.AddString(amount.Key+": drop "+contents[amount.Key]+", reserve "+amount.Value+" from player inventory to restore refundable vanilla piles.");
            // Args[0] is the command name, so exactly one extra argument equal to confirm, in any
            // case, is needed to act.
            if(args.Args.Length!=2||!args.Args[1].Equals("confirm",StringComparison.OrdinalIgnoreCase)){args.Context.AddString("No changes made. Close containers, then run ConvertManagedPilesBackToVanilla confirm.");return;}
            foreach(var pile in UnityEngine.Object.FindObjectsByType<PileStorage>(FindObjectsSortMode.None))if(pile.Managed&&pile.Container!=null&&pile.Container.IsInUse())throw new InvalidOperationException("Close every pile inventory before conversion.");
            var inventory=Player.m_localPlayer.GetInventory();
            // All per-resource totals are checked against the player's inventory before the first
            // pile changes.
            foreach(var needed in amounts)if(PileTransfers.Count(inventory,needed.Key)<needed.Value)throw new InvalidOperationException("Need "+needed.Value+" "+needed.Key+". No changes made.");
            int converted=0;
            foreach(var pile in plan)
            {
                // If a step throws before the drop callback ran, the reserved cost is refunded;
                // the error is rethrown, leaving earlier piles converted and later ones untouched.
                SpendReserve(inventory,pile.Definition.ItemPrefab,pile.Cost);
                bool dropped=false;
                // The host takes ownership and drops the contents; the callback marks the drop and
                // writes pile.Contents back to the items key. Then any live container is detached
                // and the storage keys are removed.
                try{pile.Zdo.SetOwner(ZDOMan.GetSessionID());PileTransfers.DropContents(pile.Contents,pile.Zdo.GetPosition(),()=>{dropped=true;pile.Zdo.Set(PileData.ItemsKey,PileData.Serialize(pile.Contents));});
                    var live=ZNetScene.instance.FindInstance(pile.Zdo.m_uid);if(live!=null)live.GetComponent<PileStorage>()?.DetachContainer();
                    pile.Zdo.RemoveByteArray(PileData.ItemsKey);pile.Zdo.RemoveInt(PileData.CapacityKey);pile.Zdo.RemoveBool("addedDefaultItems".GetStableHashCode());pile.Zdo.RemoveInt("inUse".GetStableHashCode());pile.Zdo.RemoveInt(PileData.VersionKey);converted++;Plugin.Trace("Rollback "+pile.Definition.Prefab+" "+pile.Zdo.m_uid+": contents dropped; reserved "+pile.Cost+" "+pile.Definition.ItemPrefab);}
                catch{if(!dropped)RefundReserve(inventory,pile.Definition.ItemPrefab,pile.Cost);throw;}
            }
            args.Context.AddString("Converted "+converted+" piles. Contents are at each pile. Save and exit before removing the mod.");
        }
        catch(Exception error){Plugin.Error("Rollback stopped; inspect log before retrying",error);args.Context.AddString("Rollback stopped: "+error.Message);}
    }
    /// <summary>
    /// Removes amount across matching stacks in inventory order: 20 from stacks of 15 and 8 takes
    /// 15, then 5. A failed removal or running out throws.
    /// </summary>
    static void SpendReserve(Inventory inventory,string resource,int amount)
    {
        foreach(var item in inventory.GetAllItems().ToArray())
        {
            if(PileData.ItemName(item)!=resource)continue;
            int remove=Math.Min(amount,item.m_stack);
            if(!inventory.RemoveItem(item,remove))throw new InvalidOperationException("Cannot reserve "+resource);
            amount-=remove;
            if(amount==0)return;
        }
        throw new InvalidOperationException("Player resource changed during rollback: "+resource);
    }
    /// <summary>
    /// Returns amount in chunks sized by StockChunk against the resource's max stack. Whatever the
    /// inventory does not take, measured by counts before and after, is dropped above the player.
    /// </summary>
    static void RefundReserve(Inventory inventory,string resource,int amount)
    {
        var template=PileData.NativeTemplate(resource).Clone();template.m_dropPrefab=ObjectDB.instance.GetItemPrefab(resource);
        while(amount>0)
        {
            int chunk=PileRules.StockChunk(amount,template.m_shared.m_maxStackSize);int before=PileTransfers.Count(inventory,resource);
            inventory.AddItem(PileData.VanillaCopy(template,chunk));
            int added=Math.Max(0,Math.Min(chunk,PileTransfers.Count(inventory,resource)-before));
            if(added<chunk)ItemDrop.DropItem(PileData.VanillaCopy(template,chunk-added),0,Player.m_localPlayer.transform.position+Vector3.up,Quaternion.identity);
            amount-=chunk;
        }
    }
    sealed class Plan{public ZDO Zdo;public PileDefinition Definition;public Inventory Contents;public int Cost;}
}
