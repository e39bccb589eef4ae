/*
 * Exercises a quiver as a container that opens in the inventory window. The use key or a
 * configured gamepad button opens it, and items move in and out with Ctrl clicks and the stack-all
 * and take-all buttons. Other windows taking over, or the quiver leaving the bag, close it.
 * QuiverPlay supplies the input and counting helpers. xUnit builds a new instance for each test,
 * and both the constructor and Dispose call Reset, so every test starts with an empty bag, nothing
 * worn and the window closed.
 */
using System;
using UnityEngine;
using Xunit;
using static BowsBeforeHoes.BowsBeforeHoesPlugin;
using static QuiverPlay;

public class QuiverContainerTests : IDisposable
{
    public QuiverContainerTests()
    {
        Session.Start();
        Reset();
    }

    public void Dispose() => Reset();

    [Fact]
    public void TheUseKeyOpensAQuiverToMoveTakeAndStackAmmoAndClosesItAgain()
    {
        ItemDrop.ItemData quiver = Give("BBH_Leather_Quiver");
        ItemDrop.ItemData arrows = Give("ArrowWood", 25);
        ItemDrop.ItemData flint = Give("ArrowFlint", 10);
        UseOn(quiver);
        Assert.True(Gui.m_container.gameObject.activeSelf);
        // The container title is the quiver's localized name.
        Assert.Equal("Leather Quiver", Gui.m_containerName.text);

        // A Ctrl click on the bag stack moves all 25 wood arrows into the quiver.
        Click(Gui.m_playerGrid, arrows.m_gridPos, KeyCode.LeftControl);
        Assert.Equal(25, InQuiver(quiver, "Wood arrow"));
        Assert.Equal("3", Gui.m_containerWeight.text);

        Give("ArrowWood", 10);
        // Stack all adds the 10 new wood arrows to the wood already stored, giving 35, while the
        // flint stays in the bag.
        Gui.m_stackAllButton.onClick.Invoke();
        Assert.Equal(35, InQuiver(quiver, "Wood arrow"));
        Assert.Equal(10, InBag("Flint arrow"));

        // A Ctrl click on the quiver's first slot moves the wood back out before the flint goes
        // in.
        Click(Gui.m_containerGrid, new Vector2i(0, 0), KeyCode.LeftControl);
        Click(Gui.m_playerGrid, flint.m_gridPos, KeyCode.LeftControl);
        Assert.Equal(35, InBag("Wood arrow"));
        Assert.Equal(10, InQuiver(quiver, "Flint arrow"));

        Gui.m_takeAllButton.onClick.Invoke();
        Assert.Equal(10, InBag("Flint arrow"));
        Assert.Equal(0, InQuiver(quiver, "Flint arrow"));

        UseOn(quiver);
        Assert.False(Gui.IsContainerOpen());
        Assert.False(Gui.m_container.gameObject.activeSelf);
    }

    [Fact]
    public void TheGamepadButtonOpensAndClosesItAndAnythingElseTakingOverClosesIt()
    {
        ItemDrop.ItemData quiver = Give("BBH_Leather_Quiver");
        string tooltip() => Element(Gui.m_playerGrid, quiver.m_gridPos).m_tooltip.m_text;
        UseOn(quiver);
        // Before the gamepad is set up, the tooltip names the keyboard E binding.
        Assert.Contains("<b>E</b></color> Open quiver", tooltip());
        QuiverOpenGamepadButton.Value = GamepadButton.ButtonY;
        QuiverOpenGamepadModifier.Value = GamepadButton.LBumper;
        ZInput.SetGamepadActive(true);
        try
        {
            // Closing the window and ticking lets the tooltip refresh to show the modifier and
            // button pair.
            Gui.CloseContainer();
            Assert.False(Gui.IsContainerOpen());
            Engine.Tick();
            Assert.Contains("<b>LBumper + ButtonY</b>", tooltip());

            Gui.m_playerGrid.m_selected = quiver.m_gridPos;
            // Y alone does not open the quiver while LBumper is not held.
            Tap("JoyButtonY");
            Assert.False(Gui.IsContainerOpen());
            ZInput.Press("JoyLBumper");
            Tap("JoyButtonY");
            Assert.True(Gui.IsContainerOpen());
            // Opening with the gamepad also gives the container grid focus.
            Assert.True(Gui.m_containerGrid.m_uiGroup.IsActive);
            Tap("JoyButtonY");
            Assert.False(Gui.IsContainerOpen());
        }
        finally
        {
            // The finally block restores gamepad state and both settings even when an assert
            // fails, because later tests read them.
            ZInput.Release("JoyLBumper");
            ZInput.SetGamepadActive(false);
            QuiverOpenGamepadButton.Value = GamepadButton.Unset;
            QuiverOpenGamepadModifier.Value = GamepadButton.Unset;
        }

        var chest = new GameObject("Chest").AddComponent<Container>();
        UseOn(quiver);
        // Showing a chest replaces the quiver in the container grid.
        Gui.Show(chest);
        Engine.Tick();
        Assert.Same(chest.GetInventory(), Gui.m_containerGrid.GetInventory());
        UnityEngine.Object.Destroy(chest.gameObject);
        Gui.CloseContainer();

        UseOn(quiver);
        // Taking the open quiver out of the bag closes it on the next tick.
        Bag.RemoveItem(quiver);
        Engine.Tick();
        Assert.False(Gui.IsContainerOpen());

        Bag.AddItem(quiver);
        UseOn(quiver);
        // The inventory key closes the quiver too.
        Tap("Inventory");
        Assert.False(Gui.IsContainerOpen());
    }

    [Fact]
    public void DropsAndSwapsThatWouldPutAnythingButAmmoIntoAQuiverAreRefused()
    {
        ItemDrop.ItemData quiver = Give("BBH_Leather_Quiver");
        ItemDrop.ItemData arrows = Give("ArrowWood", 10);
        ItemDrop.ItemData crystal = Give("Crystal", 5);
        UseOn(quiver);

        // The wood arrows go into the empty quiver slot in column 2.
        Click(Gui.m_playerGrid, arrows.m_gridPos);
        Click(Gui.m_containerGrid, new Vector2i(2, 0));
        Assert.Equal(10, InQuiver(quiver, "Wood arrow"));

        // Dropping a crystal on an empty quiver slot is refused, and so is swapping the quiver's
        // wood with the crystal, so neither total changes.
        Click(Gui.m_playerGrid, crystal.m_gridPos);
        Click(Gui.m_containerGrid, new Vector2i(1, 0));
        // The refused drag is cleared by hand before the swap is tried.
        Gui.SetupDragItem(null, null, 1);
        Click(Gui.m_containerGrid, new Vector2i(2, 0));
        Click(Gui.m_playerGrid, crystal.m_gridPos);
        Assert.Equal(5, InBag("Crystal"));
        Assert.Equal(10, InQuiver(quiver, "Wood arrow"));
    }
}
