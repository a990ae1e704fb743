/*
 * Turns one item held in a one-cell side inventory back into the materials of its recipe, and
 * rate-limits a periodic restock action. BuildPreview finds the item's single usable recipe. It
 * sums each ingredient over every quality level up to the item's and scales that by stack size and
 * recovery fraction. CanFitRefunds then simulates placing the result in the player inventory.
 * RecycleCurrent adds the refunds first and removes the source last, restoring the player
 * inventory to recorded stack counts if either step fails. The static recycle inventory is shared
 * state set through CreateInventory and SetInventory and dropped by Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Hearthkeeper{
internal static class RecyclingServices{
private static Inventory _recycleInventory;
internal static void CreateInventory()
{
// A second call keeps the existing inventory and its contents.
if(_recycleInventory!=null)return;
// The 1 by 1 grid holds a single stack, which is why later code reads only the first item.
_recycleInventory=new Inventory("Hearthkeeper Recycle",null,1,1);
}
internal static Inventory RecycleInventory{get{return _recycleInventory;}}
internal static bool HasItems{get{return _recycleInventory!=null&&_recycleInventory.NrOfItems()>0;}}
internal static RecyclePreview BuildPreview(float recoveryPercent=1f)
{
// These defaults are what every early return hands back: not recyclable and a minimum stack of 1.
RecyclePreview preview=new RecyclePreview{CanRecycle=false,Status="Place an item in the Recycle slot.",MinimumStack=1};
if(_recycleInventory==null||_recycleInventory.NrOfItems()==0)return preview;
List<ItemDrop.ItemData> items=new List<ItemDrop.ItemData>(_recycleInventory.GetAllItems());
if(items.Count==0||items[0]==null)return preview;
ItemDrop.ItemData item=items[0];
if(ObjectDB.instance==null){preview.Status="Recipe data is not available.";return preview;}
string itemName=item.m_shared.m_name;
var matches=new List<Recipe>();
var active=new List<Recipe>();
foreach(Recipe recipe in ObjectDB.instance.m_recipes)
{
// Recipes are matched on the shared name string, so different prefabs sharing a name all count as
// matches.
if(recipe==null||recipe.m_item==null||recipe.m_item.m_itemData.m_shared.m_name!=itemName)continue;
matches.Add(recipe);
if(recipe.m_enabled)active.Add(recipe);
}
if(matches.Count==0){preview.Status="Item not recognized.";return preview;}
// Exactly one enabled recipe is used. Several enabled ones are refused. With none enabled, a lone
// disabled match is used, and several disabled ones are refused.
Recipe result=null;
if(active.Count==1)result=active[0];
else if(active.Count>1){preview.Status="Multiple recipes found. Cannot safely recycle.";return preview;}
else if(matches.Count==1)result=matches[0];
else {preview.Status="Multiple recipes found. Cannot safely recycle.";return preview;}
if(result.m_requireOnlyOneIngredient||result.m_noCraftOnlyUpgrade){preview.Status="This item uses a special crafting method.";return preview;}
int crafted=result.m_amount;
if(crafted<=0){preview.Status="Item not recognized.";return preview;}
recoveryPercent=Mathf.Clamp01(recoveryPercent);
if(recoveryPercent<=0f){preview.Status="Material recovery is set to 0%.";return preview;}
// This flag only changes the final status text, because the refund loop skips upgrade-only
// resources entirely.
bool hasSpecialUpgradeResource=false;
foreach(Piece.Requirement requirement in result.m_resources)
{
if(requirement!=null && requirement.m_upgraderResource)
{
hasSpecialUpgradeResource=true;
break;
}
}
var refunds=new Dictionary<string,int>();
var sampleItems=new Dictionary<string,ItemDrop>();
var names=new List<string>();
int minimumUnitsForWholeCraft=int.MaxValue;
foreach(Piece.Requirement requirement in result.m_resources)
{
if(requirement==null||requirement.m_resItem==null||requirement.m_upgraderResource)continue;
int amountAtQuality=0;
// Amounts for quality 1 through the item's quality are added, so an upgraded item also returns its
// upgrade costs. A quality of 0 counts as 1.
for(int quality=1;quality<=Mathf.Max(1,item.m_quality);quality++)amountAtQuality+=requirement.GetAmount(quality);
if(amountAtQuality<=0)continue;
// Example: 6 per craft, 2 crafted, stack 3, recovery 0.5 gives floor(6*3*0.5/2) = floor(4.5) = 4.
int units=(int)Math.Floor((double)amountAtQuality*item.m_stack*recoveryPercent/(double)crafted);
double recoverableFromFullCraft=(double)amountAtQuality*recoveryPercent;
if(recoverableFromFullCraft>0)
{
// This is the smallest stack that yields one unit of this material. For 3 per craft, 10 crafted
// and recovery 1, that is ceil(10/3) = 4, and a stack of 4 gives floor(12/10) = 1.
int requiredStack=(int)Math.Ceiling((double)crafted/recoverableFromFullCraft);
// Keeping the minimum over all materials gives the stack size at which the first material starts
// to come back.
if(requiredStack<minimumUnitsForWholeCraft)minimumUnitsForWholeCraft=requiredStack;
}
if(units<=0)continue;
string materialName=requirement.m_resItem.m_itemData.m_shared.m_name;
// A material listed twice is merged, while names keeps first-seen order for the preview list.
if(!refunds.ContainsKey(materialName)){refunds.Add(materialName,units);sampleItems.Add(materialName,requirement.m_resItem);names.Add(materialName);}
else refunds[materialName]+=units;
}
if(names.Count==0)
{
if(minimumUnitsForWholeCraft!=int.MaxValue)
{
preview.MinimumStack=minimumUnitsForWholeCraft;
preview.Status="Recycle at least "+minimumUnitsForWholeCraft+" to recover materials.";
}
else preview.Status="No recoverable materials found.";
return preview;
}
if(names.Count>9)
{preview.Status="Too many materials to preview.";return preview;}
foreach(string name in names)preview.Materials.Add(new RecycleMaterial(sampleItems[name],refunds[name]));
Player localPlayer=Player.m_localPlayer;
// A missing local player also blocks recycling here.
if(localPlayer==null||!CanFitRefunds(localPlayer.GetInventory(),preview))
{preview.Status="Make room in your inventory before recycling.";return preview;}
preview.CanRecycle=true;
preview.MinimumStack=minimumUnitsForWholeCraft==int.MaxValue?1:minimumUnitsForWholeCraft;
preview.Status=hasSpecialUpgradeResource&&item.m_quality>1
? "Some special upgrade materials may not be recovered."
: "Ready to recycle.";
return preview;
}
private static ItemDrop.ItemData CreateRefundItem(RecycleMaterial material)
{
// The material prefab's item data is cloned, then given the refund amount, unequipped, linked to
// its drop prefab and stamped with the current world level.
ItemDrop.ItemData data=material.Item.m_itemData.Clone();
data.m_stack=material.Amount;
data.m_equipped=false;
data.m_dropPrefab=material.Item.gameObject;
data.m_worldLevel=(byte)Game.m_worldLevel;
return data;
}
/// <summary>
/// This is a dry run: it tops up matching stacks, then fills empty cells row by row, without
/// changing the inventory. It returns false if the row count can't be read or any material doesn't
/// fully fit.
/// </summary>
private static bool CanFitRefunds(Inventory destination,RecyclePreview preview)
{
int rows;
if(destination==null||preview==null||!RecycleBackpackCells.TryGetRows(destination,out rows))return false;
int columns=destination.GetWidth();
bool[,] occupied=new bool[columns,rows];
var planned=new List<PlannedStack>();
foreach(ItemDrop.ItemData occupant in destination.GetAllItems())
{
if(occupant==null||occupant.m_shared==null)continue;
int x=occupant.m_gridPos.x,y=occupant.m_gridPos.y;
// Items whose grid position lies outside the grid are ignored.
if(x<0||x>=columns||y<0||y>=rows)continue;
occupied[x,y]=true;
planned.Add(new PlannedStack{Item=occupant,Count=occupant.m_stack,X=x,Y=y});
}
foreach(RecycleMaterial material in preview.Materials)
{
if(material==null||material.Item==null||material.Amount<=0)continue;
ItemDrop.ItemData template=CreateRefundItem(material);
if(template==null||template.m_shared==null)return false;
int remaining=material.Amount,maxStack=Math.Max(1,template.m_shared.m_maxStackSize);
// The planned list includes stacks added for earlier materials, so later refunds can merge into
// them.
foreach(PlannedStack current in planned)
{
if(remaining<=0)break;
if(!PlayerSlotProtection.SameStackWithoutMarkIdentity(current.Item,template))continue;
if(!RecycleBackpackCells.CanPlace(destination,template,current.X,current.Y,rows))continue;
int max=Math.Max(1,current.Item.m_shared.m_maxStackSize);
int space=Math.Min(remaining,Math.Max(0,max-current.Count));
current.Count+=space;remaining-=space;
}
for(int y=0;y<rows&&remaining>0;y++)
{
for(int x=0;x<columns&&remaining>0;x++)
{
if(occupied[x,y]||!RecycleBackpackCells.CanPlace(destination,template,x,y,rows))continue;
// New stacks are capped at the max stack size, so 250 with a max of 100 fills three cells as 100,
// 100 and 50.
int stackAmount=Math.Min(remaining,maxStack);
occupied[x,y]=true;
planned.Add(new PlannedStack{Item=template,Count=stackAmount,X=x,Y=y});
remaining-=stackAmount;
}
}
if(remaining>0)return false;
}
return true;
}
/// <summary>
/// Each pre-existing item is trimmed back to its recorded count, and any item not in the snapshot
/// is removed. The lookup depends on object identity matching the snapshot keys.
/// </summary>
private static void RollBackRefunds(Inventory inventory,Dictionary<ItemDrop.ItemData,int> before)
{
foreach(ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
{
if(item==null)continue;
int original;
if(before.TryGetValue(item,out original))
{
int extra=item.m_stack-original;
if(extra>0)inventory.RemoveItem(item,extra);
}
else inventory.RemoveItem(item);
}
}
private sealed class PlannedStack
{
internal ItemDrop.ItemData Item;
internal int Count,X,Y;
}
internal static bool RecycleCurrent(out string status)
{
status="Unable to recycle.";
// Recovery here is always 100%.
RecyclePreview preview=BuildPreview(1f);
if(!preview.CanRecycle){status=preview.Status;return false;}
Player player=Player.m_localPlayer;
if(player==null||_recycleInventory==null)return false;
Inventory target=player.GetInventory();
if(target==null)return false;
List<ItemDrop.ItemData> items=new List<ItemDrop.ItemData>(_recycleInventory.GetAllItems());
if(items.Count==0||items[0]==null)
{
status="Place an item in the Recycle slot.";
return false;
}
ItemDrop.ItemData source=items[0];
if(!CanFitRefunds(target,preview))
{
status="Make room in your inventory before recycling.";
return false;
}
var before=new Dictionary<ItemDrop.ItemData,int>();
// This snapshot, taken before any refund is added, is what RollBackRefunds restores to.
foreach(ItemDrop.ItemData item in target.GetAllItems())if(item!=null)before[item]=item.m_stack;
foreach(RecycleMaterial material in preview.Materials)
{
ItemDrop.ItemData refund=CreateRefundItem(material);
// A partial add counts as failure, and every refund added so far is undone.
if(InventoryTransfers.AddCopy(target,refund,material.Amount,false,false,true)!=material.Amount)
{
RollBackRefunds(target,before);
status="Recycle failed safely. Item was not consumed.";
HearthkeeperPlugin.Log?.LogWarning("Recycle refund transaction could not complete.");
return false;
}
}
// The source is removed only after all refunds went in, so it is not consumed without them.
if(!_recycleInventory.RemoveItem(source))
{
RollBackRefunds(target,before);
status="Recycle failed safely. Item was not consumed.";
HearthkeeperPlugin.Log?.LogWarning("Recycle input could not be removed.");
return false;
}
status="Recycled.";
return true;
}
internal static bool ReturnAllToPlayer()
{
// An empty or missing recycle slot counts as success.
if(_recycleInventory==null||_recycleInventory.NrOfItems()==0)return true;
Player player=Player.m_localPlayer;
if(player==null)return false;
Inventory target=player.GetInventory();
if(target==null)return false;
// A copy of the item list is iterated because Move changes the inventory. The result is true only
// if the slot ends up empty.
foreach(ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_recycleInventory.GetAllItems()))
if(item!=null)InventoryTransfers.Move(_recycleInventory,target,item,item.m_stack,false,false,false,true,false);
return _recycleInventory.NrOfItems()==0;
}
internal static void SetInventory(Inventory inventory){_recycleInventory=inventory;}
internal static bool IsRecycleInventory(Inventory inventory){return inventory!=null&&inventory==_recycleInventory;}
internal static void Clear(){_recycleInventory=null;}
}

/// <summary>
/// Rate limiter for a periodic action. TryStart returns true when a run is due and allowed, and
/// reports through afterUi whether the run had been deferred by open UI.
/// </summary>
internal sealed class RestockSchedule
{
internal float Next{get;private set;}
internal bool PendingAfterUi{get;private set;}
internal void Reset(){Next=0f;PendingAfterUi=false;}
internal bool TryStart(float now,float interval,bool uiOpen,bool unsafePlayer,out bool afterUi)
{
afterUi=false;
// A pending deferred run bypasses the timer, so it fires on the first call after the UI closes.
if(now<Next&&!PendingAfterUi)return false;
if(uiOpen){PendingAfterUi=true;return false;}
// An unsafe player neither sets pending nor advances Next, so the next call retries.
if(unsafePlayer)return false;
afterUi=PendingAfterUi;
PendingAfterUi=false;
// The interval is floored at 10 seconds, so an interval of 3 at time 100 sets Next to 110.
Next=now+Math.Max(10f,interval);
return true;
}
}
}
