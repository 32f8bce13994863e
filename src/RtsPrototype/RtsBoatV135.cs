/*
 * Controls one player boat: it validates water destinations, walks the boat along a waypoint list
 * each frame, shows a selection outline, counts the boat in the owner's population, pays fishing
 * income and lets tourist boats carry units. Initialize must run first, because it sets the type,
 * the economy link and the marker that the other members rely on. SetWaterDestination fills the
 * route and sets the moving flag, Update consumes the route, and StopMovementV163 or a water-edge
 * check clears it. Loading hides units in the cargo list, and Unload places them back on land
 * found by a ring search.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsBoatV135 : MonoBehaviour
    {
        public RtsBoatTypeV135 Type { get; private set; }
        /// <summary>
        /// Only tourist boats can carry units; every other type gets capacity 0, and the load and
        /// unload methods also refuse non-tourist boats by type.
        /// </summary>
        public int Capacity => Type == RtsBoatTypeV135.Tourist ? 7 : 0;
        public int CargoCount => cargo.Count;
        /// <summary>
        /// The setter toggles the outline built in Initialize; before that, only the flag changes.
        /// </summary>
        public bool IsSelected { get { return isSelected; } set { isSelected=value; if(selectionMarker!=null) selectionMarker.SetActive(value); } }
        public string DisplayName { get { return Type==RtsBoatTypeV135.Fishing?"THUYỀN BẮT CÁ":(Type==RtsBoatTypeV135.Tourist?"THUYỀN DU LỊCH":"THUYỀN CHIẾN TRUNG"); } }
        public bool IsMoving { get { return moving; } }
        public Vector3 CurrentTarget { get { return target; } }
        float RotateTowardHeadingV159(Vector3 direction)
        {
            direction.y=0f; if(direction.sqrMagnitude<.0004f)return 0f;
            Vector3 want=direction.normalized; float angle=Vector3.SignedAngle(transform.forward,want,Vector3.up);
            /* V159 arcade turn-to-face: the heading turns at a capped rate,
               with warships turning slowest. */
            float limit=(Type==RtsBoatTypeV135.Warship?120f:(Type==RtsBoatTypeV135.Fishing?260f:300f))*Time.deltaTime;
            float step=Mathf.Clamp(angle,-limit,limit);
            transform.rotation=Quaternion.AngleAxis(step,Vector3.up)*transform.rotation;
            return Mathf.Abs(angle);
        }

        /// <summary>
        /// Units in cargo stay in the scene but deactivated; Unload reactivates them and removes
        /// them from this list.
        /// </summary>
        readonly List<RtsUnit> cargo=new List<RtsUnit>();
        /* V154: each player move command gets its own route snapshot. */
        readonly List<Vector3> waterRouteV154 = new List<Vector3>();
        /// <summary>
        /// Index of the waypoint being steered to; when it runs past the list end, Update steers to
        /// target instead.
        /// </summary>
        int waterRouteIndexV154;
        /// <summary>
        /// populationRegistered makes OnDestroy release only a slot Initialize actually registered.
        /// </summary>
        bool isSelected; bool populationRegistered; Vector3 target; bool moving; GameObject selectionMarker; PlayerEconomy eco;
        /// <summary>
        /// Starts at 0, so a fishing boat earns its first catch on the first frame it is on water,
        /// then every 12 seconds.
        /// </summary>
        float fishAt;
        public void Initialize(RtsBoatTypeV135 t,PlayerEconomy e)
        {
            // Target starts at the boat's own position, so a boat that has not been commanded has
            // nowhere to go.
            Type=t; eco=e; target=transform.position; BuildSelectionMarkerV140();
            /* V140: naval units are real population participants. */
            if(eco!=null)
            {
                eco.RegisterExistingUnit(); populationRegistered=true;
                Debug.Log("[Naval V140] POP REGISTER • "+DisplayName+" • population="+eco.Population+"/"+eco.PopulationCapacity);
            }
        }
        void OnDestroy()
        {
            // Clearing the flag after release keeps the population slot from being returned twice.
            if(populationRegistered && eco!=null){eco.ReleaseUnit();populationRegistered=false;Debug.Log("[Naval V140] POP RELEASE • "+DisplayName+" • population="+eco.Population+"/"+eco.PopulationCapacity);}
        }
        void OnMouseDown(){RtsNavalCommandV135.SelectBoatV140(this);}
        void BuildSelectionMarkerV140()
        {
            if(selectionMarker!=null)return;
            // The outline is a child of the boat, so it follows the hull's movement and rotation.
            selectionMarker=new GameObject("V140 • Boat Selection");selectionMarker.transform.SetParent(transform,false);
            /* V141: rectangular boat outline that fits the actual hull. */
            float xHalf=Type==RtsBoatTypeV135.Fishing?0.72f:(Type==RtsBoatTypeV135.Tourist?0.74f:0.78f);
            float zHalf=Type==RtsBoatTypeV135.Fishing?0.58f:(Type==RtsBoatTypeV135.Tourist?0.60f:0.62f);
            // For a fishing boat, the side bars sit at x = ±0.72 and the end bars at z = ±0.58,
            // each bar 1.28 long, forming a rectangle 0.56 above the pivot.
            Vector3[] positions={new Vector3(-xHalf,.56f,0),new Vector3(xHalf,.56f,0),new Vector3(0,.56f,-zHalf),new Vector3(0,.56f,zHalf)};
            Vector3[] scales={new Vector3(.045f,.035f,1.28f),new Vector3(.045f,.035f,1.28f),new Vector3(1.28f,.035f,.045f),new Vector3(1.28f,.035f,.045f)};
            // Each bar's collider is removed so the outline adds no colliders of its own.
            for(int i=0;i<4;i++){GameObject bar=GameObject.CreatePrimitive(PrimitiveType.Cube);bar.name="Chọn";bar.transform.SetParent(selectionMarker.transform,false);bar.transform.localPosition=positions[i];bar.transform.localScale=scales[i];var c=bar.GetComponent<Collider>();if(c!=null)Destroy(c);var r=bar.GetComponent<Renderer>();if(r!=null)r.material.color=new Color(.15f,.95f,1f);}
            selectionMarker.SetActive(false);
        }
        void Update()
        {
            /* V141: fishing boats fish autonomously. Fish always arrives as Food. */
            if(Type==RtsBoatTypeV135.Fishing && Time.time>=fishAt && RtsWaterSurfaceV135.ContainsPoint(transform.position,0f)){fishAt=Time.time+12f;eco?.Add(ResourceType.Food,20);Debug.Log("[Naval V141] FISH • "+DisplayName+" • +20 Food • pos="+transform.position);}
            // Fishing income above runs even when the boat is idle; everything after this line is
            // route following.
            if (!moving) return;
            // Steers to the current waypoint, or to the final target when no route entry remains.
            Vector3 walkerTargetV155 = waterRouteIndexV154 < waterRouteV154.Count ? waterRouteV154[waterRouteIndexV154] : target;
            walkerTargetV155.y=transform.position.y;
            Vector3 toTarget = walkerTargetV155-transform.position; toTarget.y=0;
            // 2.25 is 1.5 squared, so a waypoint counts as reached within 1.5 units; advancing the
            // index takes the whole frame, with no movement.
            if (toTarget.sqrMagnitude < 2.25f)
            {
                if (waterRouteIndexV154 < waterRouteV154.Count - 1) { waterRouteIndexV154++; return; }
                moving=false;Debug.Log("[Naval V154] ARRIVED • "+DisplayName+" • pos="+transform.position+" • waypoints="+waterRouteV154.Count);return;
            }
            // Warships are slowest at 5.2 units per second, fishing boats move at 6.2 and tourist
            // boats at 6.6.
            float speed = Type==RtsBoatTypeV135.Warship ? 5.2f : (Type==RtsBoatTypeV135.Fishing ? 6.2f : 6.6f);
            Vector3 headingDirectionV159=toTarget.normalized;
            // At 2400 degrees per second the small craft face their heading almost at once;
            // warships turn at 720.
            if(headingDirectionV159.sqrMagnitude>.0004f){Quaternion want=Quaternion.LookRotation(headingDirectionV159,Vector3.up);float turnSpeed=Type==RtsBoatTypeV135.Warship?720f:2400f;transform.rotation=Quaternion.RotateTowards(transform.rotation,want,turnSpeed*Time.deltaTime);}
            // MoveTowards never overshoots, so the last step lands exactly on the waypoint.
            Vector3 step = Vector3.MoveTowards(transform.position, walkerTargetV155, speed * Time.deltaTime); step.y=transform.position.y;
            /* V163: arcade skiffs move anywhere on the reported wet surface
               and stop at its edge. */
            if(Type==RtsBoatTypeV135.Fishing || Type==RtsBoatTypeV135.Tourist)
            {
                // Small craft never leave water: the first step outside the 0.02 margin ends the
                // move and clears the route and target.
                if(RtsWaterSurfaceV135.ContainsPoint(step,.02f))transform.position=step;
                else{moving=false;waterRouteV154.Clear();waterRouteIndexV154=0;target=transform.position;Debug.Log("[Naval V163] STOP AT WATER EDGE • "+DisplayName+" • pos="+transform.position+" • rejectedNext="+step);}
                return;
            }
            // Warships get a looser margin, and a step off water is first pulled to water within 6
            // units before the move is ended.
            if(RtsWaterSurfaceV135.ContainsPoint(step,.04f))transform.position=step;
            else if(RtsWaterSurfaceV135.TryNearestWaterPoint(step,out Vector3 correctedWater,out string correctedName,6f)){transform.position=new Vector3(correctedWater.x,transform.position.y,correctedWater.z);Debug.Log("[Naval V143] WATER SEAM SNAP • "+DisplayName+" • water="+correctedName+" • pos="+transform.position);}
            else {moving=false;Debug.LogWarning("[Naval V143] MOVE STOP • "+DisplayName+" • left-water-at="+step+" • target="+target);}
        }
        /* V143: reported water surfaces are the authority for naval
           motion. A destination outside the wet surface is snapped to nearby
           water or refused instead of steering a ship onto land. */
        public bool SetWaterDestination(Vector3 p)
        {
            // point may be replaced by a snapped water point below; target is always built from
            // the final value.
            Vector3 point = p;
            bool arcadeCraftV163 = Type==RtsBoatTypeV135.Fishing || Type==RtsBoatTypeV135.Tourist;
            if(arcadeCraftV163)
            {
                // Small craft accept only destinations already on water and are never snapped.
                if(!RtsWaterSurfaceV135.ContainsPoint(point,.02f))return false;
            }
            else if(!RtsWaterSurfaceV135.ContainsPoint(point,.04f))
            {
                // Warship destinations off water are moved to the nearest water within 8 units, or
                // the command is refused.
                if(!RtsWaterSurfaceV135.TryNearestWaterPoint(point,out point,out string name,8f))return false;
                Debug.Log("[Naval V143] DESTINATION SNAP • "+DisplayName+" • water="+name+" • point="+point);
            }
            // Only x and z come from the click; the boat keeps its current height.
            target=new Vector3(point.x,transform.position.y,point.z);
            // A new command always discards the previous route, even mid-voyage.
            waterRouteV154.Clear();waterRouteIndexV154=0;
            /* V162: arcade craft go directly to a point inside the water surface. */
            if(arcadeCraftV163){ waterRouteV154.Add(target); }
            else
            {
                /* V154: build a water-only lane. */
                if(!RtsWaterSurfaceV135.TryBuildWaterRouteV154(transform.position,target,waterRouteV154))
                {
                    /* If no route is found, head straight for the target. */
                    waterRouteV154.Add(target);
                }
            }
            /* V163: yaw is assigned by the next Update frame. */
            for(int i=0;i<waterRouteV154.Count;i++)
                waterRouteV154[i]=new Vector3(waterRouteV154[i].x,transform.position.y,waterRouteV154[i].z);
            // Movement starts only after the route is fully built and flattened to the boat's
            // height.
            moving=true;
            // The bearing is computed only for the log line that follows; rotation happens in
            // Update.
            float desiredBearingV162=(target-transform.position).sqrMagnitude>.0004f?Mathf.Abs(Vector3.SignedAngle(transform.forward,(target-transform.position).normalized,Vector3.up)):0f;
            Debug.Log("[Naval V162] ARCADE MOVE • "+DisplayName+" • headingDelta="+desiredBearingV162.ToString("0.0")+" • anyDirection="+(arcadeCraftV163?"ON":"OFF")+" • instantTurn="+(arcadeCraftV163?"ON":"OFF"));
            Debug.Log("[Naval V154] MOVE START • "+DisplayName+" • from="+transform.position+" • target="+target+" • routeWaypoints="+waterRouteV154.Count);
            return true;
        }
        public void StopMovementV163(string reason)
        {
            // Calling this on an idle boat does nothing and writes no log.
            if(!moving)return;
            moving=false;waterRouteV154.Clear();waterRouteIndexV154=0;target=transform.position;
            Debug.Log("[Naval V163] STOP • "+DisplayName+" • reason="+reason+" • pos="+transform.position);
        }
        /// <summary>
        /// Scans active player units within 22 units, nearest first, until capacity; Unity's
        /// default search skips inactive objects, so units already aboard are not found again.
        /// </summary>
        public int LoadNearby(){if(Type!=RtsBoatTypeV135.Tourist)return 0;int moved=0;foreach(var u in FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.IsAlive&&u.Team==RtsTeam.Player&&Vector3.Distance(u.transform.position,transform.position)<=22).OrderBy(u=>Vector3.Distance(u.transform.position,transform.position))){if(cargo.Count>=Capacity)break;if(cargo.Contains(u))continue;cargo.Add(u);u.gameObject.SetActive(false);moved++;}Debug.Log("[Naval V157] EMBARK NEARBY • "+DisplayName+" • added="+moved+" • cargo="+cargo.Count+"/"+Capacity);return moved;}
        /// <summary>
        /// Only active, living player units from the given set within 28 units are taken, nearest
        /// first; farther ones are skipped without stopping the loop.
        /// </summary>
        public int LoadSelectedNearby(IEnumerable<RtsUnit> units){if(Type!=RtsBoatTypeV135.Tourist||units==null)return 0;int moved=0;foreach(var u in units.Where(u=>u!=null&&u.IsAlive&&u.Team==RtsTeam.Player&&u.gameObject.activeInHierarchy).OrderBy(u=>Vector3.Distance(u.transform.position,transform.position))){if(cargo.Count>=Capacity)break;if(cargo.Contains(u)||Vector3.Distance(u.transform.position,transform.position)>28)continue;cargo.Add(u);u.gameObject.SetActive(false);moved++;}Debug.Log("[Naval V157] EMBARK SELECTED • "+DisplayName+" • added="+moved+" • cargo="+cargo.Count+"/"+Capacity);return moved;}
        public int Unload()
        {
            if(Type!=RtsBoatTypeV135.Tourist||cargo.Count==0)return 0;
            // Without land nearby, nothing is unloaded and cargo is left unchanged.
            if(!TryFindLandUnloadAnchorV141(out Vector3 unloadAnchorV141)){Debug.LogWarning("[Naval V141] UNLOAD REJECT • "+DisplayName+" • reason=NO_NEARBY_LAND");return 0;}
            int n=0;
            // Walking backwards lets RemoveAt run without shifting entries not yet visited.
            for(int i=cargo.Count-1;i>=0;i--)
            {
                var u=cargo[i];
                if(u==null){cargo.RemoveAt(i);continue;}
                // Units fill a three-wide grid behind the anchor: n=0..2 get x offsets of -2.2, 0
                // and 2.2 at z 0, and n=4 gets x 0 at z 2.2.
                Vector3 p=unloadAnchorV141+new Vector3((n%3-1)*2.2f,0,(n/3)*2.2f);
                if(UnityEngine.AI.NavMesh.SamplePosition(p,out UnityEngine.AI.NavMeshHit h,4,UnityEngine.AI.NavMesh.AllAreas))p=h.position;
                // A slot still on water leaves that unit aboard; n does not advance, so the next
                // unit tries the same slot.
                if(RtsWaterSurfaceV135.ContainsPoint(p,.1f))continue;
                cargo.RemoveAt(i);u.transform.position=p;u.gameObject.SetActive(true);n++;
            }
            Debug.Log("[Naval V141] UNLOAD • "+DisplayName+" • count="+n+" • remaining="+cargo.Count+"/"+Capacity+" • land="+unloadAnchorV141);
            return n;
        }
        /* V141: tourist disembarkation must put cargo on nearby ground.
           Scan an expanding ring outside the hull and use the navmesh point. */
        bool TryFindLandUnloadAnchorV141(out Vector3 anchor)
        {
            // On failure, anchor is left at the boat's own position.
            anchor=transform.position;
            for(int ring=0; ring<5; ring++)
            {
                // Five rings at radii 10, 15, 20, 25 and 30, each sampled at 16 points 22.5
                // degrees apart, up to 80 probes nearest first.
                float radius=10f+ring*5f;
                for(int step=0; step<16; step++)
                {
                    float angle=step*Mathf.PI*2f/16f;
                    Vector3 sample=transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius;
                    if(RtsWaterSurfaceV135.ContainsPoint(sample,.25f))continue;
                    // Both the probe and its navmesh point must lie off water, so a navmesh hit
                    // that slides back into water is rejected.
                    if(UnityEngine.AI.NavMesh.SamplePosition(sample,out UnityEngine.AI.NavMeshHit hit,5,UnityEngine.AI.NavMesh.AllAreas) && !RtsWaterSurfaceV135.ContainsPoint(hit.position,.1f))
                    { anchor=hit.position; return true; }
                }
            }
            return false;
        }
    }
}
