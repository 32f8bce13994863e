/*
 * Once a second, sorts every alive unit's position into a terrain type and passes that type's
 * damage and speed multipliers to the unit. Detect tests the regions in a fixed order, so a point
 * lying in several regions takes the first match. All bounds but the pass radius scale with the
 * world size. Label gives the display name sent along with the multipliers.
 */
using UnityEngine;
namespace RtsPrototype
{
    public sealed class TacticalTerrainController : MonoBehaviour
    {
        public static TacticalTerrainController Instance{get;private set;}float nextTick;
        void Awake()=>Instance=this; void OnDestroy(){if(Instance==this)Instance=null;}
        /// <summary>
        /// Units are refreshed once a second.
        /// </summary>
        void Update(){if(Time.time<nextTick)return;nextTick=Time.time+1f;foreach(var u in Object.FindObjectsByType<RtsUnit>()) if(u!=null&&u.IsAlive)Apply(u);}    
        public TacticalTerrainType Detect(Vector3 p)
        {
            float side=ThreeKingdomsMapController.WorldSide;
            // Worked example: with WorldSide 200 the river band is centered at z = 16, with
            // half-width max(5, 7) = 7, so it covers z from 9 to 23.
            if(Mathf.Abs(p.z-side*.08f)<Mathf.Max(5f,side*.035f))return TacticalTerrainType.RiverBank;
            // The road follows the diagonal x = z and the line z = 0, with fixed widths.
            if(Mathf.Abs(p.x-p.z)<5.5f||Mathf.Abs(p.z)<4f)return TacticalTerrainType.ImperialRoad;
            // This is tested before Pass, so any part of the pass circle near z = 0.29 × side that
            // lies above 0.28 × side is counted as MountainRoad.
            if(p.x<-side*.28f||p.z>side*.28f)return TacticalTerrainType.MountainRoad;
            // Two pass circles with a fixed radius of 10 units.
            if(Vector3.Distance(p,new Vector3(-side*.12f,0,side*.29f))<10f||Vector3.Distance(p,new Vector3(side*.27f,0,side*.08f))<10f)return TacticalTerrainType.Pass;
            // Two rectangles, one on the west side and one on the east.
            if((p.x<-side*.12f&&p.z>-side*.2f&&p.z<side*.12f)||(p.x>side*.12f&&p.z>-side*.12f&&p.z<side*.2f))return TacticalTerrainType.Forest;
            return TacticalTerrainType.Plains;
        }
        void Apply(RtsUnit u)
        {
            // Both multipliers default to 1, so roles not named in a case are left unchanged.
            var t=Detect(u.transform.position);float dmg=1f,spd=1f;
            switch(t)
            {
                case TacticalTerrainType.Plains:
                    if(u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.SteppeLancer){dmg=1.10f;spd=1.10f;}
                    break;
                case TacticalTerrainType.Forest:
                    if(u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.SteppeLancer){dmg=.88f;spd=.74f;}
                    else if(u.Role==RtsUnitRole.Scout){dmg=1.10f;spd=1.08f;}
                    else if(u.Role==RtsUnitRole.Archer||u.Role==RtsUnitRole.FemaleArcher||u.Role==RtsUnitRole.Crossbowman){dmg=1.06f;spd=.95f;}
                    else spd=.92f;
                    break;
                case TacticalTerrainType.MountainRoad:
                    if(u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.SteppeLancer){dmg=.84f;spd=.66f;}
                    else if(u.Role==RtsUnitRole.Pikeman||u.Role==RtsUnitRole.FemalePikeman||u.Role==RtsUnitRole.Swordsman||u.Role==RtsUnitRole.FemaleSwordsman){dmg=1.06f;spd=.86f;}
                    else spd=.82f;
                    break;
                case TacticalTerrainType.RiverBank:
                    // Only Cavalry and Siege are slowed on river banks; steppe lancers fall into
                    // the final branch.
                    if(u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.Siege){spd=.68f;dmg=.9f;}
                    else if(u.Role==RtsUnitRole.Archer||u.Role==RtsUnitRole.FemaleArcher||u.Role==RtsUnitRole.Crossbowman||u.Role==RtsUnitRole.LongbowRanger)dmg=1.08f;
                    else spd=.88f;
                    break;
                case TacticalTerrainType.ImperialRoad:
                    // Every role gains speed on the road, and mounted roles gain more.
                    spd=u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.SteppeLancer?1.15f:1.08f;
                    break;
                case TacticalTerrainType.Pass:
                    if(u.Role==RtsUnitRole.Pikeman||u.Role==RtsUnitRole.FemalePikeman||u.Role==RtsUnitRole.RoyalGuard){dmg=1.12f;spd=.9f;}
                    else if(u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.SteppeLancer){dmg=.86f;spd=.72f;}
                    else spd=.88f;
                    break;
            }
            // Sent every tick, together with 1.4 and the terrain label.
            u.ApplyTerrainReadiness(1.4f,Label(t),dmg,spd);
        }
        /// <summary>
        /// Plains and any unmatched value use the default name.
        /// </summary>
        public static string Label(TacticalTerrainType t)=>t switch{
            TacticalTerrainType.Forest=>"Rừng",TacticalTerrainType.MountainRoad=>"Sơn Đạo",
            TacticalTerrainType.RiverBank=>"Bờ Sông",TacticalTerrainType.ImperialRoad=>"Quan Đạo",
            TacticalTerrainType.Pass=>"Quan Ải",_=>"Đồng Bằng",};
    }
}
