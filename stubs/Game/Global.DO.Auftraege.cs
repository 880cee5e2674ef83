// Stand-in for the game's customer orders (global namespace, names D-O): the order generator and its jobs.
using UnityEngine;
using UnhollowerBaseLib;
using L = Il2CppSystem.Collections.Generic;

public class JobPart : Il2CppSystem.Object { public string ID, Name; public bool Done, Found; }
public class JobTask : Il2CppSystem.Object
{
    public string type, subtype, desc;
    public bool easyMode, Done;
    public int partsCount;
    public float IncreaseTuneValue;
    public L.List<JobPart> Parts = new L.List<JobPart>();
}
public class Job : Il2CppSystem.Object
{
    public int id, configVersion, carLoaderID, Mileage, jobPartsCount, MissionID, TotalPayout, XP, forXP, JobBonus, TaskBonus;
    public string carFile, LocalizationID;
    public float globalCondition, otherPartsCondition, oilLevel, timeToEnd;
    public bool IsMission, IsCompleted, CanDelete;
    public PaintType PaintType;
    public Il2CppReferenceArray<JobTask> jobTasks;
}
public class OrderGenerator : MonoBehaviour
{
    public L.List<Job> Jobs = new L.List<Job>(), selectedJobs = new L.List<Job>();
    public int LastUId, MaxJobSubTypes, TasksAmount;
    public float nextOrderTime, orderTimer, ChanceToEasyMode, ChanceMod;
    public Job GetJobForCarLoader(int placeNo) => selectedJobs.Find(j => j != null && j.carLoaderID == placeNo);
    public void Prepare() { foreach (var j in Jobs) if (j != null && j.id > LastUId) LastUId = j.id; foreach (var j in selectedJobs) if (j != null && j.id > LastUId) LastUId = j.id; }
    public void GenerateNewJob()
    {
        var autos = Object.FindObjectOfType<CarBundleLoader>()?.GetAllAvailableCars();
        if (autos == null || autos.Count == 0) return;
        var auto = autos[Random.Range(0, autos.Count)];
        var aufgaben = new Il2CppReferenceArray<JobTask>(1);
        aufgaben[0] = new JobTask();
        AddJob(new Job { id = ++LastUId, carFile = auto.CarID, configVersion = auto.ConfigVersion, jobTasks = aufgaben, timeToEnd = orderTimer });
    }
    public void AddJob(Job job) => Jobs.Add(job);
    public void TakeJob(Job job) { Jobs.Remove(job); selectedJobs.Add(job); }
    public void TakeMission(Job job) => TakeJob(job);
    public void GenerateMission(int missionID) => AddJob(new Job { id = ++LastUId, IsMission = true, MissionID = missionID });
    public void PrepareJob(CarLoader carLoader, Job job) { if (carLoader != null && job != null) job.carLoaderID = carLoader.placeNo; }
    public void PrepareBodyParts(Job job) { if (job?.jobTasks != null) foreach (var t in job.jobTasks) if (t?.Parts != null) foreach (var p in t.Parts) PreparePart(p); }
    public void PreparePart(JobPart part) { if (part != null) { part.Done = false; part.Found = false; } }
    public void EndJob(Job job, CarLoader carLoader)
    {
        if (job == null || !selectedJobs.Remove(job)) return;
        job.IsCompleted = true;
        GlobalData.AddPlayerMoney(job.TotalPayout);
        GlobalData.PlayerExp += job.XP;
    }
    public void CancelJob(int id) => selectedJobs.RemoveAll(j => j != null && j.id == id);
    public float GetChanceToEasyMode() => ChanceToEasyMode;
    public float GetChanceMod() => ChanceMod;
    public int GetMaxJobSubTypes() => MaxJobSubTypes;
    public int GetTasksAmount() => TasksAmount;
    public int GetExperience(Job job) => job?.XP ?? 0;
    public int CheckHowMuchJobsForMyXP() => Jobs.FindAll(j => j != null && j.forXP <= GlobalData.PlayerLevel).Count;
    public int CheckHowMuchJobsOverMyXP() => Jobs.FindAll(j => j != null && j.forXP > GlobalData.PlayerLevel).Count;
    public float GetRandomIncreaseTuneValue() => Random.Range(0f, 1f);
}
