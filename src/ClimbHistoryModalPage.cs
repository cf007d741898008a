/*
 * Page that raises OnOpened after base entry and OnClosing before base exit, and returns
 * ParentPage with a set-active transition for back navigation.
 */
using System;
using UnityEngine.UI;
using Zorro.UI;

namespace ClimbInfoTracker;

internal sealed class ClimbHistoryModalPage : UIPage, IHaveParentPage
{
    internal UIPage? ParentPage { get; set; }
    internal Action? OnOpened { get; set; }
    internal Action? OnClosing { get; set; }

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

    /// <summary>
    /// Disabling the object also raises OnClosing, so the callback runs even when the page is
    /// hidden without an exit.
    /// </summary>
    private void OnDisable()
    {
        OnClosing?.Invoke();
    }

    public (UIPage?, PageTransistion?) GetParentPage()
    {
        return (ParentPage, new SetActivePageTransistion());
    }
}
