// The start's part of the player in the game: fetch, park and sell cars, buy a junkyard car, take
// and finish customer jobs, renew parts (of a car or the stand's engine), take a car's or the stand's engine's
// parts off, shop, sell, paint, align and save, each through the game's own calls; and the game's clock
// that makes customer jobs in the workshop. What the game shows goes to the log.
using System;
using System.Linq;
using UnhollowerRuntimeLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beispiel
{
    public partial class Start
    {
        /// <summary>
        /// Name of the last scene passed to SzeneDesSpiels. Spieluhr runs only while it equals
        /// "garage", so before the first scene no jobs are made.
        /// </summary>
        private string szeneJetzt = "";

        /// <summary>
        /// The same log is filled by the MelonLogger handler and copied and cleared by Log().
        /// Taking the lock keeps these from interleaving.
        /// </summary>
        private void Melden(string zeile) { lock (log) log.Add("Spiel: " + zeile); }

        // Loading the workshop loads the save's bought skills too.
        private void SzeneDesSpiels(string name)
        {
            // The scene is recorded first so Spieluhr sees it. If GarageLoader.instance is null,
            // nothing is loaded.
            szeneJetzt = name;
            if (name == "garage") GarageLoader.instance?.Load();
        }

        // In the workshop the game's clock runs the customer jobs: new ones come, old ones run out.
        private void Spieluhr()
        {
            // Outside the workshop no OrderGenerator is searched for and the clock does nothing.
            var og = szeneJetzt == "garage" ? Object.FindObjectOfType<OrderGenerator>() : null;
            if (og == null) return;
            // A job counts as new when its id is above the LastUId read before this Update. With
            // LastUId 7, a job 8 made now is reported, and an older job 5 still listed is not.
            int vorher = og.LastUId;
            og.Update();
            // Only the first task's description of each new job is shown.
            foreach (var j in og.Jobs)
                if (j != null && j.id > vorher) Melden($"Auftrag {j.id} angeboten - {j.carFile}: {j.jobTasks?[0]?.desc}, {j.TotalPayout} CR");
        }

        private static CarLoader AmPlatz(string platz)
        {
            var l = CarLoaderPlaces.Get()?.carLoaders;
            // The place text is an index into the loaders. A place counts as taken only if its
            // loader exists and has a non-empty carToLoad; an empty carToLoad is treated as no
            // car.
            int i = int.Parse(platz);
            var car = l != null && i >= 0 && i < l.Length ? l[i] : null;
            return car != null && !string.IsNullOrEmpty(car.carToLoad) ? car : throw new ArgumentException("Auf Platz " + platz + " steht kein Auto.");
        }

        /// <summary>
        /// Returns the first object of type T in the scene, or throws with the given name.
        /// </summary>
        private static T Da<T>(string was) where T : Object => Object.FindObjectOfType<T>() ?? throw new ArgumentException(was + " gibt es nur in der Werkstatt.");

        private static GameObject Staendermotor() =>
            Da<EngineStandLogic>("Der Motorstaender").engineGameObject ?? throw new ArgumentException("Auf dem Motorstaender steht kein Motor.");

        /// <summary>
        /// Compares the id's string form with the argument, so "12" finds job 12 but "012" does
        /// not.
        /// </summary>
        private static Job Auftrag(Il2CppSystem.Collections.Generic.List<Job> liste, string id) =>
            liste.Find(j => j != null && j.id.ToString() == id) ?? throw new ArgumentException("Kein Auftrag " + id + ".");

        // The car drives off its place.
        private static void Wegfahren(CarLoader car)
        {
            // The slot is cleared before the object is destroyed, and Werkstattplatz.Merken runs
            // after both, when the place is already empty.
            CarLoaderPlaces.Get().carLoaders[car.placeNo] = null;
            Object.Destroy(car.gameObject);
            Werkstattplatz.Merken();
        }

        // The car of car-park place nr onto the free workshop place; answers that place.
        private int Holen(string nr)
        {
            var fenster = Da<CMS.UI.Windows.ParkingManagementWindow>("Das Parkhaus");
            // Records which of places 0 to 8 are free before the move. The first of them occupied
            // afterwards is where the car went: with 2 and 5 free and the car on 2, the result is
            // 2.
            var frei = Enumerable.Range(0, 9).Where(i => !CMS.Managers.CarPlaceManager.GetPlaceIsOccupied(i)).ToList();
            fenster.currentSelectedSourceIndex = int.Parse(nr);
            fenster.MoveCarFromParking();
            int da = frei.FirstOrDefault(i => CMS.Managers.CarPlaceManager.GetPlaceIsOccupied(i), -1);
            // -1 covers both an empty car-park slot and no free place.
            if (da < 0) throw new ArgumentException("Nichts geholt: Parkplatz " + nr + " leer oder kein Platz frei.");
            Melden($"{AmPlatz(da.ToString()).carToLoad} aus dem Parkhaus auf Platz {da}");
            return da;
        }

        private void Spielzug(string wort, string arg)
        {
            // og is null outside the workshop. auftrag, ablehnen, abgeben and absagen rely on it,
            // and a word not listed here does nothing.
            var og = Object.FindObjectOfType<OrderGenerator>();
            switch (wort)
            {
                case "holen": Holen(arg); break;
                case "parken":
                    var geparkt = AmPlatz(arg);
                    var weg = Da<NotificationCenter>("Das Parkhaus").MoveCarToParking(geparkt);
                    // Runs the game's move coroutine to its end within this call.
                    while (weg.MoveNext()) { }
                    // A car the car park took has an empty carToLoad. If it is still set, the car
                    // stays on its place and the park is reported full.
                    bool voll = !string.IsNullOrEmpty(geparkt.carToLoad);
                    if (!voll) Wegfahren(geparkt);
                    Melden("Platz " + arg + (voll ? ": Parkhaus voll" : " ins Parkhaus gefahren"));
                    break;
                case "abnehmen":
                    var ab = AmPlatz(arg);
                    // Loops over a copy of the parts and takes off, by name, each part with a
                    // handle that is still mounted.
                    foreach (var k in ab.GetCarParts().ToArray()) if (k?.handle != null && !k.Unmounted) ab.TakeOffCarPart(k.name);
                    Melden($"Karosserie von Platz {arg} abgenommen");
                    break;
                case "autokauf":
                    // Looks among the junkyard's cars for the first whose file equals the argument
                    // exactly. Outside the Junkyard scene schrottplatz is null and this throws.
                    var auto = schrottplatz?.GetComponentsInChildren<CarLoader>().FirstOrDefault(c => c.carToLoad == arg)
                        ?? throw new ArgumentException("Kein " + arg + " auf dem Schrottplatz.");
                    GameScript.Get().BuyCar(auto);
                    // BuyCar emptying carToLoad is read as a successful purchase.
                    Melden(string.IsNullOrEmpty(auto.carToLoad) ? arg + " gekauft, steht im Parkhaus" : arg + " nicht gekauft");
                    break;
                case "auftrag":
                    var job = Auftrag(og.Jobs, arg);
                    int platz = CMS.Managers.CarPlaceManager.GetFreeCarLoaderIndex();
                    // The free place is checked before TakeJob, so no job is taken without room
                    // for its car.
                    if (platz < 0) throw new ArgumentException("Kein Platz frei.");
                    og.TakeJob(job);
                    // The customer car is set up from the job's file and config. It gets random
                    // wheel and headlamp alignment before PrepareJob sees it.
                    var kunde = Werkstattplatz.Aufstellen(new NewCarData { carToLoad = job.carFile, configVersion = job.configVersion, customerCar = true }, platz);
                    kunde.SetRandomWheelsAlignment(); kunde.SetRandomHeadlampAlignment();
                    og.PrepareJob(kunde, job);
                    Melden($"Auftrag {job.id} genommen - {job.carFile} auf Platz {platz}");
                    break;
                case "ablehnen": og.DeclineJob(Auftrag(og.Jobs, arg)); break;
                case "erneuern":
                    // "erneuern motor": the engine on the engine stand, whose missing parts are fitted too.
                    bool motor = arg == "motor";
                    var wo = motor ? Staendermotor() : AmPlatz(arg).gameObject;
                    int neu = 0;
                    foreach (var ps in wo.GetComponentsInChildren<PartScript>(true))
                    {
                        // On the stand, unmounted parts are first fitted and then renewed and
                        // counted whatever their condition. Otherwise parts at condition 1 or
                        // above are skipped. For example, 3 loose and 2 worn parts give 5.
                        // Inactive children are included.
                        if (motor && ps.IsUnmounted) ps.FastMount(); else if (ps.Condition >= 1f) continue;
                        ps.SetConditionNormal(); neu++;
                    }
                    Melden($"{(motor ? "Motorstaender" : "Platz " + arg)}: {neu} Teile erneuert");
                    break;
                case "abbauen":
                    // "abbauen motor": every part off the engine on the engine stand, into the inventory; the block stays.
                    // "abbauen N": every part off the car on workshop place N.
                    bool staender = arg == "motor";
                    // The mounted parts are collected in full before any come off, so the count
                    // reported is exactly that list.
                    var dran = (staender ? Staendermotor() : AmPlatz(arg).gameObject).GetComponentsInChildren<PartScript>(true).Where(ps => !ps.IsUnmounted).ToList();
                    foreach (var ps in dran) ps.FastUnmount();
                    Melden($"{(staender ? "Motorstaender" : "Platz " + arg)}: {dran.Count} Teile abgebaut");
                    break;
                case "autoverkauf":
                    // A car of a workshop place, or of the car park (it comes onto a free place first), goes
                    // for the value that the game's sale sheet gives it.
                    var verkauft = AmPlatz(arg.StartsWith("parkhaus ") ? Holen(arg.Substring(9)).ToString() : arg);
                    if (verkauft.customerCar) throw new ArgumentException("Ein Kundenauto verkauft man nicht.");
                    // Uses the first CarSummaryTab among all loaded objects, inactive ones
                    // included. Its sellPrice is filled before the car is removed and is then
                    // credited.
                    var blatt = Resources.FindObjectsOfTypeAll(Il2CppType.Of<CMS.UI.Logic.Tabs.CarInfo.CarSummaryTab>())[0].Cast<CMS.UI.Logic.Tabs.CarInfo.CarSummaryTab>();
                    blatt.SetupForSell(verkauft);
                    Wegfahren(verkauft);
                    GlobalData.AddPlayerMoney(blatt.sellPrice);
                    Melden($"{verkauft.carToLoad} von Platz {verkauft.placeNo} verkauft für {blatt.sellPrice} CR");
                    break;
                case "abgeben": case "absagen":
                    var wagen = AmPlatz(arg);
                    var fertig = og.GetJobForCarLoader(wagen.placeNo) ?? throw new ArgumentException("Auf Platz " + arg + " steht kein Auftrag.");
                    // Handing over ends the job with the car; cancelling goes by the job's id. The
                    // customer car leaves in both cases.
                    if (wort == "abgeben") og.EndJob(fertig, wagen); else og.CancelJob(fertig.id);
                    Wegfahren(wagen);
                    Melden($"Auftrag {fertig.id} {(wort == "abgeben" ? "abgegeben" : "abgesagt")}, der Kunde ist weg");
                    break;
                case "einkaufen":
                    var gi = Object.FindObjectOfType<GameInventory>();
                    var teil = gi.GetItemPropertyCached(arg) ?? throw new ArgumentException("Kein " + arg + " im Katalog.");
                    var kauf = Resources.FindObjectsOfTypeAll(Il2CppType.Of<CMS.UI.Windows.ShopBuyWindow>())[0].Cast<CMS.UI.Windows.ShopBuyWindow>();
                    var seite = kauf.GetComponent<CMS.UI.Logic.Shop.PartsPageManager>();
                    // The parts page's first shop slot is filled with the catalogue item and
                    // serves as the item to buy. The shop type is the key of the first shop list
                    // that holds this ID.
                    CMS.UI.Helpers.ItemHelper.FillShopItem(teil, seite.shopItems[0]);
                    kauf.PrepareForItem(seite.shopItems[0], (CMS.UI.Logic.ShopType)gi.ShopItems.First(l => l.Value.Exists(p => p.ID == arg)).Key);
                    // The price is read as the money difference, so 5000 before and 4850 after
                    // logs 150.
                    int geld = GlobalData.PlayerMoney;
                    kauf.BuyAction();
                    Melden($"{arg} gekauft für {geld - GlobalData.PlayerMoney} CR");
                    break;
                case "verkaufen":
                    // Sells the first inventory item with this exact ID.
                    var ware = Object.FindObjectOfType<Inventory>().GetItems().Find(i => i != null && i.ID == arg) ?? throw new ArgumentException("Kein " + arg + " im Inventar.");
                    int vorher = GlobalData.PlayerMoney;
                    Object.FindObjectOfType<NotificationCenter>().SellItem(ware);
                    Melden($"{arg} verkauft für {GlobalData.PlayerMoney - vorher} CR");
                    break;
                case "lackieren":
                    var lack = Da<CMS.Managers.PaintshopManager>("Die Lackiererei");
                    lack.carLoader = AmPlatz(arg);
                    lack.PaintshopType = CMS.Managers.PaintshopType.Car; lack.paintType = PaintType.AllSurface; lack.color = new Color(0.8f, 0.1f, 0.1f);
                    lack.SubmitColor();
                    // Paints every surface red. A car still in its factory colour afterwards is
                    // reported as not painted.
                    Melden($"Platz {arg}: " + (lack.carLoader.CarIsInFactoryColor() ? "nicht lackiert" : "rot lackiert"));
                    break;
                case "ausrichten":
                    var spur = Da<CMS.UI.Windows.WheelsAlignmentWindow>("Die Achsvermessung");
                    spur.PrepareCarLoader(AmPlatz(arg));
                    // Shows the window, measures, applies the measure, writes it to the car and
                    // hides again, in this order. The result is the car's own alignment check.
                    spur.Show(); spur.OnMeasureClick(); spur.ApplyCurrentMeasure(); spur.UpdateCarWheelAlignment(); spur.Hide();
                    Melden($"Platz {arg}: Spur " + (spur.carLoader.WheelsAlignment.IsCorrect() ? "stimmt" : "stimmt nicht"));
                    break;
                case "scheinwerfer":
                    var lampen = Da<CMS.UI.Windows.LampAlignmentWindow>("Der Scheinwerfertester");
                    var car = AmPlatz(arg);
                    lampen.PrepareCarLoader(car);
                    if (!lampen.CanStartAlignment()) throw new ArgumentException("Scheinwerfer lassen sich nicht einstellen.");
                    lampen.Show();
                    // Arrow clicks on each lamp until it sits right.
                    for (int n = 0; n < 2; n++, lampen.ChangeLamp())
                        for (int schritt = 0; schritt < 400; schritt++)
                        {
                            var l = lampen.rechts ? car.HeadlampRightAlignment : car.HeadlampLeftAlignment;
                            // Horizontal is corrected before vertical, each to within ±0.005. A
                            // horizontal of 0.02 gets left clicks until it is inside, then
                            // vertical is done. At most 400 clicks per lamp.
                            if (l.horizontal > 0.005f) lampen.OnLeftArrowClick(); else if (l.horizontal < -0.005f) lampen.OnRightArrowClick();
                            else if (l.vertical > 0.005f) lampen.OnDownArrowClick(); else if (l.vertical < -0.005f) lampen.OnUpArrowClick();
                            else break;
                        }
                    lampen.AlignmentCheck(); lampen.Hide();
                    // Both lamps must pass the game's own check.
                    Melden($"Platz {arg}: Scheinwerfer " + (car.HeadlampLeftAlignment.IsCorrect() && car.HeadlampRightAlignment.IsCorrect() ? "stimmen" : "stimmen nicht"));
                    break;
                // Without a GarageLoader instance there is nothing to save.
                case "speichern": (GarageLoader.instance ?? throw new ArgumentException("Speichern geht nur in der Werkstatt.")).Save(true); Melden("gespeichert"); break;
            }
        }
    }
}
