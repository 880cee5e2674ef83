using System.Net.Http;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace CMS21_Multiplayer
{
}
