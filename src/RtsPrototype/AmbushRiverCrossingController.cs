/*
 * Polls every live RtsUnit about twice a second to apply two terrain rules. Selected infantry and
 * ranged roles that stay still in forest for 2.4 seconds become hidden in ambush, and moving or
 * leaving the forest reveals them. Units inside the river band but away from the two crossing
 * points get a terrain readiness penalty. NearestCrossing exposes the same two crossing
 * coordinates that exempt units from that penalty.
 */
using UnityEngine;

namespace RtsPrototype
{
    // Quân tinh nhuệ đứng yên trong rừng sẽ ẩn mình mai phục; quân lội sông
    // ngoài các điểm vượt sông bị chậm và kém sẵn sàng chiến đấu.
    public sealed class AmbushRiverCrossingController : MonoBehaviour
    {
        public static AmbushRiverCrossingController Instance { get; private set; }
        /// <summary>
        /// Per-unit position and stillness start time, indexed by CombatId modulo the array length;
        /// ids equal modulo 4096 share a slot.
        /// </summary>
        readonly Vector3[] lastPos = new Vector3[4096];
        readonly float[] stillSince = new float[4096];
        float nextTick;

        void Awake() { Instance = this; }
        void OnDestroy() { if(Instance==this) Instance=null; }

        void Update()
        {
            if(Time.time<nextTick)return;
            nextTick=Time.time+.55f;
            foreach(var u in Object.FindObjectsByType<RtsUnit>())
            {
                if(u==null||!u.IsAlive)continue;
                UpdateAmbush(u);
                KeepRiverCrossingsMeaningful(u);
            }
        }

        void UpdateAmbush(RtsUnit u)
        {
            var tactical=TacticalTerrainController.Instance;
            if(tactical==null)return;
            // Abs keeps negative ids in range before the modulo.
            int slot=Mathf.Abs(u.CombatId)%lastPos.Length;
            // Squared movement since the previous tick; above 0.12, about 0.35 units, the unit
            // counts as moving.
            float moved=(u.transform.position-lastPos[slot]).sqrMagnitude;
            lastPos[slot]=u.transform.position;
            bool inForest=tactical.Detect(u.transform.position)==TacticalTerrainType.Forest;
            bool trained=u.Role==RtsUnitRole.Scout||u.Role==RtsUnitRole.Swordsman||u.Role==RtsUnitRole.FemaleSwordsman||u.Role==RtsUnitRole.Archer||u.Role==RtsUnitRole.FemaleArcher||u.Role==RtsUnitRole.Crossbowman;
            if(!inForest||!trained||moved>.12f)
            {
                stillSince[slot]=Time.time;
                if(u.IsHiddenInAmbush)u.SetForestAmbush(false,1.25f,3f);
                return;
            }
            // A zero entry means the slot was never stamped, so the stillness timer starts now.
            if(stillSince[slot]<=0f)stillSince[slot]=Time.time;
            if(!u.IsHiddenInAmbush&&Time.time-stillSince[slot]>=2.4f)
            {
                // Scouts get 1.38, archers and crossbowmen 1.28, swordsmen 1.22.
                float quality=u.Role==RtsUnitRole.Scout?1.38f:u.Role==RtsUnitRole.Archer||u.Role==RtsUnitRole.FemaleArcher||u.Role==RtsUnitRole.Crossbowman?1.28f:1.22f;
                u.SetForestAmbush(true,quality,20f);
            }
        }

        void KeepRiverCrossingsMeaningful(RtsUnit u)
        {
            float side=ThreeKingdomsMapController.WorldSide;
            float bridgeZ=side*.08f;
            // The river band is centered at z = 0.08*side and at least 5 units wide each way; with
            // side 400 it is z 32 plus or minus 14.
            float distZ=Mathf.Max(5f,side*.035f);
            var p=u.transform.position;
            if(Mathf.Abs(p.z-bridgeZ)>distZ)return;
            float eastX=-side*.03f;
            float westX=side*.27f;
            // Units within 7 units in x of either crossing keep full readiness.
            if(Mathf.Abs(p.x-eastX)<7f||Mathf.Abs(p.x-westX)<7f)return;
            float quality=u.Role==RtsUnitRole.Archer||u.Role==RtsUnitRole.FemaleArcher||u.Role==RtsUnitRole.Crossbowman?.92f:.78f;
            float readiness=u.Role==RtsUnitRole.Scout?.62f:.48f;
            u.ApplyTerrainReadiness(1.1f,"Vượt Sông",quality,readiness);
        }

        public Vector3 NearestCrossing(Vector3 from)
        {
            float side=ThreeKingdomsMapController.WorldSide;
            float z=side*.08f;
            var eastCrossing=new Vector3(-side*.03f,0f,z);
            var westCrossing=new Vector3(side*.27f,0f,z);
            return (from-eastCrossing).sqrMagnitude<(from-westCrossing).sqrMagnitude?eastCrossing:westCrossing;
        }
    }
}
