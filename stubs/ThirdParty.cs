// Stand-ins for VehiclePhysics, Rewired and Steamworks: the few members the mod calls.
namespace VehiclePhysics { public class VehicleBase : UnityEngine.MonoBehaviour { public class WheelState { } } public class VPVehicleController : VehicleBase { } public class Wheel { } }
namespace Rewired { public static class ReInput { } }
namespace Steamworks { public struct PublishedFileId_t { } public static class SteamUGC { } }
