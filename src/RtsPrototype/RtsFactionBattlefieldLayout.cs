/*
 * Gives each faction a fixed battlefield layout: city offset, resource deposit counts, river flag,
 * defense doctrine and passage clearance. It also turns a region id into a faction through the
 * match's slot assignment. Get builds each entry through P. TryResolveRegionFaction parses the
 * region id into a zero-based slot, checks it against the active slot count and reads that slot's
 * faction from RtsMatchSetup. ResolveCityCenter chains the two to shift the battlefield center by
 * that faction's city offset.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static class RtsFactionBattlefieldLayout
    {
        public static Layout Get(RtsFaction faction)
        {
            // Factions not listed fall to the default, which uses the enum name as the map name
            // and a zero offset.
            switch (faction)
            {
                case RtsFaction.HanCourt: return P(faction,"Lạc Dương",0,-110,3,3,3,3,3,28,4,3,false,"CÂN BẰNG",240);
                case RtsFaction.Wei: return P(faction,"Hứa Đô",-170,-110,4,4,3,4,4,30,4,3,false,"CÂN BẰNG",240);
                case RtsFaction.Shu: return P(faction,"Thành Đô",160,130,2,6,4,2,3,45,4,3,false,"CÂN BẰNG",240);
                // Wu is the only listed faction with rivers enabled, a different doctrine string
                // and a 360 passage clearance.
                case RtsFaction.Wu: return P(faction,"Kiến Nghiệp",-100,100,3,3,3,2,3,24,6,6,true,"THỦY THÀNH / PHÒNG THỦ SÂU",360);
                case RtsFaction.Jin: return P(faction,"Lạc Dương",130,-110,4,3,3,4,4,28,4,3,false,"CÂN BẰNG",240);
                case RtsFaction.LuBu: return P(faction,"Hạ Bì",-170,20,3,3,3,3,3,26,4,4,false,"CÂN BẰNG",240);
                case RtsFaction.DongZhuo: return P(faction,"Trường An",150,-90,4,4,3,4,3,24,3,3,false,"CÂN BẰNG",240);
                case RtsFaction.YuanShao: return P(faction,"Nghiệp Thành",-140,-80,4,4,4,3,4,30,4,3,false,"CÂN BẰNG",240);
                case RtsFaction.YuanShu: return P(faction,"Thọ Xuân",-150,110,4,3,3,3,4,25,5,3,false,"CÂN BẰNG",240);
                case RtsFaction.LiuBiao: return P(faction,"Tương Dương",0,150,3,4,3,3,3,36,5,3,false,"CÂN BẰNG",240);
                case RtsFaction.LiuZhang: return P(faction,"Thành Đô Tây",170,10,2,5,4,2,3,42,4,3,false,"CÂN BẰNG",240);
                case RtsFaction.MengHuo: return P(faction,"Nam Trung",120,150,2,5,4,2,2,46,6,6,false,"CÂN BẰNG",240);
                default: return P(faction,faction.ToString(),0,0,3,4,4,3,4,30,4,3,false,"CÂN BẰNG",240);
            }
        }

        /// <summary>
        /// The x and z arguments become CityOffset. The five ints after them are gold, stone, tin,
        /// iron and silver, then trees, food patches and huntables.
        /// </summary>
        static Layout P(RtsFaction f,string name,float x,float z,int gold,int stone,int tin,int iron,int silver,int trees,int food,int hunt,bool rivers,string doctrine = "CÂN BẰNG", float passageClearance = 240)
        {
            return new Layout{Faction=f,MapName=name,CityOffset=new Vector2(x,z),Gold=gold,Stone=stone,Tin=tin,Iron=iron,Silver=silver,Trees=trees,FoodPatches=food,Huntables=hunt,KienNghiepRiverSystem=rivers,DefenseDoctrine=doctrine,PreferredPassageClearance=passageClearance};
        }

        public static bool TryResolveRegionFaction(string regionId, out RtsFaction faction, out int slot)
        {
            // The out values are set before any return, so a false result still leaves Wei and
            // slot -1.
            faction = RtsFaction.Wei; slot = -1;
            if (string.IsNullOrEmpty(regionId) || string.Equals(regionId, "central", StringComparison.OrdinalIgnoreCase)) return false;
            // capital_player maps to slot 0 and capital_enemy to slot 1. capital_slot_N maps to
            // N-1, so capital_slot_3 gives slot 2. A non-numeric suffix leaves the slot at -1.
            if (string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase)) slot = 0;
            else if (string.Equals(regionId, "capital_enemy", StringComparison.OrdinalIgnoreCase)) slot = 1;
            else if (regionId.StartsWith("capital_slot_", StringComparison.OrdinalIgnoreCase) && int.TryParse(regionId.Substring("capital_slot_".Length), out int s)) slot = s - 1;
            // The slot limit is ActiveFactionSlots clamped to 2..8. With 3 active slots, only
            // slots 0 to 2 pass. capital_slot_0 yields -1 and is rejected.
            if (slot < 0 || slot >= Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots,2,8)) return false;
            faction = RtsMatchSetup.GetFactionSlot(slot); return true;
        }

        public static Vector3 ResolveCityCenter(string regionId, Vector3 battlefieldCenter)
        {
            // Central, empty or unrecognized regions leave the center unchanged.
            if (!TryResolveRegionFaction(regionId, out RtsFaction f, out int _)) return battlefieldCenter;
            Vector2 o = Get(f).CityOffset;
            // The offset's y goes to world z and height is kept. For example, Wei's (-170,-110)
            // added to the origin gives (-170,0,-110).
            return battlefieldCenter + new Vector3(o.x,0,o.y);
        }
        public struct Layout { public RtsFaction Faction; public string MapName; public Vector2 CityOffset; public int Gold,Stone,Tin,Iron,Silver,Trees,FoodPatches,Huntables; public bool KienNghiepRiverSystem; public string DefenseDoctrine; public float PreferredPassageClearance; }
    }
}
