/*
 * Each test signs in on a fresh device against a server started from the same data file in its own
 * temporary data directory, drives one job through `Phone` commands, and checks both the rendered
 * screen text and the server's `Data`. Because `Data` is the server's own instance, the final
 * asserts prove the change reached the server, not just the display.
 */
using System.Globalization;
using Xunit;

namespace Quanevel.Mobile.Android.Tests;

/// <summary>
/// One test a job, each driven on the device from the sign-in screen against the server stand-in.
/// </summary>
public class JobTests : AppTest
{
    [Fact]
    public void SignInOpensDeferRxsAndTheServerNameIsRemembered()
    {
        // `SignIn` returns the screen after tapping login, so this is the first screen shown after
        // a successful sign-in.
        var screen = SignIn();

        Assert.Contains("== Defer Rxs ==", screen);
        // `Launch` starts a second `Phone` on the same data directory, so its sign-in screen
        // showing `localhost` proves the server name was stored rather than held in memory.
        Assert.Contains("serverEdit: localhost", Launch().Screen());
    }

    [Fact]
    public void DrawerHidesTheKeyboardAndOpensTheScreenPicked()
    {
        SignIn();
        Phone.Do("type deferrxsSearchView ABC");

        // Typing into the search raises the keyboard, so opening the drawer must report it hidden.
        Assert.Contains("keyboard hidden", Phone.Do("drawer"));
        var screen = Phone.Do("tap nav_retail_order");
        Assert.Contains("== Retail Order ==", screen);
        Assert.DoesNotContain("-- drawer --", screen);
    }

    [Fact]
    public void DeferRxsDefersAPatientsScriptsAndLogsIt()
    {
        SignIn();

        var screen = Phone.Do("submit ABC1234");

        // Jane Doe's code covers three claims: two are deferred and one stays `Sent`, which the
        // log reports as unable to be deferred.
        Assert.Contains("deferredScriptsLog: ABC1234 - 2 scripts deferred for Jane Doe. (1 unable to be deferred.)", screen);
        // The success tone here differs from the prompt tone asserted for an already deferred
        // code.
        Assert.Contains("tone: CdmaCallSignalIsdnNormal", screen);
        // Checked on the server's data, so the deferral was sent and stored, and the third claim
        // kept its status.
        Assert.Equal(new[] { "Defer", "Defer", "Sent" }, Data.Patients[0].Claims.Select(c => c.Status));
    }

    [Fact]
    public void AnAlreadyDeferredCodeAsksAndUndefersIt()
    {
        SignIn();

        var screen = Phone.Do("submit 2001");
        // Code 2001 is stored as `Defer` in the data file, so submitting it prompts for an undo
        // instead of deferring again.
        Assert.Contains("dialogText: 2001 is already marked 'Defer'. Do you wish to undefer this script?", screen);
        Assert.Contains("tone: CdmaLowL", screen);

        screen = Phone.Do("tap undeferButton");
        Assert.Contains("lastUpdateText: Last update: 2001 - 1 script undeferred for John Smith.", screen);
        Assert.DoesNotContain("-- dialog --", screen);
        Assert.Equal("New", Data.Patients[1].Claims[0].Status);
    }

    [Fact]
    public void DispensaryOrderSetsAMedicinesQuantity()
    {
        SignIn();
        var screen = Open("nav_dispensary_order");
        Assert.Contains("1: Pharma Wholesale / PO-1001", screen);

        screen = Do("pick spinner 1", "submit 2345678", "type orderQuantityEdit 4", "tap okButton");

        // The order quantity is in packs, shown with a `P` suffix, and the line names the order
        // picked in the spinner.
        Assert.Contains("lastUpdateText: Last update: 2345678 Paracetamol 500mg tablets From 0P to 4P in order PO-1001", screen);
        // Formatted with the device's installed UI culture, the same way the screen formats it, so
        // the test holds on any locale's currency format.
        Assert.Contains("orderValue: " + string.Format(CultureInfo.InstalledUICulture, "{0:C}", 24.40m), screen);
        Assert.Matches(@"spinner: Pharma Wholesale / PO-1001 \| .+ \| 2\n", screen);
        Assert.Equal(4, Data.DispensaryOrders[0].Lines[1]);
    }

