/*
 * Checks the claim status rules, log texts and display helpers directly, and drives edge cases of
 * the screens on the device. `ClaimRuleTests` builds `ClaimItem` and `DeferRxResponse` values by
 * hand and needs no device or server. `ScreenRuleTests` runs through `AppTest` with a fresh server
 * per test and often changes the server's `Data`, or stops the server, before or during a run.
 * `UnreachableServerTests` builds no server at all, so its `Data` stays null.
 */
using Android.App;
using Android.Content.PM;
using Quanevel.Mobile.Android.Classes;
using Xunit;

namespace Quanevel.Mobile.Android.Tests;

/// <summary>
/// The rules that the defer screen's log and undo prompt rest on, and the display forms shared by
/// the screens.
/// </summary>
public class ClaimRuleTests
{
    /// <summary>
    /// Only the two statuses vary between claims, so each check is tested against a single pair.
    /// </summary>
    private static ClaimItem Claim(string previousStatus, string status)
    {
        return new ClaimItem { ScriptNumber = "1001", PreviousStatus = previousStatus, Status = status };
    }

    /// <summary>
    /// The patient name is fixed, so log texts end in "for Jane Doe.".
    /// </summary>
    private static DeferRxResponse Response(params ClaimItem[] claimItems)
    {
        return new DeferRxResponse { PatientName = "Jane Doe", ClaimItems = claimItems };
    }

    [Fact]
    public void EachPairOfStatusesPassesExactlyOneCheck()
    {
        // The four checks and the four status pairs are listed in matching order, so pair i must
        // pass check i.
        var checks = new Func<ClaimItem, bool>[] { c => c.WasDeferred(), c => c.WasAlreadyDeferred(), c => c.WasUndeferred(), c => c.WasNotDeferred() };
        var pairs = new[] { Claim("New", "Defer"), Claim("Defer", "Defer"), Claim("Defer", "BroughtForward"), Claim("Sent", "Sent") };

        for (var i = 0; i < pairs.Length; i++)
        {
            // The expected sequence is true only at position i; for example, pair 2 (`Defer` →
            // `BroughtForward`) must give false, false, true, false, passing only `WasUndeferred`.
            Assert.Equal(checks.Select((check, j) => j == i), checks.Select(check => check(pairs[i])));
        }
    }

    [Fact]
    public void AResponseWithoutClaimsIsNotFullyDeferred()
    {
        // With no claims, "every claim already deferred" would hold vacuously, so an empty
        // response must not count as fully deferred.
        Assert.False(Response().AlreadyFullyDeferred());
    }

    [Fact]
    public void LogTextsCountAlreadyDeferredScriptsAsDeferredAndUnchangedOnesNotAsUndeferred()
    {
        // `New` → `Defer` and `Defer` → `Defer` both count toward "2 scripts deferred", while
        // `Sent` → `Sent` is the one unable to be deferred.
        Assert.Equal("ABC1234 - 2 scripts deferred for Jane Doe. (1 unable to be deferred.)", Response(Claim("New", "Defer"), Claim("Defer", "Defer"), Claim("Sent", "Sent")).CreateDeferRxString("ABC1234"));
        // Only `Defer` → `New` counts as undeferred; `New` → `New` does not, so the count is 1 and
        // the singular "script" is used.
        Assert.Equal("1001 - 1 script undeferred for Jane Doe.", Response(Claim("Defer", "New"), Claim("New", "New")).CreateUndeferRxString("1001"));
    }

    [Fact]
    public void StockOnHandShowsWholePacksThenUnits()
    {
        // With packs of 10, 25 is 2 whole packs plus 5 units.
        Assert.Equal("2P 5", StringHelper.GetStockOnHandFriendlyDisplay(25, 10));
        // An exact number of packs has no unit part.
        Assert.Equal("2P", StringHelper.GetStockOnHandFriendlyDisplay(20, 10));
        // Less than one pack shows as bare units with no `P`.
        Assert.Equal("5", StringHelper.GetStockOnHandFriendlyDisplay(5, 10));
        // The sign goes in front, and fractional units are kept: −25.5 is −(2 × 10 + 5.5).
        Assert.Equal("-2P 5.5", StringHelper.GetStockOnHandFriendlyDisplay(-25.5, 10));
    }

    [Fact]
    public void AMissingDateShowsAsNever()
    {
        // `DateTime.MinValue` stands for a date that was never set.
        Assert.Equal("Never", StringHelper.GetDateFriendlyDisplay(DateTime.MinValue));
    }
}

