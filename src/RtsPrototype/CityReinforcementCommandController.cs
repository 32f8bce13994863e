/*
 * Sends player troops to defend the city while the city alarm is raised, either automatically from
 * Update or when DispatchReinforcements is called directly. A single live instance is exposed
 * through Instance, and the auto setting is saved in PlayerPrefs. A dispatch picks a threat point,
 * chooses up to ten nearby combat units by role priority and distance, and spreads them around
 * that point.
 */
using System.Linq; using System.Collections.Generic; using UnityEngine;

namespace RtsPrototype {
public sealed class CityReinforcementCommandController : MonoBehaviour {
    public static CityReinforcementCommandController Instance { get; private set; }
    public bool AutoReinforce { get; private set; } = true;
    public int LastDispatched { get; private set; }
    /// <summary>
    /// nextDispatch starts at zero, so this reads zero until the first dispatch.
    /// </summary>
    public float CooldownRemaining => Mathf.Max(0f,nextDispatch-Time.time);

    float nextDispatch; bool previousAlarm; public string LastOrder{get;private set;}="Chưa có quân lệnh";
    /// <summary>
    /// The saved setting defaults to 1, meaning on, and any nonzero value counts as on.
    /// </summary>
    void Awake(){Instance=this;AutoReinforce=PlayerPrefs.GetInt("RTS.CityDefense.AutoReinforce",1)!=0;}
    void OnDestroy(){if(Instance==this)Instance=null;}
    void Update(){
        bool alarm=RtsBuilding.CityAlarmActive;
        // Dispatches at once when the alarm first rises, ignoring the cooldown, then again each
        // time the 12-second cooldown ends while the alarm stays up.
        if(AutoReinforce && alarm && (!previousAlarm || Time.time>=nextDispatch)) DispatchReinforcements();
        previousAlarm=alarm;
    }
    public void ToggleAutoReinforce(){AutoReinforce=!AutoReinforce;PlayerPrefs.SetInt("RTS.CityDefense.AutoReinforce",AutoReinforce?1:0);PlayerPrefs.Save();GameEventLog.Instance?.Add("Tự điều viện quân: "+(AutoReinforce?"BẬT":"TẮT"));}

    public int DispatchReinforcements() {
        if(!RtsBuilding.CityAlarmActive){LastOrder="Không có báo động";LastDispatched=0;return 0;}
        Vector3 threat;
        if(!StrategicMapController.TryGetRecentAttackPosition(out threat,12f)) {
            // If no recent attack point is found, the living player gate with the least health is
            // used.
            var gate=Object.FindObjectsByType<RtsBuilding>().Where(b=>b!=null&&b.Team==RtsTeam.Player&&b.IsAlive&&b.Type==RtsBuildingType.Gate).OrderBy(b=>b.Health).FirstOrDefault();
            if(gate==null){LastOrder="Không xác định được mặt trận";LastDispatched=0;return 0;}
            threat=gate.transform.position;
        }
        var militaryBases=Object.FindObjectsByType<RtsBuilding>().Where(b=>b!=null&&b.Team==RtsTeam.Player&&b.IsAlive&&!b.IsUnderConstruction&&(b.Type==RtsBuildingType.Barracks||b.Type==RtsBuildingType.Stable||b.Type==RtsBuildingType.Armory||b.Type==RtsBuildingType.TownCenter)).ToList();
        // 225 is 15 squared, so only units within 15 units of a finished military building
        // qualify, unless no such building exists.
        var eligible=Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Player&&u.IsAlive&&!u.IsGarrisoned&&u.Role!=RtsUnitRole.Worker&&u.Role!=RtsUnitRole.Siege).Where(u=>militaryBases.Count==0||militaryBases.Any(b=>(u.transform.position-b.transform.position).sqrMagnitude<=225f)).OrderByDescending(u=>ResponsePriority(u.Role,threat)).ThenBy(u=>(u.transform.position-threat).sqrMagnitude).Take(10).ToList();
        int count=0;
        foreach(var unit in eligible) {
            // Steps of 137.5° spread units around the point, and radii cycle through 3.2, 3.85 and
            // 4.5; for example, the second unit goes at 137.5° and 3.85.
            float angle=count*137.5f*Mathf.Deg2Rad; float ring=3.2f+(count%3)*0.65f;
            Vector3 dest=threat+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*ring;
            unit.TacticalMoveTo(dest);count++;
        }
        // The cooldown restarts even when no unit was sent.
        LastDispatched=count; nextDispatch=Time.time+12f; LastOrder=count>0?"Viện quân tới mặt trận: "+count:"Không còn quân dự bị";
        if(count>0)GameEventLog.Instance?.Add("QUÂN LỆNH: Điều "+count+" quân dự bị tới mặt thành bị công kích.");
        return count;
    }

    /// <summary>
    /// Roles not listed get the lowest score, 50.
    /// </summary>
    static int ResponsePriority(RtsUnitRole role, Vector3 threat) { return role==RtsUnitRole.Cavalry||role==RtsUnitRole.SteppeLancer?100:role==RtsUnitRole.RoyalGuard?90:role==RtsUnitRole.Pikeman||role==RtsUnitRole.FemalePikeman?85:role==RtsUnitRole.Swordsman||role==RtsUnitRole.FemaleSwordsman?80:role==RtsUnitRole.Crossbowman?72:role==RtsUnitRole.LongbowRanger?70:role==RtsUnitRole.Archer||role==RtsUnitRole.FemaleArcher?68:50; }
}
}
