/*
 * Manages three fixed neutral mercenary camps for the player. Initialize stores the bootstrap and
 * economy and sets the singleton, then CreateCamps spawns the camp objects. Update ticks the camps
 * in fixed 0.25 s steps and recruits when the period key is pressed. Save and restore match camps
 * by CampId.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype{public sealed class NeutralCampController:MonoBehaviour{public static NeutralCampController Instance{get;private set;}RtsBootstrap bootstrap;PlayerEconomy economy;readonly List<NeutralCamp> camps=new List<NeutralCamp>();float tickTimer;public int ControlledCamps=>camps.Count(camp=>camp!=null&&camp.IsPlayerControlled);public int TotalCamps=>camps.Count;public bool IsFactionCampControlled(RtsNeutralFaction faction){foreach(var camp in camps)if(camp!=null&&camp.NeutralFaction==faction)return camp.IsPlayerControlled;return false;}public string Status{get{if(camps.Count==0)return"No neutral camps";foreach(var camp in camps)if(camp!=null&&camp.IsPlayerControlled&&camp.RecruitCooldownRemaining<=0)return"Mercenary ready at Camp "+(camp.CampId+1)+" [.]";return"Controlled "+ControlledCamps+"/"+TotalCamps;}}
/// <summary>
/// There is no Awake, so Instance stays null until this runs.
/// </summary>
public void Initialize(RtsBootstrap owner,PlayerEconomy playerEconomy){Instance=this;bootstrap=owner;economy=playerEconomy;}
/// <summary>
/// Does nothing once any camp exists, so camps are only created once, with ids 0 to 2.
/// </summary>
public void CreateCamps(){if(camps.Count>0)return;CreateCamp(0,new Vector3(-8f,.75f,35f));CreateCamp(1,new Vector3(34f,.75f,8f));CreateCamp(2,new Vector3(-28f,.75f,-16f));}
/// <summary>
/// The id also fixes the camp's list position; names and status show id+1.
/// </summary>
void CreateCamp(int id,Vector3 position){GameObject camp=GameObject.CreatePrimitive(PrimitiveType.Cylinder);camp.name="Neutral Mercenary Camp "+(id+1);camp.transform.position=position;camp.transform.localScale=new Vector3(3.2f,.75f,3.2f);NeutralCamp marker=camp.AddComponent<NeutralCamp>();marker.Initialize(id);camps.Add(marker);}
/// <summary>
/// A long frame still yields only one 0.25 s tick, because the timer is reset rather than
/// accumulated.
/// </summary>
void Update(){tickTimer-=Time.deltaTime;if(tickTimer<=0f){tickTimer=.25f;foreach(var camp in camps)if(camp!=null)camp.Tick(.25f,bootstrap,economy);}if(Input.GetKeyDown(KeyCode.Period))RecruitFromAvailableCamp();}
/// <summary>
/// Only the first controlled camp off cooldown is tried, and its result is returned even if
/// recruiting fails.
/// </summary>
public bool RecruitFromAvailableCamp(){foreach(var camp in camps)if(camp!=null&&camp.IsPlayerControlled&&camp.RecruitCooldownRemaining<=0)return camp.TryRecruitMercenary(bootstrap,economy);GameEventLog.Instance?.Add("No captured mercenary camp is ready");return false;}
public List<SavedNeutralCamp> CaptureSaveData(){var saved=new List<SavedNeutralCamp>();foreach(var camp in camps)if(camp!=null)saved.Add(camp.CaptureSave());return saved;}
/// <summary>
/// A null or empty list changes nothing, and saved entries with no matching CampId are ignored.
/// </summary>
public void Restore(List<SavedNeutralCamp> savedCamps){if(savedCamps==null||savedCamps.Count==0)return;foreach(var saved in savedCamps)foreach(var camp in camps)if(camp!=null&&camp.CampId==saved.campId){camp.Restore(saved);break;}}
void OnDestroy(){if(Instance==this)Instance=null;}}}
