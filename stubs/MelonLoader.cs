// Stand-in for the mod loader (MelonLoader): the base class, logger, folders and attribute the mod uses.
using System;
using System.IO;
using System.Reflection;
namespace MelonLoader
{
    public abstract class MelonMod
    {
        protected MelonMod()
        {
            var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info != null) MelonLogger.Name = info.Name;
        }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        /// <summary>
        /// The type and download link are dropped in this stub, while MelonLoader's attribute keeps
        /// them as SystemType and DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { Name = name; Version = version; Author = author; }
    }

    public static class MelonUtils
    {
        private static string userData;
        /// <summary>
        /// Here the running program's folder and writable, whereas MelonLoader gives the game's
        /// folder read-only.
        /// </summary>
        public static string GameDirectory = AppContext.BaseDirectory;
        public static string UserDataDirectory { get => userData ?? Path.Combine(GameDirectory, "UserData"); set => userData = value; }
    }

    // Lines look like the loader's log: "[HH:mm:ss.fff] [Name] text", warnings and errors with
    // "[WARNING]" / "[ERROR]" after the name. Each line goes to Zeile (or, with no one listening,
    // to the console) and to GameDirectory/MelonLoader/Latest.log.
    public static class MelonLogger
    {
        public static string Name = "Mod";
        public static event Action<string> Zeile;
        private static readonly object sperre = new object();

        public static void Msg(string text) => Schreiben("", text);
        public static void Warning(string text) => Schreiben("[WARNING] ", text);
        public static void Error(string text) => Schreiben("[ERROR] ", text);

        private static void Schreiben(string art, string text)
        {
            string zeile = $"[{DateTime.Now:HH:mm:ss.fff}] [{Name}] {art}{text}";
            lock (sperre)
            {
                if (Zeile == null) Console.WriteLine(zeile);
                try
                {
                    string ordner = Path.Combine(MelonUtils.GameDirectory, "MelonLoader");
                    Directory.CreateDirectory(ordner);
                    File.AppendAllText(Path.Combine(ordner, "Latest.log"), zeile + Environment.NewLine);
                }
                catch (Exception) { }
            }
            Zeile?.Invoke(zeile);
        }
    }
}