    [Fact]
    public void DispensaryStocktakeSetsStockOnHandInPacksAndUnits()
    {
        SignIn();
        Open("nav_dispensary_stocktake");

        var screen = Do("pick stockPoints 1", "submit 2345678");
        Assert.Contains("fragment_retailorder_edit: 0", screen);
        // Two packs and fifty units; with the 250 units stored for this drug, this fits packs of
        // 100.
        Assert.Contains("fragment_retailorder_value_soh_all: 2P 50", screen);

        Phone.Do("type fragment_retailorder_edit 2");
        // The pack button appends `P` to the typed number, turning 2 into 2P.
        Assert.Contains("fragment_retailorder_edit: 2P\n", Phone.Do("tap fragment_stocktake_dispensary_drug_pack_button"));

        screen = Do("type fragment_retailorder_edit 2P 5", "tap fragment_stocktake_dispensary_drug_update_button");
        Assert.Contains("lastUpdateText: Last update: 2345678 Paracetamol 500mg tablets From 0 to 2P 5", screen);
        // 2P 5 is two packs and five units; with packs of 100 that stores 2 × 100 + 5 = 205.
        Assert.Equal(205, Data.Drugs[0].StockOnHand[2]);
    }

    [Fact]
    public void RetailOrderSetsAProductsQuantity()
    {
        SignIn();
        Open("nav_retail_order");

        var screen = Do("pick retail_spinner 1", "submit 4567890", "type fragment_retailorder_order_quantity_edit 2", "tap fragment_retailorder_product_update_button");

        Assert.Contains("lastUpdateText: Last update: 4567890 Hand cream 75ml From 0 to 2 in order RO-2001", screen);
        Assert.Equal(2, Data.RetailOrders[0].Lines[2]);
    }

    [Fact]
    public void RetailStocktakeSetsStockOnHandForStaffWithThePermission()
    {
        SignIn();
        Open("nav_retail_stocktake");

        var screen = Do("pick stockPoints 1", "submit 1001", "type fragment_retailorder_edit 28.5", "tap fragment_retailorder_product_update_button");

        Assert.Contains("lastUpdateText: Last update: 1001 Sunscreen SPF50 200ml From 30 to 28.5", screen);
        // Retail stock on hand keeps a fractional value, so 28.5 is stored as typed.
        Assert.Equal(28.5, Data.Products[0].StockOnHand[4]);
    }

    [Fact]
    public void LabelJobSetsAProductsLabelQuantity()
    {
        SignIn();
        Open("nav_label_job");

        var screen = Do("pick oddity_spinner 0", "submit 1001");
        // The dialog opens with the product's current label quantity, which is 4 in the data file.
        Assert.Contains("retailLabelJobQuantityEdit: 4", screen);

        screen = Do("type retailLabelJobQuantityEdit 6", "tap labelJobProductSaveButton");
        Assert.Contains("lastUpdateText: Last update: 1001 Sunscreen SPF50 200ml From 4 to 6 in label job Price labels December", screen);
        Assert.Equal(6, Data.LabelJobs[1].Lines[1]);
    }

    [Fact]
    public void ScanningWithTheCameraSearchesLikeTypedText()
    {
        SignIn();

        var screen = Phone.Do("tap cameraSwitch");
        // The camera permission request is answered by `Host.PermissionAnswer`, which the base
        // constructor sets to `Granted`.
        Assert.Contains("permission android.permission.CAMERA: Granted", screen);
        Assert.Contains("surfaceView: camera preview", screen);
        Assert.Contains("(screen kept on)", screen);

        screen = Phone.Do("scan ABC1234");
        Assert.Contains("lastUpdateText: Last update: ABC1234 - 2 scripts deferred for Jane Doe.", screen);

        screen = Phone.Do("tap cameraSwitch");
        Assert.DoesNotContain("(screen kept on)", screen);
        // Only the first line of the reply is compared, since the rest is the unchanged screen;
        // with the camera off the scan is not handled.
        Assert.Equal("the camera is off", Phone.Do("scan DEF5678").Split(Environment.NewLine)[0]);
    }

    [Fact]
    public void AnUnexpectedErrorIsReportedToTheServer()
    {
        // Clearing the script number on the server before sign-in makes the client throw while
        // handling the reply.
        Data.Patients[0].Claims[0].ScriptNumber = null;
        SignIn();

        var screen = Phone.Do("submit ABC1234");

        // The exception message is shown as a toast and the search is cleared, so the app stays
        // usable.
        Assert.Contains("toast: Value cannot be null. (Parameter 'key')", screen);
        Assert.Contains("deferrxsSearchView: [Enter NHI or script code]", screen);
        // Exactly one report must reach the server, holding the exception type, message and stack
        // trace.
        var report = Assert.Single(Data.ClientExceptions);
        Assert.StartsWith("System.ArgumentNullException: Value cannot be null. (Parameter 'key')" + Environment.NewLine + "   at ", report);
    }
}
