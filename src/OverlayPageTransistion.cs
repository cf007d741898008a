/*
 * Calls the old page's exit hook without deactivating that page itself, then activates the new
 * page and runs its enter and entered hooks.
 */
using UnityEngine;
using Zorro.UI;

namespace ClimbInfoTracker;

internal sealed class OverlayPageTransistion : PageTransistion
{
    public override void Transistion(PageBase oldSubPage, PageBase newSubPage)
    {
        oldSubPage.OnPageExit();
        newSubPage.gameObject.SetActive(true);
        newSubPage.OnPageEnter();
        newSubPage.OnPageEntered();
    }
}