/// <summary>
/// The rules of the screens, driven on the device.
/// </summary>
public class ScreenRuleTests : AppTest
{
    [Fact]
    public void ACodeRepeatedWithinThreeSecondsIsIgnored()
    {
        SignIn();
        // The second submit follows immediately, inside the repeat window.
        Phone.Do("submit ABC1234");

        var screen = Phone.Do("submit ABC1234");

        // Splitting on the phrase gives two pieces when it occurs once, so the log holds only the
        // first deferral.
        var log = screen.Split('\n').Single(line => line.StartsWith("deferredScriptsLog:"));
        Assert.Equal(2, log.Split("deferred for Jane Doe").Length);
        // The repeat still clears the search, but no tone is played, so it is dropped silently.
        Assert.Contains("deferrxsSearchView: [Enter NHI or script code]", screen);
        Assert.DoesNotContain("tone:", screen);
    }

    [Fact]
    public void UndoingAFullyDeferredCodeRestoresThePreviousStatuses()
    {
        SignIn();
        Phone.Do("submit ABC1234");

        // The lower-case code still matches the same patient, and now every claim is already
        // `Defer`, so the prompt for the whole barcode appears.
        var screen = Phone.Do("submit abc1234");
        Assert.Contains("dialogText: All scripts associated with this barcode are already marked 'Defer'. Do you wish to undefer these scripts?", screen);

        screen = Phone.Do("tap undeferButton");
        Assert.Contains("lastUpdateText: Last update: abc1234 - 2 scripts undeferred for Jane Doe.", screen);
        // The statuses before the first deferral come back, including `BroughtForward`, while the
        // `Sent` claim was never changed.
        Assert.Equal(new[] { "New", "BroughtForward", "Sent" }, Data.Patients[0].Claims.Select(c => c.Status));
    }

    [Fact]
    public void DecliningTheUndoKeepsTheScriptsDeferred()
    {
        SignIn();
        Phone.Do("submit 2001");

        var screen = Phone.Do("tap noUndeferButton");

        Assert.DoesNotContain("-- dialog --", screen);
        Assert.Contains("deferrxsSearchView: [Enter NHI or script code]", screen);
        // The server's status is unchanged because declining sends nothing.
        Assert.Equal("Defer", Data.Patients[1].Claims[0].Status);
    }

    [Fact]
    public void TheSuffixButtonAddsAndRemovesTheScriptSuffix()
    {
        SignIn();
        // With an empty search the suffix button adds nothing, so the hint still shows.
        Assert.Contains("deferrxsSearchView: [Enter NHI or script code]", Phone.Do("tap deferrxsUzDoseButton"));
        Phone.Do("type deferrxsSearchView 2002");

        Assert.Contains("deferrxsSearchView: 2002UZ", Phone.Do("tap deferrxsUzDoseButton"));
        // A second tap removes the suffix it added.
        Assert.Contains("deferrxsSearchView: 2002\n", Phone.Do("tap deferrxsUzDoseButton"));
        // The fourth tap adds the suffix again, and `done` submits the field as typed.
        var screen = Do("tap deferrxsUzDoseButton", "done deferrxsSearchView");
        Assert.Contains("lastUpdateText: Last update: 2002UZ - 1 script deferred for John Smith.", screen);
        Assert.Equal("Defer", Data.Patients[1].Claims[1].Status);
    }

    [Fact]
    public void AFailedCodeLetsTheNextScanThrough()
    {
        SignIn();
        Phone.Do("tap cameraSwitch");

        // Typed with the camera on, an unknown code fails with the server's not-found message.
        var screen = Phone.Do("submit ZZZ999");
        Assert.Contains("toast: NotFound: No patient or script found for ZZZ999", screen);

        // The failed code does not stop the next scanned code from being handled.
        screen = Phone.Do("scan ABC1234");
        Assert.Contains("lastUpdateText: Last update: ABC1234 - 2 scripts deferred for Jane Doe.", screen);
    }

    [Fact]
    public void ADeniedCameraPermissionTurnsTheSwitchOff()
    {
        SignIn();
        // The answer is read when permission is next requested, so changing it after sign-in
        // affects the camera switch tap.
        Host.PermissionAnswer = Permission.Denied;

        var screen = Phone.Do("tap cameraSwitch");

        Assert.Contains("cameraSwitch: Camera off", screen);
        Assert.DoesNotContain("surfaceView", screen);
        Assert.DoesNotContain("(screen kept on)", screen);
        // With the switch turned back off, scans are not handled.
        Assert.Equal("the camera is off", Phone.Do("scan ABC1234").Split('\n')[0]);
    }

