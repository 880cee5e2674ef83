// Stand-in for the game's own types in the global namespace: plain state holders.
using UnityEngine;
public class CarLoader : MonoBehaviour { }
public class PartScript : MonoBehaviour { }
public class BaseItem { }
public class Item : BaseItem { }
public class GroupItem : BaseItem { }
public class GameInventory : MonoBehaviour { }
public class CarPart { }
public class Warehouse : MonoBehaviour { }
public class NewCarData { }
public class OrderGenerator : MonoBehaviour { }
public class Job { }
public class Inventory : MonoBehaviour { }
public enum CarPlace { }
public class UpgradeSystem { }
public class FluidData { }
public class CarsIdWithConfig { }
public class Upgrade { }
public class PartProperty { }
public class Junk { }
public enum CarFluidType { }
public class ProfileData { }
public class LicensePlatesData { }
public class GameScript : MonoBehaviour { }
public class CarInputManager : MonoBehaviour { }
public enum CarFrom { }
public enum UpgradeType { Bar, Garage }
public class ShopListItemDataEx { }
public class RaceTrackManager : MonoBehaviour { }
public class ProfileManager : MonoBehaviour { }
public class NewListInventoryItemWrapper { }
public class GameDataManager { }
public class FreeTrackManager : MonoBehaviour { }
public class FluidsData { }
public class CarBundleLoader : MonoBehaviour { }
