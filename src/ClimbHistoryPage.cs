/*
 * Page that raises OnOpened after entry and OnClosing before exit or on disable, and picks its
 * back target at each back request.
 */
using System;
using UnityEngine.UI;
using Zorro.UI;

namespace ClimbInfoTracker;

internal sealed class ClimbHistoryPage : UIPage, IHaveParentPage
{
    internal UIPage? ParentPage { get; set; }
    internal Action? OnOpened { get; set; }
    internal Action? OnClosing { get; set; }
    internal Func<UIPage?>? ResolveBackTarget { get; set; }

    public override void OnPageEnter()
    {
        base.OnPageEnter();
        OnOpened?.Invoke();
    }

    public override void OnPageExit()
    {
        OnClosing?.Invoke();
        base.OnPageExit();
    }

    private void OnDisable()
    {
        OnClosing?.Invoke();
    }

    public (UIPage?, PageTransistion?) GetParentPage()
    {
        // When ResolveBackTarget is set, it takes precedence over ParentPage and is called again
        // on each request, so the target can change; a null result is passed through unchanged.
        if (ResolveBackTarget != null)
        {
            return (ResolveBackTarget(), new SetActivePageTransistion());
        }

        return (ParentPage, new SetActivePageTransistion());
    }
}