    [Fact]
    public void InputFiltersKeepOnlyTheEditsTheirFieldTakes()
    {
        SignIn();
        Open("nav_dispensary_order");
        // The order quantity keeps only digits, so 7.5 becomes 75.
        Assert.Contains("orderQuantityEdit: 75\n", Do("pick spinner 1", "submit 2345678", "type orderQuantityEdit 7.5"));

        // Goes back out of the open result before opening the next screen from the drawer.
        Phone.Do("back");
        Open("nav_dispensary_stocktake");
        // Dispensary stock keeps a sign, one `P` and up to two decimals, so `x` and the third
        // decimal are dropped.
        Assert.Contains("fragment_retailorder_edit: -2P 5.12\n", Do("pick stockPoints 0", "submit 2345678", "type fragment_retailorder_edit -2Px 5.123"));

        Phone.Do("back");
        Open("nav_retail_stocktake");
        // Retail stock takes no `P`, so 12.3P45 reads as 12.345 and is cut to two decimals.
        Assert.Contains("fragment_retailorder_edit: 12.34\n", Do("pick stockPoints 0", "submit 1001", "type fragment_retailorder_edit 12.3P45"));
    }

    [Fact]
    public void QuantitiesOutOfRangeAreRefusedAndTheDialogStays()
    {
        SignIn();
        Open("nav_dispensary_order");
        // Each limit is exclusive: 100000 is refused for order quantities, and 10000 for retail
        // stock and label quantities.
        var screen = Do("pick spinner 1", "submit 2345678", "type orderQuantityEdit 100000", "tap okButton");
        Assert.Contains("toast: Order quantity must be less than 100000", screen);
        Assert.Contains("-- dialog --", screen);

        Phone.Do("back");
        Open("nav_dispensary_stocktake");
        screen = Do("pick stockPoints 0", "submit 2345678", "type fragment_retailorder_edit -5", "tap fragment_stocktake_dispensary_drug_update_button");
        Assert.Contains("toast: Cannot update negative SOH quantity", screen);

        Phone.Do("back");
        Open("nav_retail_stocktake");
        screen = Do("pick stockPoints 0", "submit 1001", "type fragment_retailorder_edit 10000", "tap fragment_retailorder_product_update_button");
        Assert.Contains("toast: SOH quantity must be less than 10000", screen);

        Phone.Do("back");
        Open("nav_label_job");
        screen = Do("pick oddity_spinner 0", "submit 1001", "type retailLabelJobQuantityEdit 10000", "tap labelJobProductSaveButton");
        Assert.Contains("toast: Label quantity must be less than 10000", screen);
        Assert.Contains("-- dialog --", screen);

        // All four values are still those from the data file, so no refused entry reached the
        // server.
        Assert.Equal(3, Data.DispensaryOrders[0].Lines[2]);
        Assert.Equal(250, Data.Drugs[0].StockOnHand[1]);
        Assert.Equal(12, Data.Products[0].StockOnHand[3]);
        Assert.Equal(4, Data.LabelJobs[1].Lines[1]);
    }

    [Fact]
    public void AnEmptyQuantityIsRefusedAndTheDialogStays()
    {
        SignIn();
        Open("nav_retail_order");
        // Typing an empty string clears the field before saving.
        var screen = Do("pick retail_spinner 1", "submit 1001", "type fragment_retailorder_order_quantity_edit ", "tap fragment_retailorder_product_update_button");
        Assert.Contains("toast: Please enter an order quantity", screen);
        Assert.Contains("-- dialog --", screen);

        Phone.Do("back");
        Open("nav_label_job");
        screen = Do("pick oddity_spinner 0", "submit 1001", "type retailLabelJobQuantityEdit ", "tap labelJobProductSaveButton");
        Assert.Contains("toast: Please enter a label quantity", screen);
        Assert.Contains("-- dialog --", screen);

        // An empty quantity is refused with a message and is never reported to the server as an
        // exception.
        Assert.Empty(Data.ClientExceptions);
        Assert.Equal(6, Data.RetailOrders[0].Lines[1]);
        Assert.Equal(4, Data.LabelJobs[1].Lines[1]);
    }

