using System.Net.Http;
using Il2CppCMS.Customer;
using Il2CppDG.Archie;
using Il2CppDG.Menu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInventory;
using Il2CppLocationSelection.Menu;
using Il2CppRewired;
using Il2CppSPG.Player;
using Il2CppSPG.Reporting;
using Il2CppSPG.UI;
using Il2CppSPG.UI.Other;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
}
