/*
 * Each test writes a session as semicolon-separated host commands, runs it in a fresh host
 * process, and checks the printed lines. After cuts the output at a command's echo so a check only
 * sees what followed that command. Passing a replacement pair changes only the client's copy of
 * the files, which lets a test split client and server settings.
 */
using Xunit;

// One test a feature of the resource, each played through stubs/Host; error paths sit with their feature.
public class VendingMachineTests
{
    /// <summary>
    /// The player stands at the origin and the prop is spawned 1 m ahead, so the prompt is drawn at
    /// x 0, y 1.
    /// </summary>
    const string Prompt = "3D text at (0.00, 1.00, 1.00): Press [E] to use Vending Machine";
    /// <summary>
    /// The fixed seed makes the client's random outcomes repeat, and with seed 1 the vend succeeds;
    /// control 38 is E.
    /// </summary>
    const string BuySoda = "money 5; seed 1; wait 3000; spawn prop_vend_soda_01; wait 1500; press 38; wait 20000";
    const string UseSnackMachine = "seed 1; wait 3000; spawn prop_vend_snak_01; wait 1500; press 38; wait 9000";
    /// <summary>
    /// Applied to the client's settings copy only, this switches the client to ox_target mode.
    /// </summary>
    static readonly (string, string) OxTarget = ("UseOxTarget=false", "UseOxTarget=true");

    [Fact]
    public void StartsOnlyWhenTheClientHoldsTheServersKey()
    {
        // Both sides read the same settings.ini here, so the keys match.
        string started = Host.Play("wait 3000; spawn prop_vend_soda_01; wait 1500");
        Assert.Contains("Started", started);
        Assert.Contains(Prompt, started);

        // Only the client's key becomes 222, so DesyncProtector sees a mismatch and the client
        // never draws prompts or moves.
        string desynced = Host.Play("wait 3000; spawn prop_vend_soda_01; wait 1500; press 38; wait 3000", ("DesyncKey=111111111111", "DesyncKey=222"));
        Assert.Contains("Not started", desynced);
        Assert.DoesNotContain("3D text", desynced);
        Assert.DoesNotContain("Walks to", desynced);
    }

    [Fact]
    public void PromptModeOffersTheNearMachineAndEStartsVending()
    {
        string output = Host.Play("wait 3000; spawn prop_vend_soda_01; wait 1500; press 38; wait 3000");
        Assert.Contains(Prompt, output);
        Assert.Contains("Walks to (0.00, 0.00, 0.00)", output.After("press 38"));
        Assert.Contains("Scenario: PROP_HUMAN_ATM", output);

        // The broken flag marks the prop dead, which shows Out of Order instead of the E prompt.
        string broken = Host.Play("wait 3000; spawn prop_vend_snak_01 broken; wait 1500; press 38; wait 3000");
        Assert.Contains("3D text at (0.00, 1.00, 1.00): Out of Order", broken);
        Assert.DoesNotContain("Press [E]", broken);
        Assert.DoesNotContain("Walks to", broken);
    }

    [Fact]
    public void BuysTheChosenItemOfSeveralAtItsOwnPriceAndDropsItWithX()
    {
        // Chocolate is the second item and costs 3, so 10 becomes 7; control 73 then drops the
        // held item.
        string output = Host.Play($"money 10; {UseSnackMachine}; nui SelectionMade {{\"index\":\"Chocolate\"}}; wait 6000; press 73");
        Assert.Contains("NUI message: {\"action\":\"OpenNui\",\"value\":\"Candy,Chocolate,Chips\",\"toggle\":false,\"message\":\"snack\"}", output);
        string bought = output.After("nui SelectionMade");
        Assert.DoesNotContain("Selection not specified!", bought);
        Assert.Contains("ox_inventory: RemoveItem money 3: taken, 7 money left", bought);
        Assert.Contains("Object attached: prop_choc_ego to mp_m_freemode_01 at bone 57005", bought);
        Assert.Contains("Animation: mp_player_inteat@burger mp_player_int_eat_burger", bought);
        Assert.Contains("Object detached: prop_choc_ego", output.After("press 73"));

        // Comma lists replace the single animation names, so each item gets its own animation;
        // Chocolate, at index 1, gets the drink animation.
        string perItemAnimations = Host.Play($"money 10; {UseSnackMachine}; nui SelectionMade {{\"index\":\"Chocolate\"}}; wait 6000",
            ("\"mp_player_inteat@burger\"", "\"mp_player_inteat@burger,mp_player_intdrink,mp_player_inteat@burger\""),
            ("\"mp_player_int_eat_burger\"", "\"mp_player_int_eat_burger,loop_bottle,mp_player_int_eat_burger\""));
        Assert.Contains("Animation: mp_player_intdrink loop_bottle", perItemAnimations);
    }

