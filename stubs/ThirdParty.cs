// Stand-ins for VehiclePhysics, Rewired and Steamworks: the few members the mod calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnhollowerBaseLib;
namespace VehiclePhysics
{
    public static class Channel { public const int Vehicle = 0, Input = 1; }
    public static class VehicleData { public const int Speed = 0, GearboxGear = 1, EngineRpm = 2, EngineLimiter = 3, AbsEngaged = 4, TcsEngaged = 5, EscEngaged = 6; }
    public static class InputData { public const int Throttle = 0, Brake = 1; }
    public class DataBus : Il2CppSystem.Object
    {
        public readonly int[,] werte = new int[2, 8];
        public int Get(int kanal, int wert) => werte[kanal, wert];
    }
    public class VehicleBase : UnityEngine.MonoBehaviour
    {
        public class WheelState : Il2CppSystem.Object
        {
            public bool steerable, grounded;
            public UnityEngine.Vector2 tireSlip;
            public float brakeTorque, driveTorque;
        }
        public DataBus data = new DataBus();
        public Il2CppReferenceArray<WheelState> wheelState = new Il2CppReferenceArray<WheelState>(0);
        public Il2CppReferenceArray<Wheel> wheels = new Il2CppReferenceArray<Wheel>(0);
    }
    public class VPVehicleController : VehicleBase
    {
        public Engine engine = new Engine();
        public Gearbox gearbox = new Gearbox();
        public Differential differential = new Differential();
        public TractionControl tractionControl = new TractionControl();
        public StabilityControl stabilityControl = new StabilityControl();
    }
    public class Engine : Il2CppSystem.Object { public bool rpmLimiter; public float rpmLimiterMax, maxRpm, maxRpmTorque, peakRpm, peakRpmTorque; }
    public class Gearbox : Il2CppSystem.Object
    {
        public enum Type { Manual, Automatic }
        public Type type;
        public bool autoShift;
        public float automaticGearUpRevs, autoShiftUpRevs;
        public Il2CppStructArray<float> forwardGearRatios = new Il2CppStructArray<float>(0);
    }
    public class Differential : Il2CppSystem.Object { public float gearRatio; }
    public class TractionControl : Il2CppSystem.Object { public bool enabled; }
    public class StabilityControl : Il2CppSystem.Object { public bool enabled; }
    public class TireFriction : Il2CppSystem.Object
    {
        public class Settings : Il2CppSystem.Object { public UnityEngine.Vector2 adherent, peak, limit; }
        public Settings settings;
        public string model = "";
    }
    public class Wheel : Il2CppSystem.Object
    {
        public float grip, radius;
        public TireFriction tireFriction;
    }
}
namespace Rewired
{
    public class Controller : Il2CppSystem.Object { public bool enabled = true; }
    public class Keyboard : Controller { }
    public class Mouse : Controller { }
    public static class ReInput
    {
        public class ControllerHelper : Il2CppSystem.Object
        {
            public Keyboard Keyboard = new Keyboard();
            public Mouse Mouse = new Mouse();
        }
        /// <summary>
        /// Starts true in this stub, unlike Rewired, where it is false until Rewired has
        /// initialized.
        /// </summary>
        public static bool isReady = true;
        public static ControllerHelper controllers = new ControllerHelper();
    }
}
namespace Steamworks
{
    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;
        public PublishedFileId_t(ulong id) { m_PublishedFileId = id; }
    }
    // Steam keeps the subscriptions across starts: Workshop/abos.txt in the start's folder (one id a
    // line) and each item's download folder Workshop/ID beside it, whose files can be put there by hand.
    public static class SteamUGC
    {
        public static readonly List<PublishedFileId_t> Abos = new List<PublishedFileId_t>();
        static string Ordner => Path.Combine(MelonLoader.MelonUtils.GameDirectory, "Workshop");
        static void Lesen()
        {
            Abos.Clear();
            string datei = Path.Combine(Ordner, "abos.txt");
            if (File.Exists(datei)) foreach (var z in File.ReadAllLines(datei)) if (ulong.TryParse(z, out ulong id)) Abos.Add(new PublishedFileId_t(id));
        }
        public static uint GetNumSubscribedItems() { lock (Abos) { Lesen(); return (uint)Abos.Count; } }
        public static uint GetSubscribedItems(Il2CppStructArray<PublishedFileId_t> ids, uint max)
        {
            lock (Abos)
            {
                int n = System.Math.Min(System.Math.Min((int)max, Abos.Count), ids?.Length ?? 0);
                for (int i = 0; i < n; i++) ids[i] = Abos[i];
                return (uint)n;
            }
        }
        /// <summary>
        /// The folder-length argument is ignored and the time stamp is always 0 in this stub,
        /// unlike Steam, which reports when the item was installed.
        /// </summary>
        public static bool GetItemInstallInfo(PublishedFileId_t id, out ulong groesse, out string ordner, uint ordnerLaenge, out uint zeit)
        {
            ordner = Path.Combine(Ordner, id.m_PublishedFileId.ToString()); zeit = 0;
            groesse = Directory.Exists(ordner) ? (ulong)new DirectoryInfo(ordner).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
            return Directory.Exists(ordner);
        }
        /// <summary>
        /// This stub subscribes at once, makes the empty folder and returns nothing, unlike Steam,
        /// which returns a call handle and downloads the item later.
        /// </summary>
        public static void SubscribeItem(PublishedFileId_t id)
        {
            lock (Abos)
            {
                Lesen();
                if (Abos.Contains(id)) return;
                Abos.Add(id);
                Directory.CreateDirectory(Path.Combine(Ordner, id.m_PublishedFileId.ToString()));
                File.AppendAllText(Path.Combine(Ordner, "abos.txt"), id.m_PublishedFileId + "\n");
            }
        }
    }
}