    [Fact]
    public void AShelfJobRefusesProductsWithoutAShelfLabelType()
    {
        SignIn();
        Open("nav_label_job");

        // `oddity_spinner` entry 1 is the Shelf label job, and Hand cream has no Shelf label type.
        var screen = Do("pick oddity_spinner 1", "submit 4567890");
        Assert.Contains("toast: Hand cream 75ml does not have a Shelf label type set", screen);
        Assert.DoesNotContain("-- dialog --", screen);

        // The refusal leaves the screen ready, so the next product opens normally with its
        // quantity.
        Assert.Contains("retailLabelJobQuantityEdit: 2\n", Phone.Do("submit 1001"));
    }

    [Fact]
    public void StaffWithoutAStocktakingPermissionCanOnlyClose()
    {
        // PIN 5678 signs in staff who lack the retail stocktaking permission.
        SignIn("5678");
        Open("nav_retail_stocktake");

        var screen = Do("pick stockPoints 0", "submit 1001", "type fragment_retailorder_edit 5");
        // Without the permission, the update button reads `Close`.
        Assert.Contains("fragment_retailorder_product_update_button [Close]", screen);

        screen = Phone.Do("tap fragment_retailorder_product_update_button");
        Assert.DoesNotContain("-- dialog --", screen);
        // Closing sends no update, so stock keeps its data-file value of 12.
        Assert.Equal(12, Data.Products[0].StockOnHand[3]);
    }

    [Fact]
    public void AScreenWithoutOrdersRefusesSearches()
    {
        // The orders are removed on the server before sign-in, so the screen loads an empty list.
        Data.RetailOrders.Clear();
        SignIn();

        var screen = Open("nav_retail_order");
        Assert.Contains("retail_spinner: There are no New or Credit New orders to edit, please create one. | EMPTY (disabled)", screen);

        Assert.Contains("toast: Please select a valid order and try again", Phone.Do("submit 1001"));
    }

    [Fact]
    public void AScreenWhoseListFailedToLoadRefusesSearches()
    {
        SignIn();
        // The server stops after sign-in, so each screen's list fails to load when opened.
        StopServer();

        Assert.Contains("toast: Unable to connect to server", Open("nav_dispensary_order"));
        Assert.Contains("toast: Please select a valid order and try again", Phone.Do("submit 2345678"));

        Open("nav_retail_order");
        Assert.Contains("toast: Please select a valid order and try again", Phone.Do("submit 1001"));

        Open("nav_label_job");
        Assert.Contains("toast: Please select a valid label job and try again", Phone.Do("submit 1001"));
    }

    /// <summary>
    /// Runs once per stocktake and order screen, picking from the list before the server stops so
    /// that only the search fails.
    /// </summary>
    [Theory]
    [InlineData("nav_dispensary_order", "spinner 1")]
    [InlineData("nav_dispensary_stocktake", "stockPoints 0")]
    public void ASearchWhileTheServerIsDownSaysSoAndTheSearchStaysOpen(string menuItem, string pick)
    {
        SignIn();
        Open(menuItem);
        Phone.Do("pick " + pick);
        StopServer();

        var screen = Phone.Do("submit 2345678");

        Assert.Contains("toast: Unable to connect to server", screen);
        // The search field stays open, showing its hint.
        Assert.Contains("Search: [Enter pharmacode or barcode]", screen);
    }

    [Fact]
    public void ServerErrorsAreShownWithTheirMessage()
    {
        // The server's status and message are shown as-is for a wrong PIN, and the same phone then
        // signs in with the right one.
        Assert.Contains("toast: Unauthorized: Invalid PIN", SignIn("0000"));

        SignIn();
        Open("nav_dispensary_stocktake");
        var screen = Do("pick stockPoints 0", "submit 999");
        // A code the server cannot find gives the server's message and leaves the search open.
        Assert.Contains("toast: Nothing found for 999", screen);
        Assert.Contains("Search: [Enter pharmacode or barcode]", screen);
    }
}

/// <summary>
/// Runs with no server started, so `Data` is null and any request to `localhost` fails to connect.
/// </summary>
public class UnreachableServerTests : AppTest
{
    public UnreachableServerTests() : base(startServer: false)
    {
    }

    [Fact]
    public void AnUnreachableServerIsReported()
    {
        Assert.Contains("toast: Unable to connect to server", SignIn());
    }
}