    [Fact]
    public void NoSelectionOrTooLittleMoneyGivesNothing()
    {
        // With 2 money, Chocolate at 3 is refused and nothing is taken.
        string output = Host.Play($"money 2; {UseSnackMachine}; nui SelectionMade {{}}; wait 6000; press 38; wait 9000; nui SelectionMade {{\"index\":\"Chocolate\"}}; wait 6000");
        string none = output.After("nui SelectionMade {}");
        // Cut before the second use so the empty selection's lines stay apart from the purchase
        // that follows.
        none = none.Substring(0, none.IndexOf("> press 38"));
        Assert.Contains("NUI callback answered: {\"error\":\"Selection not specified!\"}", none);
        Assert.Contains("Notification: No selection was made", none);
        Assert.DoesNotContain("RemoveItem", none);
        string poor = output.After("nui SelectionMade {\"index\":\"Chocolate\"}");
        Assert.Contains("ox_inventory: RemoveItem money 3: refused, 2 money left", poor);
        Assert.Contains("Notification: You don't have enough money to purchase this item", poor);
        Assert.DoesNotContain("Object created", poor);
    }

    [Fact]
    public void BuysTheOnlyItemOfAMachineWithoutAMenu()
    {
        // The soda machine sells one item, so it charges its price of 1 without opening a menu.
        string output = Host.Play(BuySoda);
        Assert.DoesNotContain("OpenNui", output);
        Assert.Contains("ox_inventory: RemoveItem money 1: taken, 4 money left", output);
        Assert.Contains("Object attached: prop_ecola_can to mp_m_freemode_01 at bone 57005", output);
        Assert.Contains("Animation: mp_player_intdrink loop_bottle", output);
    }

    [Fact]
    public void AJammedMachineTakesTheMoneyAndGivesNothing()
    {
        // Seed 4 makes the machine jam: Candy's 2 is still taken, yet no candy prop appears.
        string output = Host.Play($"money 10; {UseSnackMachine.Replace("seed 1", "seed 4")}; nui SelectionMade {{\"index\":\"Candy\"}}; wait 12000");
        Assert.Contains("ox_inventory: RemoveItem money 2: taken, 8 money left", output);
        Assert.Contains("\"submissionFile\":\"Jammed\"", output);
        Assert.Contains("Notification: The Machine Jammed", output);
        Assert.DoesNotContain("Object created: prop_candy_pqs", output);
    }

    [Fact]
    public void MachineSoundsComeBackFromTheServerWithAVolumeByDistanceFor30Seconds()
    {
        string output = Host.Play($"{BuySoda}; wait 30000; wait 1000");
        // The volume falls off linearly with distance: 0.5 × (1 − 1/20) = 0.475 at 1 m within a 20
        // m radius.
        Assert.Contains("NUI message: {\"action\":\"sendSound\",\"submissionVolume\":0.475,\"submissionFile\":\"Pay\",\"maxVolume\":0.5,\"radius\":20.0,\"distance\":1.0,\"loop\":false}", output);
        Assert.Contains("\"submissionFile\":\"SodaSuccess\"", output);
        // After 30 seconds one last update with an empty file ends the sound, and no further
        // updates follow.
        Assert.Contains("NUI message: {\"action\":\"updateDistance\",\"submissionVolume\":0.0,\"submissionFile\":\"\",\"maxVolume\":0.0,\"radius\":20.0,\"distance\":1.0,\"loop\":false}", output.After("wait 30000"));
        Assert.DoesNotContain("updateDistance", output.After("wait 1000"));
    }

    [Fact]
    public void OxTargetModeVendsThroughTheUseOptionAndReportsBrokenMachines()
    {
        string output = Host.Play("wait 3000; spawn prop_vend_soda_01; wait 1500; target Use Vending Machine; wait 3000", OxTarget);
        Assert.Contains("ox_target: 4 models get the options 'Use Vending Machine' -> TelleRen-VendingMachines:DoVendingEvent, 'Out of Order' -> TelleRen-VendingMachines:OutOfOrderEvent", output);
        Assert.Contains("Scenario: PROP_HUMAN_ATM", output.After("target Use Vending Machine"));
        Assert.DoesNotContain("3D text", output);

        // On a broken prop, canInteract hides the Use option, and Out of Order gives a
        // notification.
        string broken = Host.Play("wait 3000; spawn prop_vend_soda_01 broken; wait 1500; target Use Vending Machine; target Out of Order", OxTarget);
        Assert.Contains("ox_target: 'Use Vending Machine' is not offered here", broken);
        Assert.Contains("Notification: Out of Order", broken.After("target Out of Order"));
    }

    [Fact]
    public void GetMachineDataTellsTargetLuaWhetherTheMachineWorksAndIsInUse()
    {
        string output = Host.Play("wait 3000; spawn prop_vend_soda_01; wait 1500; target Out of Order; target Use Vending Machine; target Use Vending Machine", OxTarget);
        Assert.Contains("ox_target: 'Out of Order' is not offered here", output);
        Assert.Contains("Walks to", output.After("target Use Vending Machine"));
        // The second Use comes while the machine is in use, so it is refused, and that refusal is
        // the last line printed.
        Assert.EndsWith("ox_target: 'Use Vending Machine' is not offered here\n", output);
    }
}
