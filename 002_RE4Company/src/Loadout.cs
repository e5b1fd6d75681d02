/*
 * Models a player's attaché case and weapon progress. CaseItem gives each stored item a grid
 * footprint and a stack limit. Loadout holds the item list, pesetas, gem and treasure counters,
 * and per-weapon upgrade arrays that line up with WeaponSpec.All. Add first tops up existing
 * stacks, then scans for free cells, and restores a cloned snapshot if anything fails to fit;
 * Consume, Reload, Mix and Purchase are built on Add and Consume. After loading a save,
 * EnsureWeaponSlots must run to realign the weapon arrays, repair null collections and clamp
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ResidentEvil.API;
namespace RE4Company {
[Serializable]
public sealed class CaseItem{
    /// <summary>
    /// CaseId is a fresh GUID for each new instance and is how Mix finds items; Clone copies it, so
    /// snapshot copies keep the same ids.
    /// </summary>
    public string CaseId = Guid.NewGuid().ToString("N"); public string Kind = "";
    public int Count;
    /// <summary>
    /// X and Y are the top-left cell on the case grid; Rotated swaps width and height in Size.
    /// </summary>
    public int X, Y;
    public bool Rotated;
    public bool ThermalScope;
    public int KnifePower;
    public int KnifeDurabilityLevel;
    public float KnifeDurability = 100;
    public bool KnifeExclusive;
    /// <summary>
    /// The custom item's size and stack are cached when the item is built, so Size and StackLimit
    /// can answer without a lookup; Size only trusts widths 1–15 and heights 1–8, and StackLimit
    /// only trusts stacks 1–9999.
    /// </summary>
    public int AddonWidth, AddonHeight, AddonStack;
    public int NativeSlot = -1;
    /// <summary>
    /// A shallow copy is fully independent here, because every field is a value type or an
    /// immutable string.
    /// </summary>
    public CaseItem Clone(){ return (CaseItem)this.MemberwiseClone(); }
    public CaseItem(){}
    /// <summary>
    /// If the custom lookup fails, the Addon fields stay 0 and Size and StackLimit fall through to
    /// their other sources.
    /// </summary>
    public CaseItem(string kind,int count){Kind=kind;Count=count;if(GameApi.TryGetCustomItem(kind,out var d)){AddonWidth=d.Width;AddonHeight=d.Height;AddonStack=d.StackLimit;}}
    /// <summary>
    /// Size checks its sources in this order: cached addon size for names containing a colon, a
    /// live custom item lookup, knife rules, original pickup sizes, then weapon specs or built-in
    /// defaults; native items use their stored size. Example: "Handgun ammo" is not a weapon, so it
    /// is (2,1), or (1,2) when rotated; an unmatched non-ammo kind is (1,2).
    /// </summary>
    public (int Width,int Height) Size{get{
        if(!IsNative && Kind.Contains(":") && AddonWidth>=1 && AddonWidth<=15 && AddonHeight>=1 && AddonHeight<=8){return Rotated?(AddonHeight,AddonWidth):(AddonWidth,AddonHeight);}
        if(!IsNative && GameApi.TryGetCustomItem(Kind,out var d)){return Rotated?(d.Height,d.Width):(d.Width,d.Height);}
        if(!IsNative){var knife=KnifeRules.Get(Kind); if(knife!=null){return Rotated?(knife.Height,knife.Width):(knife.Width,knife.Height);}}
        if(!IsNative && OriginalPickupRules.Size(Kind) is var pickupSize && pickupSize.HasValue){return Rotated?(pickupSize.Value.Item2,pickupSize.Value.Item1):pickupSize.Value;}
        // Native easter-egg throwables are 1x1, so rotation cannot change them.
        if(IsNative && QuickSlotRules.ThrowableGroup(Kind)=="Easter egg")return(1,1);
        var weapon=WeaponSpec.All.FirstOrDefault(w=>w.Name==Kind);
        var width=IsNative?NativeWidth:weapon!=null?weapon.Width:(Kind.Contains("ammo")||Kind=="Shotgun shells"||Kind=="Mine darts"||Kind=="Bowgun bolts"?2:(Kind=="Arrows"?4:1));
        var height=IsNative?NativeHeight:weapon!=null?weapon.Height:(Kind.Contains("ammo")||Kind=="Shotgun shells"||Kind=="Mine darts"||Kind=="Bowgun bolts"||Kind=="Arrows"?1:2);
        return Rotated?(height,width):(width,height);
    }}
    /// <summary>
    /// Native or locked items never stack. A colon-named kind that matches no cached or custom
    /// definition gets 1. Built-in ammo uses the table below, so "Handgun ammo" stacks to 50 and an
    /// unknown kind to 1.
    /// </summary>
    public int StackLimit{get{
        if(IsNative || Locked)return 1;
        if(Kind.Contains(":") && AddonStack>=1 && AddonStack<=9999)return AddonStack;
        if(GameApi.TryGetCustomItem(Kind,out var d))return d.StackLimit;
        if(Kind.Contains(":"))return 1;
        return Kind switch{"Handgun ammo"=>50,"TMP ammo"=>100,"Shotgun shells"=>15,"Rifle ammo"=>10,"Magnum ammo"=>10,"Handcannon ammo"=>10,"Mine darts"=>10,"Bowgun bolts"=>10,"Arrows"=>30,_=>1};}}
    /// <summary>
    /// Native items carry their own id and size. Count, stacking, Consume and Mix all skip them.
    /// </summary>
    public bool IsNative;
    /// <summary>
    /// Locked items are counted by Count but excluded from stacking, UnlockedCount, Consume and
    /// Mix.
    /// </summary>
    public bool Locked;
    public ulong NativeId;
    public int NativeWidth;
    public int NativeHeight;
}
[Serializable]
public sealed class AddonWeaponProgress{
    public int Loaded,Power,Capacity,Speed,Reload;public bool Exclusive;
}
[Serializable]
public sealed class Loadout{
    /// <summary>
    /// EnsureWeaponSlots raises the height to at least 7 when the width is 12 or more, and to at
    /// least 8 when it is 14 or more.
    /// </summary>
    public int CaseWidth=10,CaseHeight=6;
    public int Pesetas;
    public int Weapon;
    /// <summary>
    /// These arrays are indexed by position in WeaponSpec.All; Loaded holds the rounds currently in
    /// each weapon.
    /// </summary>
    public int[] Loaded=new int[WeaponSpec.All.Length];
    public int[] PowerLevel=new int[WeaponSpec.All.Length];
    public int[] CapacityLevel=new int[WeaponSpec.All.Length];
    public int[] SpeedLevel=new int[WeaponSpec.All.Length];
    public int[] ReloadLevel=new int[WeaponSpec.All.Length];
    public bool[] Exclusive=new bool[WeaponSpec.All.Length];
    /// <summary>
    /// Holds the weapon names as of the last remap, so a changed or reordered weapon list can be
    /// detected.
    /// </summary>
    public string[] WeaponKeys=WeaponSpec.All.Select(w=>w.Name).ToArray();
    public Dictionary<string,AddonWeaponProgress> MissingWeaponProgress=new Dictionary<string,AddonWeaponProgress>();
    /// <summary>
    /// Returns at once when the names and all array lengths match. Otherwise it stashes every saved
    /// non-builtin slot by name, resizes, refills the non-builtin slots from the stash (unknown
    /// names get zeros) and reselects the weapon by name. Example: saved [builtins…,"A","B"]
    /// against current [builtins…,"B"] keeps A only in the stash and moves B's values to
    /// BuiltinCount.
    /// </summary>
    void RemapWeaponSlots(){
        if(WeaponKeys==null)WeaponKeys=new string[0]; if(MissingWeaponProgress==null)MissingWeaponProgress=new Dictionary<string,AddonWeaponProgress>();
        if(WeaponKeys.SequenceEqual(WeaponSpec.All.Select(w=>w.Name)) && Loaded.Length==WeaponSpec.All.Length && PowerLevel.Length==Loaded.Length && CapacityLevel.Length==Loaded.Length && SpeedLevel.Length==Loaded.Length && ReloadLevel.Length==Loaded.Length && Exclusive.Length==Loaded.Length)return;
        // Reads 0 past the end of a shorter array, so arrays of uneven length don't throw.
        int At(int[] a,int i)=>i<a.Length?a[i]:0;
        for(int i=WeaponSpec.BuiltinCount;i<WeaponKeys.Length;i++) if(i<Loaded.Length)MissingWeaponProgress[WeaponKeys[i]]=new AddonWeaponProgress{Loaded=Loaded[i],Power=At(PowerLevel,i),Capacity=At(CapacityLevel,i),Speed=At(SpeedLevel,i),Reload=At(ReloadLevel,i),Exclusive=i<Exclusive.Length&&Exclusive[i]};
        // Only a selected addon weapon is remembered by name; a builtin index is left as it is.
        string selected=Weapon>=WeaponSpec.BuiltinCount&&Weapon<WeaponKeys.Length?WeaponKeys[Weapon]:"";
        Array.Resize(ref Loaded,WeaponSpec.All.Length);Array.Resize(ref PowerLevel,WeaponSpec.All.Length);Array.Resize(ref CapacityLevel,WeaponSpec.All.Length);Array.Resize(ref SpeedLevel,WeaponSpec.All.Length);Array.Resize(ref ReloadLevel,WeaponSpec.All.Length);Array.Resize(ref Exclusive,WeaponSpec.All.Length);
        for(int i=WeaponSpec.BuiltinCount;i<WeaponSpec.All.Length;i++){MissingWeaponProgress.TryGetValue(WeaponSpec.All[i].Name,out var m);Loaded[i]=m?.Loaded??0;PowerLevel[i]=m?.Power??0;CapacityLevel[i]=m?.Capacity??0;SpeedLevel[i]=m?.Speed??0;ReloadLevel[i]=m?.Reload??0;Exclusive[i]=m?.Exclusive??false;}
        // Falls back to slot 0 when the selected addon weapon is no longer present.
        if(selected.Length>0){Weapon=Array.FindIndex(WeaponSpec.All,w=>w.Name==selected);if(Weapon<0)Weapon=0;}
        WeaponKeys=WeaponSpec.All.Select(w=>w.Name).ToArray();
    }
    public int Treasures;
    /// <summary>
    /// Runs before stored values are applied, so a save without these fields reads as no knife and
    /// starter not granted.
    /// </summary>
    [OnDeserializing] void ReadKnifeMigration(StreamingContext context){KnifeStarterGranted=false;KnifeId="";}
    public MedallionProgress Medallions=new MedallionProgress();
    public string KnifeId="";
    public bool KnifeStarterGranted;
    public int SprayPurchasedDay=-1;
    public string Grenade="";
    public bool FlashlightEnabled=true, TacticalVest;
    public int HerbUpgrades;
    public int SaleUpgrades;
    public Dictionary<string,int> Gems=new Dictionary<string,int>();
    public Dictionary<string,string> AddonData=new Dictionary<string,string>();
    public CaseItem Flashlight;
    /// <summary>
    /// Native grid items, plus the flashlight when it is set.
    /// </summary>
    public IEnumerable<CaseItem> NativeItems()=>Items.Where(i=>i.IsNative).Concat(Flashlight==null?new CaseItem[0]:new[]{Flashlight});
    public List<string> SeenPickups=new List<string>();
    public List<CaseItem> Items=new List<CaseItem>();
    public int MaximumHealth=>OriginalPickupRules.Maximum(HerbUpgrades);
    /// <summary>
    /// The starter items go through Add, so they are placed on the grid like any other item.
    /// </summary>
    public Loadout(){Loaded[0]=10;Add("Handgun",1);Add("Handgun ammo",30);Add("First aid spray",1);Add("First aid spray",1);KnifeRules.EnsureStarter(this);}
    /// <summary>
    /// Remapping comes first because it compares WeaponKeys with the old array lengths. This also
    /// renames legacy "Rotten egg" items and grenade, clamps both upgrade counters to 0–20, folds
    /// stray gems into counters and enforces the minimum case heights.
    /// </summary>
    public void EnsureWeaponSlots(){RemapWeaponSlots();KnifeRules.NormalizeTools(this);KnifeRules.EnsureStarter(this);if(Medallions==null)Medallions=new MedallionProgress();if(Medallions.Targets==null)Medallions.Targets=new List<MedallionPosition>();if(Medallions.Discounts==null)Medallions.Discounts=new List<string>();if(AddonData==null)AddonData=new Dictionary<string,string>();Array.Resize(ref Loaded,WeaponSpec.All.Length);Array.Resize(ref PowerLevel,WeaponSpec.All.Length);Array.Resize(ref CapacityLevel,WeaponSpec.All.Length);Array.Resize(ref Exclusive,WeaponSpec.All.Length);Array.Resize(ref SpeedLevel,WeaponSpec.All.Length);Array.Resize(ref ReloadLevel,WeaponSpec.All.Length);HerbUpgrades=Math.Clamp(HerbUpgrades,0,20);SaleUpgrades=Math.Clamp(SaleUpgrades,0,20);if(Grenade==null)Grenade="";foreach(var item in Items.Where(i=>i.Kind=="Rotten egg"))item.Kind="Brown chicken egg";if(Grenade=="Rotten egg")Grenade="Brown chicken egg";if(SeenPickups==null)SeenPickups=new List<string>();NormalizeTreasures();if(CaseWidth>=14)CaseHeight=Math.Max(CaseHeight,8);else if(CaseWidth>=12)CaseHeight=Math.Max(CaseHeight,7);}
    /// <summary>
    /// Moves non-native gem items off the grid into counters: "Treasure" adds to Treasures, other
    /// gems add to Gems by kind. Example: two "Ruby" stacks of 1 and 2 give Gems["Ruby"]=3.
    /// </summary>
    void NormalizeTreasures(){
        if(Gems==null)Gems=new Dictionary<string,int>();
        foreach(var item in Items.Where(i=>!i.IsNative&&GemRules.IsGem(i.Kind))){
            if(item.Kind=="Treasure")Treasures+=item.Count;
            else Gems[item.Kind]=(Gems.TryGetValue(item.Kind,out var n)?n:0)+item.Count;
        }
        Items.RemoveAll(i=>!i.IsNative&&GemRules.IsGem(i.Kind));
    }
    /// <summary>
    /// Count includes locked stacks plus the gem or treasure counter; UnlockedCount leaves out
    /// locked stacks. Both ignore native items.
    /// </summary>
    public int Count(string kind)=>(kind=="Treasure"?Treasures:(Gems!=null&&Gems.TryGetValue(kind,out var gems)?gems:0))+Items.Where(i=>i.Kind==kind&&!i.IsNative).Sum(i=>i.Count);
    public int UnlockedCount(string kind)=>(kind=="Treasure"?Treasures:(Gems!=null&&Gems.TryGetValue(kind,out var gems)?gems:0))+Items.Where(i=>i.Kind==kind&&!i.IsNative&&!i.Locked).Sum(i=>i.Count);
    /// <summary>
    /// A weapon counts as owned only while at least one non-native item with its name is in the
    /// case.
    /// </summary>
    public bool Owns(int index)=>index>=0&&index<WeaponSpec.All.Length&&Count(WeaponSpec.All[index].Name)>0;
    public int Capacity(int index)=>WeaponTunes.Capacity(index,CapacityLevel[index],Exclusive[index]);
    public double PowerExact(int index)=>WeaponTunes.Power(index,PowerLevel[index],Exclusive[index]);
    public int Power(int index)=>(int)PowerExact(index);
    public float Interval(int index)=>WeaponTunes.Interval(index,SpeedLevel[index],Exclusive[index]);
    public float ReloadTime(int index)=>WeaponTunes.Reload(index,ReloadLevel[index]);
    /// <summary>
    /// Index 15 scales with clamped power: level 0 gives 4, level 1 gives 8, level 2 or more gives
    /// 12; every other index gives 4.
    /// </summary>
    public float BlastRadius(int index)=>index==15?4*(Math.Clamp(PowerLevel[index],0,2)+1):4;
    /// <summary>
    /// Rotated is set only long enough to read Size, so the item is left unchanged. The test is
    /// bounds first, then box overlap with every other item, matched by reference. Example: an
    /// existing 2x1 at (0,0) blocks a 1-wide box at x=1, since 1&lt;2 and 2&gt;0.
    /// </summary>
    public bool CanPlace(CaseItem item,int x,int y,bool rotated){
        bool wasRotated=item.Rotated;
        item.Rotated=rotated;
        var (w,h)=item.Size;
        item.Rotated=wasRotated;
        if(x<0||y<0||x+w>CaseWidth||y+h>CaseHeight)return false;
        return!Items.Any(other=>ReferenceEquals(item,other)==false&&x<other.X+other.Size.Width&&x+w>other.X&&y<other.Y+other.Size.Height&&y+h>other.Y);
    }
    public bool Place(CaseItem item){
        // Tries unrotated first, then rotated, scanning rows from the top-left; the first fit wins
        // and its position is written to the item.
        for(int rotation=0;rotation<2;rotation++)for(int y=0;y<CaseHeight;y++)for(int x=0;x<CaseWidth;x++)if(CanPlace(item,x,y,rotation==1)){item.X=x;item.Y=y;item.Rotated=rotation==1;return true;}
        return false;
    }
    public bool Add(string kind,int count){
        if(count<=0)return false;
        if(GemRules.IsGem(kind)){
            // Folds stray gem items first, so the counter ends up with the full total.
            NormalizeTreasures();
            if(kind=="Treasure")Treasures+=count;else Gems[kind]=(Gems.TryGetValue(kind,out var gems)?gems:0)+count;
            return true;
        }
        // Topping up changes existing items in place, so on failure Items is swapped for the
        // clones and the partial add is undone.
        var snapshot=Items.Select(i=>i.Clone()).ToList();
        foreach(var existing in Items.Where(i=>i.Kind==kind&&!i.IsNative&&!i.Locked)){
            // Example: a stack of 45 with limit 50, adding 30, takes 5 and leaves 25 to place.
            int moved=Math.Min(count,Math.Max(0,existing.StackLimit-existing.Count));
            existing.Count+=moved;count-=moved;
        }
        // Each new stack holds up to its limit; if any stack fails to fit, the whole add is rolled
        // back.
        while(count>0){
            var item=new CaseItem(kind,1);
            int slice=Math.Min(count,item.StackLimit);
            item.Count=slice;
            if(!Place(item)){Items=snapshot;return false;}
            Items.Add(item);
            count-=slice;
        }
        return true;
    }
    /// <summary>
    /// Checks the available total before removing anything, so consumption is all or nothing.
    /// </summary>
    public bool Consume(string kind,int count){
        if(GemRules.IsGem(kind)){
            if(count<=0||Count(kind)<count)return false;
            NormalizeTreasures();
            if(kind=="Treasure")Treasures-=count;else{Gems[kind]-=count;if(Gems[kind]==0)Gems.Remove(kind);}
            return true;
        }
        if(count<=0||Items.Where(i=>i.Kind==kind&&!i.Locked&&!i.IsNative).Sum(i=>i.Count)<count)return false;
        // Takes from the end of the list, newest stacks first, and removes stacks that reach zero.
        for(int i=Items.Count-1;i>=0&&count>0;i--)
            if(Items[i].Kind==kind&&!Items[i].Locked&&!Items[i].IsNative){
                int removed=Math.Min(count,Items[i].Count);Items[i].Count-=removed;count-=removed;
                if(Items[i].Count==0)Items.RemoveAt(i);
            }
        return true;
    }
    /// <summary>
    /// Returns the number of rounds loaded: the smaller of free magazine room and unlocked ammo.
    /// Example: capacity 10, loaded 3, ammo 4 loads 4. A negative gap loads nothing.
    /// </summary>
    public int Reload(int index){
        if(!Owns(index)||Unlimited(index))return 0;
        var weapon=WeaponSpec.All[index];
        int needed=Math.Min(Capacity(index)-Loaded[index],UnlockedCount(weapon.Ammo));
        if(needed>0&&Consume(weapon.Ammo,needed)){Loaded[index]+=needed;return needed;}
        return 0;
    }
    /// <summary>
    /// The first stack takes the combined kind at its current count, and the second stack loses
    /// one; an empty result means there is no recipe.
    /// </summary>
    public bool Mix(string firstId,string secondId){
        var first=Items.FirstOrDefault(i=>i.CaseId==firstId&&!i.IsNative&&!i.Locked&&i.Count>0);
        var second=Items.FirstOrDefault(i=>i.CaseId==secondId&&!i.IsNative&&!i.Locked&&i.Count>0);
        if(first==null||second==null||ReferenceEquals(first,second))return false;
        var answer=OriginalPickupRules.Combine(first.Kind,second.Kind);
        if(answer.Length==0)return false;
        first.Kind=answer;
        if(--second.Count==0)Items.Remove(second);
        return true;
    }
    /// <summary>
    /// Turns the first unlocked green herb stack into mixed herbs after using one red herb; the
    /// last clause is an assignment that always compares true.
    /// </summary>
    public bool Mix()=>Items.FirstOrDefault(i=>i.Kind=="Green herb"&&!i.IsNative&&!i.Locked&&i.Count>0) is {} first&&UnlockedCount("Red herb")!=0&&Consume("Red herb",1)&&(first.Kind="Mixed herbs")=="Mixed herbs";
    /// <summary>
    /// Pesetas are charged only after Add succeeds; a negative cost is rejected.
    /// </summary>
    public bool Purchase(string kind,int cost,int count=1){if(Pesetas<cost||cost<0||!Add(kind,count))return false;Pesetas-=cost;return true;}
    /// <summary>
    /// Unlimited if the weapon spec says infinite, or for index 10 once it is exclusive.
    /// </summary>
    public bool Unlimited(int index)=>WeaponSpec.All[index].Infinite||(index==10&&Exclusive[index]);
    /// <summary>
    /// Index 15 counts as exclusive once its power reaches 3.
    /// </summary>
    public bool HasExclusive(int index)=>Exclusive[index]||(index==15&&PowerLevel[index]>=3);
    /// <summary>
    /// Categories are 0 power, 1 speed, 2 reload and 3 capacity. All four must be at their maximum,
    /// and the weapon must have a positive exclusive price.
    /// </summary>
    public bool CanExclusive(int index)=>Owns(index)&&!HasExclusive(index)&&WeaponTunes.ExclusivePrice(index)>0&&PowerLevel[index]>=WeaponTunes.Maximum(index,0)&&SpeedLevel[index]>=WeaponTunes.Maximum(index,1)&&ReloadLevel[index]>=WeaponTunes.Maximum(index,2)&&CapacityLevel[index]>=WeaponTunes.Maximum(index,3);
    public bool BuyExclusive(int index){
        if(!CanExclusive(index)) return false;
        int price=MedallionRules.UpgradePrice(this,WeaponTunes.ExclusivePrice(index));
        if(Pesetas<price)return false;
        // Tops up the magazine to the new capacity, and clears the free-upgrade flag after paying.
        Pesetas-=price;Exclusive[index]=true;Loaded[index]=Math.Max(Loaded[index],Capacity(index));
        Medallions.FreeUpgrade=false;return true;
    }
    public bool Upgrade(int index,bool capacity)=>UpgradeStat(index,capacity?3:0);
    /// <summary>
    /// Maps the category to its level array, prices it through the medallion rules and rejects
    /// negative prices; a capacity upgrade also refills the magazine.
    /// </summary>
    public bool UpgradeStat(int index,int category){
        if(!Owns(index)||category<0||category>3)return false;
        var level=category==2?ReloadLevel:(category==1?SpeedLevel:(category==0?PowerLevel:CapacityLevel));
        int price=MedallionRules.UpgradePrice(this,WeaponTunes.Price(index,category,level[index]));
        if(price<0||Pesetas<price)return false;
        Pesetas-=price;level[index]++;Medallions.FreeUpgrade=false;if(category==3)Loaded[index]=Math.Max(Loaded[index],Capacity(index));return true;
    }
}
}
