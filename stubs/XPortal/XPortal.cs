// Stand-in for the xPortal mod: a plug-in whose portal window shows over the HUD and hides again.
using BepInEx;

namespace xPortal;

[BepInPlugin("xPortal", "xPortal", "1.0.0")]
public class XPortalPlugin : BaseUnityPlugin
{
}

public class XPortalUI
{
    public bool IsVisible { get; private set; }

    public void Show() => IsVisible = true;

    public void Hide() => IsVisible = false;
}
