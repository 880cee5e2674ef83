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
    /// <summary>Seconds between two new jobs and how many are offered at most (state file).</summary>
    public float orderInterval;
    public int maxJobs;
    // The game's clock in the workshop: offered jobs run out, and a new one comes every orderInterval.
    public void Update()
    {
        foreach (var j in Jobs) if (j != null) j.timeToEnd -= Time.deltaTime;
        Jobs.RemoveAll(j => j == null || j.timeToEnd <= 0f);
        if (Time.time < nextOrderTime) return;
        nextOrderTime = Time.time + orderInterval;
        if (Jobs.Count < maxJobs) GenerateNewJob();
    }
    // A customer's car with one worn part of its model, paid at twice the part's price.
    public void GenerateNewJob()
    {
        var autos = Object.FindObjectOfType<CarBundleLoader>()?.GetAllAvailableCars();
        if (autos == null || autos.Count == 0) return;
        var auto = autos[Random.Range(0, autos.Count)];
        var gi = Object.FindObjectOfType<GameInventory>();
        var teile = System.Array.FindAll(Werkstattplatz.Modellteile.TryGetValue(auto.CarID, out var t) ? t : new string[0], id => gi != null && !gi.IsBody(id.Split('/')[^1]));
        var aufgabe = new JobTask { type = "Engine", subtype = "General", desc = "" };
        if (teile.Length > 0)
        {
            // The part by its place in the car: the object it sits under and its id.
            var platz = (auto.CarID + "/" + teile[Random.Range(0, teile.Length)]).Split('/')[^2..];
            aufgabe.Parts.Add(new JobPart { ID = string.Join("/", platz), Name = gi.GetItemLocalizeName(platz[1]) });
            aufgabe.desc = gi.GetItemLocalizeName(platz[1]);
            aufgabe.partsCount = 1;
        }
        int lohn = 0;
        foreach (var p in aufgabe.Parts) lohn += 2 * (gi?.GetItemPropertyCached(p.ID.Split('/')[^1])?.Price ?? 0);
        var aufgaben = new Il2CppReferenceArray<JobTask>(1);
        aufgaben[0] = aufgabe;
        AddJob(new Job { id = ++LastUId, carFile = auto.CarID, configVersion = auto.ConfigVersion, jobTasks = aufgaben, jobPartsCount = aufgabe.partsCount,
            globalCondition = Random.Range(0.4f, 0.9f), TotalPayout = lohn, timeToEnd = orderTimer });
    }
    public void DeclineJob(Job job) => Jobs.Remove(job);
    public void AddJob(Job job) => Jobs.Add(job);
    public void TakeJob(Job job) { Jobs.Remove(job); selectedJobs.Add(job); }
    public void TakeMission(Job job) => TakeJob(job);
    public void GenerateMission(int missionID) => AddJob(new Job { id = ++LastUId, IsMission = true, MissionID = missionID });
    // The job's car on its place: its parts worn to the job's condition, the asked-for parts broken.
    public void PrepareJob(CarLoader carLoader, Job job)
    {
        if (carLoader == null || job == null) return;
        job.carLoaderID = carLoader.placeNo;
        var gefragt = new System.Collections.Generic.HashSet<string>();
        foreach (var a in job.jobTasks ?? new Il2CppReferenceArray<JobTask>(0)) if (a?.Parts != null) foreach (var p in a.Parts) if (p != null) gefragt.Add(p.ID);
        foreach (var ps in carLoader.GetComponentsInChildren<PartScript>(true))
            ps.Condition = gefragt.Contains(ps.transform.parent?.name + "/" + ps.name) ? Random.Range(0.05f, 0.3f) : job.globalCondition;
    }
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
