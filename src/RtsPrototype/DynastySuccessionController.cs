/*
 * Keeps a court record for each of three hard-coded factions and checks every 8 seconds whether
 * each ruler officer, looked up through ArmyCommandStaffController, has gone from alive to missing
 * or Fallen. That transition runs a succession once: it ensures the heir exists as an officer,
 * scores heir legitimacy plus 18% of court unity into one of four statuses, then adjusts unity and
 * faction legitimacy and logs the result. Contested or CivilCrisis courts keep losing unity and
 * army morale on each check. Other systems read court unity through CourtUnity and
 * LoyaltyModifier, and political marriages raise both unity and legitimacy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Bounded dynastic layer: a ruler can be succeeded by a concrete commander
    /// from the same field command network. Legitimacy and court unity feed loyalty and factional collapse.
    /// </summary>
    public sealed class DynastySuccessionController : MonoBehaviour
    {
        private sealed class Dynasty
        {
            public string faction = ""; public string ruler = ""; public string heir = ""; public string consortFaction = "";
            public int heirLegitimacy;
            /// <summary>
            /// rulerWasAlive starts true, so a ruler officer that cannot be found at the first
            /// check triggers succession straight away.
            /// </summary>
            public float courtUnity = 75f; public bool rulerWasAlive = true;
            public SuccessionStatus status;
        }
        /// <summary>
        /// Faction keys ignore case, so "WEI" finds the wei record.
        /// </summary>
        private readonly Dictionary<string,Dynasty> dynasties = new Dictionary<string,Dynasty>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 0, so the first Update evaluates immediately.
        /// </summary>
        private float nextTick;
        private string lastEvent = "Triều chính các thế lực đang ổn định.";
        public static DynastySuccessionController Instance { get; private set; }
        private void Awake(){ Instance=this; }
        private void OnDestroy(){ if(Instance==this) Instance=null; }
        private void Start(){ Seed(); }
        private void Seed()
        {
            // The early return lets Start, Update and every public query call Seed repeatedly
            // without resetting the records.
            if(dynasties.Count>0) return;
            dynasties["wei"]=new Dynasty{faction="wei",ruler="cao_cao",heir="cao_pi",consortFaction="wei",heirLegitimacy=82,courtUnity=79,status=SuccessionStatus.HeirAppointed};
            dynasties["shu"]=new Dynasty{faction="shu",ruler="liu_bei",heir="liu_shan",consortFaction="shu",heirLegitimacy=73,courtUnity=84,status=SuccessionStatus.HeirAppointed};
            dynasties["wu"]=new Dynasty{faction="wu",ruler="sun_quan",heir="sun_deng",consortFaction="wu",heirLegitimacy=78,courtUnity=81,status=SuccessionStatus.HeirAppointed};
        }
        private void Update()
        {
            // Throttles evaluation to once per 8 seconds of game time.
            if(Time.time<nextTick) return; nextTick=Time.time+8f; Seed();
            foreach(var d in dynasties.Values) Evaluate(d);
        }
        private void Evaluate(Dynasty d)
        {
            var ruler = ArmyCommandStaffController.Instance?.FindOfficerByCode(d.ruler);
            bool alive = ruler!=null && ruler.state!=OfficerBattleState.Fallen;
            // Edge-triggered: a ruler who stays dead does not re-run succession, but a ruler who
            // is found alive again can trigger it again on a later death.
            if(d.rulerWasAlive && !alive) BeginSuccession(d);
            d.rulerWasAlive=alive;
            // Each check removes 0.6 unity (floored at 0) and 0.35 morale while the crisis status
            // persists.
            if(d.status==SuccessionStatus.Contested || d.status==SuccessionStatus.CivilCrisis)
            { d.courtUnity=Mathf.Max(0,d.courtUnity-0.6f); StandingFactionArmyController.Instance?.ReduceMorale(d.faction,0.35f); }
        }
        private void BeginSuccession(Dynasty d)
        {
            if(ArmyCommandStaffController.Instance!=null)
            {
                // An officer is ensured only for these three heir codes. Any other heir skips this
                // step but is still scored.
                if(d.heir=="cao_pi") ArmyCommandStaffController.Instance.EnsureSuccessor(d.faction,d.heir,"Tào Phi",79,68,83,82);
                else if(d.heir=="liu_shan") ArmyCommandStaffController.Instance.EnsureSuccessor(d.faction,d.heir,"Lưu Thiện",48,22,61,78);
                else if(d.heir=="sun_deng") ArmyCommandStaffController.Instance.EnsureSuccessor(d.faction,d.heir,"Tôn Đăng",76,55,82,84);
            }
            // The seeded values score wei 82 + 79×0.18 = 96.22, shu 73 + 84×0.18 = 88.12 and wu
            // 92.58, so all start as Stable. If shu unity falls to 82, its score is 87.76, which
            // gives Regency.
            float score=d.heirLegitimacy + d.courtUnity*0.18f;
            // Only Stable adds unity (capped at 100). The other branches subtract 8, 18 or 30 with
            // no floor here.
            if(score>=88f){d.status=SuccessionStatus.Stable; d.courtUnity=Mathf.Min(100,d.courtUnity+5);
                lastEvent=Name(d.heir)+" kế vị "+FactionVisualRegistry.ShortName(d.faction)+" trong ổn định.";}
            else if(score>=72f){d.status=SuccessionStatus.Regency; d.courtUnity-=8; lastEvent=FactionVisualRegistry.ShortName(d.faction)+" lập "+Name(d.heir)+" nhưng cần phụ chính.";}
            else if(score>=55f){d.status=SuccessionStatus.Contested; d.courtUnity-=18; lastEvent=FactionVisualRegistry.ShortName(d.faction)+" bùng nổ tranh chấp kế vị.";}
            else {d.status=SuccessionStatus.CivilCrisis; d.courtUnity-=30; lastEvent=FactionVisualRegistry.ShortName(d.faction)+" rơi vào khủng hoảng kế vị!";}
            // The status maps to a legitimacy change of +3 (Stable), -2 (Regency), -6 (Contested)
            // or -10 (CivilCrisis).
            float leg=d.status==SuccessionStatus.Stable?3:d.status==SuccessionStatus.Regency?-2:d.status==SuccessionStatus.Contested?-6:-10;
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(d.faction,leg,"Kế vị");
            GameEventLog.Instance?.Add("KẾ NGHIỆP: "+lastEvent);
        }
        /// <summary>
        /// Unknown factions report a neutral 70.
        /// </summary>
        public float CourtUnity(string faction){ Seed(); return dynasties.TryGetValue(faction,out var d)?d.courtUnity:70; }
        public float LoyaltyModifier(string faction)
        {
            float u=CourtUnity(faction);
            // Bands run from high to low, e.g. 85 gives 1.08, 79 gives 1.0, 45 gives 0.9 and 39
            // gives 0.78.
            return u>=80?1.08f:u>=60?1f:u>=40?0.9f:0.78f;
        }
        /// <summary>Marry/reunite selected pairs politically to mend damaged clan loyalty.</summary>
        public void ArrangePoliticalMarriage(string faction,string partnerFaction)
        {
            // Unknown factions are ignored silently.
            Seed(); if(!dynasties.TryGetValue(faction,out var d)) return;
            // Each call stacks another +6 unity and +4 heir legitimacy, both capped at 100, which
            // also raises a later succession score.
            d.consortFaction=partnerFaction; d.courtUnity=Mathf.Min(100,d.courtUnity+6); d.heirLegitimacy=Mathf.Min(100,d.heirLegitimacy+4);
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(faction,2f,"Hôn nhân chính trị");
            lastEvent=FactionVisualRegistry.ShortName(faction)+" thiết lập hôn nhân chính trị với "+FactionVisualRegistry.ShortName(partnerFaction)+".";
            GameEventLog.Instance?.Add("HÔN NHÂN: "+lastEvent);
        }
        /// <summary>
        /// Only the three heir codes have display names; any other code is shown as-is.
        /// </summary>
        private static string Name(string code)=>code=="cao_pi"?"Tào Phi":code=="liu_shan"?"Lưu Thiện":code=="sun_deng"?"Tôn Đăng":code;
        private void OnGUI()
        {
            // Drawn only when gameplay UI is visible and the nation strategy window is open.
            if(!RtsGameplayUiGate.Visible) return;
            if(!RtsUiWindowManager.IsVisible("nation_strategy",true)) return;
            Rect r=new Rect(1105,Screen.height-238,455,218); GUI.Box(r,"GIA TỘC • THẾ TỬ • KẾ NGHIỆP");
            GUI.Label(new Rect(r.x+12,r.y+27,425,35),lastEvent);
            float y=r.y+66;
            foreach(string code in new[]{"wei","shu","wu"})
            {
                var d=dynasties[code];
                GUI.Label(new Rect(r.x+12,y,300,20),FactionVisualRegistry.ShortName(code)+" • Thế tử "+Name(d.heir)+" • Triều "+Mathf.RoundToInt(d.courtUnity)+" • "+d.status);
                if(GUI.Button(new Rect(r.x+320,y-2,120,22),RtsUiIconRegistry.ContentWithText(UiIconId.Friendly,"LIÊN HÔN","Sắp xếp liên hôn chính trị")))
                {
                    // Fixed partner choice: wei pairs with wu, wu with shu, and shu with wu.
                    string other = code=="wei"?"wu":code=="wu"?"shu":"wu";
                    ArrangePoliticalMarriage(code,other);
                }
                y+=38;
            }
        }
    }
}
