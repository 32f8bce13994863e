/*
 * Keeps a relation record for each of three seeded rival factions: a score from -100 to +100, a
 * diplomatic status, a treaty expiry time and a per-faction action cooldown. Update runs a tick
 * every 30 seconds of game time that ends lapsed treaties and drifts scores by status. Buttons in
 * the OnGUI panel call private actions that check the cooldown, spend food and gold through
 * PlayerEconomy, roll a chance raised by the best available hero's envoy power, and report to
 * GameEventLog. Public methods look relations up by code so other systems can query status, adjust
 * scores or force AI truces and alliances through the static Instance.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RtsPrototype
{
public sealed class FactionDiplomacyController : MonoBehaviour
{
    /// <summary>
    /// Mutable per-faction record held in the list; loops and lookups change the stored entry in
    /// place.
    /// </summary>
    private sealed class Relation
    {
        public string code = "";
        public string name = "";
        public float relation;
        public DiplomaticStatus status;
        /// <summary>
        /// Time.time at which a Truce or Allied status lapses; 0 means no expiry is pending.
        /// </summary>
        public float treatyUntil;
        /// <summary>
        /// Shared by every player action on this faction except DeclareWar, so one action blocks
        /// the others until Time.time reaches it.
        /// </summary>
        public float actionCooldown;
        public int tributePaid;
        public bool jointWarRequested;
    }

    /// <summary>
    /// Set by the most recent Awake; OnDestroy clears it only if it still points to this component.
    /// </summary>
    public static FactionDiplomacyController Instance { get; private set; }
    private readonly List<Relation> relations = new List<Relation>();
    private PlayerEconomy economy;
    /// <summary>
    /// Starts at 0, so the first Update runs a tick at once.
    /// </summary>
    private float nextDecay;

    private void Awake()
    {
        Instance = this; Seed();
    }
    private void OnDestroy() { if (Instance==this) Instance=null; }
    private void Seed()
    {
        // Keeps a second call from adding duplicate factions.
        if (relations.Count>0) return;
        relations.Add(new Relation { code="wei", name="Ngụy", relation=-12f, status=DiplomaticStatus.Neutral });
        relations.Add(new Relation { code="shu", name="Thục", relation=8f, status=DiplomaticStatus.Neutral });
        relations.Add(new Relation { code="wu", name="Ngô", relation=3f, status=DiplomaticStatus.Neutral });
    }

    private void Update()
    {
        // Looked up lazily; until an economy is found, Spend fails and logs the shortage.
        if (economy==null) economy=Object.FindAnyObjectByType<PlayerEconomy>();
        if (Time.time>=nextDecay) { nextDecay=Time.time+30f; TickDiplomacy(); }
    }
    private void TickDiplomacy()
    {
        foreach (Relation r in relations)
        {
            // Only treaties with a positive expiry lapse, and they always fall back to Neutral
            // rather than any earlier status.
            if ((r.status==DiplomaticStatus.Truce || r.status==DiplomaticStatus.Allied) && r.treatyUntil>0f && Time.time>=r.treatyUntil)
            {
                r.status=DiplomaticStatus.Neutral; r.treatyUntil=0f;
                GameEventLog.Instance?.Add("Hiệp ước với "+r.name+" đã hết hiệu lực.");
            }
            // Per tick, War loses 0.6 and Allied gains 0.35; every other status, Hostile included,
            // moves 0.15 toward zero, so a Neutral score of -12 reaches 0 after 80 ticks, or 2400
            // seconds.
            if (r.status==DiplomaticStatus.War) r.relation=Mathf.Max(-100f,r.relation-0.6f);
            else if (r.status==DiplomaticStatus.Allied) r.relation=Mathf.Min(100f,r.relation+0.35f);
            else r.relation=Mathf.MoveTowards(r.relation,0f,0.15f);
        }
    }

    /// <summary>
    /// Picks the active hero with the highest Politics plus Intelligence, skipping any the office
    /// controller marks unavailable; ties keep the first found. Power weighs Politics 65% and
    /// Intelligence 35%, or is 65 with no eligible hero. It searches the scene on each call,
    /// including from OnGUI.
    /// </summary>
    private float EnvoyPower()
    {
        RtsHero best=null;
        foreach (RtsHero h in Object.FindObjectsByType<RtsHero>())
        {
            if (h==null || !h.gameObject.activeInHierarchy) continue;
            if (HeroOfficeController.Instance!=null && !HeroOfficeController.Instance.IsAvailableForService(h.HeroCode)) continue;
            if (best==null || h.Politics+h.Intelligence>best.Politics+best.Intelligence) best=h;
        }
        return best==null ? 65f : best.Politics*0.65f+best.Intelligence*0.35f;
    }

    private bool Spend(int food,int gold,string action)
    {
        if (economy!=null && economy.TrySpend(food,0,gold)) return true;
        GameEventLog.Instance?.Add("Không đủ tài nguyên để "+action+".");
        return false;
    }
    private void SendEnvoy(Relation r)
    {
        // The cooldown is checked before Spend, so nothing is paid while cooling down.
        if (Time.time<r.actionCooldown || !Spend(10,18,"phái Sứ Giả")) return;
        // With the fallback power of 65 the gain is 6 + 3.575 = 9.575, logged as +10.
        float improve=6f+EnvoyPower()*0.055f;
        r.relation=Mathf.Clamp(r.relation+improve,-100f,100f); r.actionCooldown=Time.time+25f;
        GameEventLog.Instance?.Add("SỨ GIẢ tới "+r.name+": quan hệ +"+Mathf.RoundToInt(improve)+".");
    }
    private void Tribute(Relation r)
    {
        if (Time.time<r.actionCooldown || !Spend(20,45,"Cống Nạp")) return;
        // The 45 recorded as tribute matches the gold cost; the total is only shown in the panel.
        r.relation=Mathf.Min(100f,r.relation+18f); r.tributePaid+=45; r.actionCooldown=Time.time+35f;
        GameEventLog.Instance?.Add("CỐNG NẠP "+r.name+": quan hệ +18.");
    }
    private void Alliance(Relation r)
    {
        // The cooldown, war and score checks all come before Spend, so those refusals cost nothing
        // and start no cooldown.
        if (Time.time<r.actionCooldown) return;
        if (r.status==DiplomaticStatus.War) { GameEventLog.Instance?.Add("Đang chiến tranh; phải Đình Chiến trước khi Liên Minh."); return; }
        if (r.relation<55f) { GameEventLog.Instance?.Add("Cần quan hệ >=55 để đề nghị Liên Minh với "+r.name+"."); return; }
        if (!Spend(15,35,"kết Liên Minh")) return;
        // With a score of 60 and power 65 the chance is 0.45 + 0.05 + 0.13 = 0.63, clamped to
        // 0.45–0.92. A refusal still costs the resources and takes 6 from the score.
        float chance=Mathf.Clamp(0.45f+(r.relation-55f)*0.01f+EnvoyPower()*0.002f,0.45f,0.92f);
        if (Random.value<=chance) {
            r.status=DiplomaticStatus.Allied; r.treatyUntil=Time.time+180f; r.relation=Mathf.Min(100f,r.relation+8f);
            GameEventLog.Instance?.Add("LIÊN MINH với "+r.name+" được ký kết trong 180 giây.");
        } else {
            r.relation=Mathf.Max(-100f,r.relation-6f); GameEventLog.Instance?.Add(r.name+" từ chối Liên Minh.");
        }
        r.actionCooldown=Time.time+45f;
    }
    private void Truce(Relation r)
    {
        if (Time.time<r.actionCooldown) return;
        // A truce is offered only from War or Hostile.
        if (r.status!=DiplomaticStatus.War && r.status!=DiplomaticStatus.Hostile) { GameEventLog.Instance?.Add("Không cần Đình Chiến với "+r.name+"."); return; }
        if (!Spend(25,40,"đàm phán Đình Chiến")) return;
        // Adding 100 maps the score onto 0–200; at -60 with power 65 the chance is 0.38 + 0.12 +
        // 0.1625 = 0.6625. Success lifts the score to at least 5; failure still spends and sets
        // the 40-second cooldown.
        float chance=Mathf.Clamp(0.38f+(r.relation+100f)*0.003f+EnvoyPower()*0.0025f,0.30f,0.85f);
        if (Random.value<=chance) {
            r.status=DiplomaticStatus.Truce; r.treatyUntil=Time.time+120f; r.relation=Mathf.Max(r.relation,5f);
            GameEventLog.Instance?.Add("ĐÌNH CHIẾN với "+r.name+" trong 120 giây.");
        } else GameEventLog.Instance?.Add(r.name+" bác bỏ đề nghị Đình Chiến.");
        r.actionCooldown=Time.time+40f;
    }
    private void DeclareWar(Relation r)
    {
        // No cost and no cooldown check here; repeating the declaration while at war does nothing.
        if (r.status==DiplomaticStatus.War) return;
        if (r.status==DiplomaticStatus.Allied || r.status==DiplomaticStatus.Truce)
        {
            // Breaking a treaty sets -75 before the -60 cap below. The loyalty loss reaches each
            // active hero only when HeroOfficeController exists, but the betrayal line is logged
            // either way.
            r.relation=-75f;
            // Diplomatic betrayal immediately damages internal loyalty.
            if (HeroOfficeController.Instance!=null)
                foreach (RtsHero h in Object.FindObjectsByType<RtsHero>())
                    if (h!=null && h.gameObject.activeInHierarchy)
                        HeroOfficeController.Instance.ApplyLoyaltyChange(h.HeroCode,-2f,"Phá bỏ hiệp ước");
            GameEventLog.Instance?.Add("BỘI ƯỚC: danh vọng nội bộ suy giảm.");
        }
        // Scores above -60 drop to -60, so Neutral at 8 becomes -60, while -80 stays -80.
        r.status=DiplomaticStatus.War; r.treatyUntil=0f; r.relation=Mathf.Min(r.relation,-60f);
        GameEventLog.Instance?.Add("TUYÊN CHIẾN với "+r.name+"!");
    }
    private void JointWar(Relation ally)
    {
        if (ally.status!=DiplomaticStatus.Allied) { GameEventLog.Instance?.Add("Chỉ có thể yêu cầu đồng minh cùng xuất quân."); return; }
        // Only the first other faction at war is used, in seed order. The cooldown is checked
        // after these two tests, so their messages appear even while cooling down.
        Relation enemy=relations.Find(x=>x!=ally && x.status==DiplomaticStatus.War);
        if (enemy==null) { GameEventLog.Instance?.Add("Hiện không có kẻ địch đang giao chiến để yêu cầu viện quân."); return; }
        if (Time.time<ally.actionCooldown) return;
        float chance=Mathf.Clamp(0.40f+(ally.relation-55f)*0.008f+EnvoyPower()*0.002f,0.35f,0.88f);
        // No resources are spent; a failed roll overwrites an earlier commitment with false.
        ally.jointWarRequested=Random.value<=chance; ally.actionCooldown=Time.time+50f;
        GameEventLog.Instance?.Add(ally.jointWarRequested ? ally.name+" đồng ý CÙNG ĐÁNH "+enemy.name+"." : ally.name+" từ chối tham chiến chống "+enemy.name+".");
    }
    /// <summary>
    /// An unknown code gives false here, Neutral from GetStatus and 0 from GetRelation.
    /// </summary>
    public bool IsAtWar(string factionCode)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        return r!=null && r.status==DiplomaticStatus.War;
    }
    public bool HasJointWarCommitment(string factionCode)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        return r!=null && r.status==DiplomaticStatus.Allied && r.jointWarRequested;
    }
    public string CurrentWarTargetCode()
    {
        // The first faction at war in seed order; empty string when none is.
        Relation r=relations.Find(x=>x.status==DiplomaticStatus.War);
        return r==null ? "" : r.code;
    }
    public void SetJointWarCommitment(string factionCode, bool active)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        // Sets the flag whatever the status; HasJointWarCommitment still requires Allied.
        if (r!=null) r.jointWarRequested=active;
    }
    public float GetRelation(string factionCode)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        return r==null ? 0f : r.relation;
    }
    public DiplomaticStatus GetStatus(string factionCode)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        return r==null ? DiplomaticStatus.Neutral : r.status;
    }
    public bool TryAiTruce(string factionCode,float relationGain=10f,float duration=120f)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        // AI truce skips cost, chance and cooldown, and starts only from War, not Hostile.
        if (r==null || r.status!=DiplomaticStatus.War) return false;
        r.status=DiplomaticStatus.Truce; r.treatyUntil=Time.time+duration; r.relation=Mathf.Clamp(r.relation+relationGain,-100f,100f);
        GameEventLog.Instance?.Add(r.name+" chủ động đề nghị ĐÌNH CHIẾN.");
        return true;
    }
    public bool TryAiAlliance(string factionCode,float duration=180f)
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        // The AI threshold is 45 against 55 for the player; any non-war status, Truce included,
        // can become Allied, and this restarts the treaty timer.
        if (r==null || r.status==DiplomaticStatus.War || r.relation<45f) return false;
        r.status=DiplomaticStatus.Allied; r.treatyUntil=Time.time+duration; r.relation=Mathf.Min(100f,r.relation+6f);
        GameEventLog.Instance?.Add(r.name+" chủ động đề nghị LIÊN MINH cân bằng thế lực.");
        return true;
    }
    public void AdjustRelation(string factionCode,float delta,string reason="")
    {
        Relation r=relations.Find(x=>x.code==factionCode);
        if (r==null) return;
        r.relation=Mathf.Clamp(r.relation+delta,-100f,100f);
        // With an empty reason the change is silent; the logged delta is rounded, so 0.4 shows as
        // +0.
        if (!string.IsNullOrEmpty(reason)) GameEventLog.Instance?.Add(r.name+": quan hệ "+(delta>=0f?"+":"")+Mathf.RoundToInt(delta)+" • "+reason);
    }

    private void OnGUI()
    {
        // Drawn only when both the gameplay gate and the nation_strategy window allow it.
        if (!RtsGameplayUiGate.Visible || !RtsUiWindowManager.IsVisible("nation_strategy",true)) return;
        Rect panel=new Rect(18f,110f,355f,390f); GUI.Box(panel, "NGOẠI GIAO • THẾ LỰC");
        GUI.Label(new Rect(panel.x+10,panel.y+27,panel.width-20,18f),"Sứ lực "+Mathf.RoundToInt(EnvoyPower())+" • Quan hệ -100 → +100");
        float y=panel.y+52f;
        foreach (Relation r in relations)
        {
            GUI.Box(new Rect(panel.x+8f,y,panel.width-16f,102f),GUIContent.none);
            GUI.Label(new Rect(panel.x+16,y+6,150,20),r.name+" • "+r.status);
            GUI.Label(new Rect(panel.x+16,y+27,150,18),"Quan hệ "+Mathf.RoundToInt(r.relation)+(r.tributePaid>0?" • Cống "+r.tributePaid+"V":""));
            // Greys out all six buttons while cooling down, including the declare-war button whose
            // method ignores the cooldown; reset after each row so later rows and other GUI are
            // not left disabled.
            GUI.enabled=Time.time>=r.actionCooldown;
            if (GUI.Button(new Rect(panel.x+166,y+5,82,23),RtsUiIconRegistry.ContentWithText(UiIconId.Friendly,"SỨ GIẢ","Cử sứ giả"))) SendEnvoy(r);
            if (GUI.Button(new Rect(panel.x+252,y+5,82,23),RtsUiIconRegistry.ContentWithText(UiIconId.Gold,"CỐNG NẠP","Gửi cống nạp"))) Tribute(r);
            if (GUI.Button(new Rect(panel.x+166,y+32,82,23),RtsUiIconRegistry.ContentWithText(UiIconId.Friendly,"LIÊN MINH","Đề nghị liên minh"))) Alliance(r);
            if (GUI.Button(new Rect(panel.x+252,y+32,82,23),RtsUiIconRegistry.ContentWithText(UiIconId.Confirm,"ĐÌNH CHIẾN","Đề nghị đình chiến"))) Truce(r);
            if (GUI.Button(new Rect(panel.x+166,y+59,82,23),RtsUiIconRegistry.ContentWithText(UiIconId.Enemy,"TUYÊN CHIẾN","Tuyên chiến với phe này"))) DeclareWar(r);
            if (GUI.Button(new Rect(panel.x+252,y+59,82,23),RtsUiIconRegistry.ContentWithText(UiIconId.Attack,"CÙNG ĐÁNH","Đề nghị cùng tấn công mục tiêu"))) JointWar(r);
            // Rows are 108 px apart, so three rows end at offset 52 + 324 = 376, inside the 390 px
            // panel.
            GUI.enabled=true; y+=108f;
        }
    }
}
}
