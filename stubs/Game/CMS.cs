// Stand-in for the game's own types in the CMS.* namespaces: plain state holders.
namespace CMS.UI { public enum WindowID { None } }
namespace CMS.UI.Windows
{
    public class RepairPartWindow : UnityEngine.MonoBehaviour { }
    public class ShopListWindow : UnityEngine.MonoBehaviour { }
    public class TuneWindow : UnityEngine.MonoBehaviour { }
    public class WheelsAlignmentWindow : UnityEngine.MonoBehaviour { }
    public class ShopBuyWindow : UnityEngine.MonoBehaviour { }
    public class LampAlignmentWindow : UnityEngine.MonoBehaviour { }
    public class ItemsExchangeWindow : UnityEngine.MonoBehaviour { }
}
namespace CMS.UI.Logic.Scrap { public class ScrapUpgrade : UnityEngine.MonoBehaviour { } }
namespace CMS.Managers { public class PaintshopManager : UnityEngine.MonoBehaviour { } }
namespace CMS.UI.Logic.Tabs.CarInfo { public class CarSummaryTab : UnityEngine.MonoBehaviour { } }
namespace CMS.Containers { public class ShopListItemDataEx { } public class ChoosePartDownItem { } }
namespace CMS.UI.Logic.Shop { public class PartsPageManager : UnityEngine.MonoBehaviour { } public class ShopItem : UnityEngine.MonoBehaviour { } public class ShopOption { } }
namespace CMS.UI.Logic.Tune { public class GearboxSlider : UnityEngine.MonoBehaviour { } public class TuningBar : UnityEngine.MonoBehaviour { } }
namespace CMS.UI.Helpers { public static class CarInfoPartsHelper { } public static class ItemHelper { } }
namespace CMS.UI.Controls { public class Slider : UnityEngine.MonoBehaviour { } }
namespace CMS.Platforms { public class PlatformManager { } }
namespace CMS.Helpers { public static class AuctionHelper { } }
namespace CMS.UI.Windows.Base { public class Window : UnityEngine.MonoBehaviour { } }
namespace CMS.UI.Windows
{
    public class WarehouseWindow : Base.Window { }
    public class WarehouseChangeWindow : Base.Window { }
    public class ParkingManagementWindow : Base.Window { }
}
namespace CMS.UI.Logic.Auction { public class AuctionBidding : UnityEngine.MonoBehaviour { } }
